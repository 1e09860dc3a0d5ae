/*
 * Builds the System.CommandLine subcommands and attaches their handlers from HandlerFactory. The
 * handlers use NamingConventionBinder, which fills each method parameter from the option or
 * argument whose name matches it. For that reason the generic type arguments must follow the
 * handler's parameter order and types, and every option or argument name must match a parameter
 * name. A parameter with no matching symbol receives its default value.
 */
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;

namespace SSLVPNCLI.Commands;

public class CommandsFactory
{
    private readonly HandlerFactory _handlerFactory;

    public CommandsFactory(HandlerFactory handlerFactory)
    {
        _handlerFactory = handlerFactory;
    }

    public Command CreateImportCommand()
    {
        var command = new Command("import", "Import the address book from a .book file");

        command.AddOption(OptionsFactory.Password());
        command.AddOption(OptionsFactory.PasswordInput());

        var fileArgument = new Argument<string>("file", "The JSON file to import");

        command.AddArgument(fileArgument);

        // The types match ImportHandler(password, passwordInput, file), and they bind by name to
        // the two password options and the "file" argument.
        command.Handler = CommandHandler.Create<string, bool, string>(_handlerFactory.ImportHandler);

        return command;
    }

    public Command CreateExportCommand()
    {
        var command = new Command("export", "Export the address book to a JSON file");

        command.AddOption(OptionsFactory.Password());
        command.AddOption(OptionsFactory.CreateExportPasswordOption());
        command.AddOption(OptionsFactory.PasswordInput());

        var pathArgument = new Argument<string>("path", "The path to the JSON file to export");

        command.AddArgument(pathArgument);

        // The types match ExportHandler(password, exportPassword, passwordInput, path), so the
        // export password option must be named to bind to exportPassword.
        command.Handler = CommandHandler.Create<string, string, bool, string>(_handlerFactory.ExportHandler);

        return command;
    }

    public Command CreateConnectCommand()
    {
        var command = new Command("connect", "Connect to an address book entry by its ID");

        command.AddOption(OptionsFactory.Password());
        command.AddOption(OptionsFactory.PasswordInput());
        command.AddOption(OptionsFactory.CreateCertificateBypassTrustOption());

        var idArgument = new Argument<int>("id", "The ID of the address book entry");

        command.AddArgument(idArgument);

        // The types match ConnectHandler(password, passwordInput, trustCertificate, id). The
        // bypass option's name has to map to trustCertificate, and the "id" argument is parsed as
        // an int.
        command.Handler = CommandHandler.Create<string, bool, bool, int>(_handlerFactory.ConnectHandler);

        return command;
    }

    public Command CreateDisconnectCommand()
    {
        var command = new Command("disconnect", "Disconnect from the current VPN tunnel");

        // Disconnect and status take no options, so their handlers have no parameters to bind.
        command.Handler = CommandHandler.Create(_handlerFactory.DisconnectHandler);

        return command;
    }

    public Command CreateStatusCommand()
    {
        var command = new Command("status", "Display the VPN connection status");

        command.Handler = CommandHandler.Create(_handlerFactory.StatusHandler);

        return command;
    }

    public Command CreateListCommand()
    {
        var command = new Command("list", "List the address book entries");

        command.AddOption(OptionsFactory.Password());
        command.AddOption(OptionsFactory.PasswordInput());

        // List and migrate share the (password, passwordInput) shape.
        command.Handler = CommandHandler.Create<string, bool>(_handlerFactory.ListHandler);

        return command;
    }

    public Command CreateMigrateCommand()
    {
        var command = new Command("migrate", "Migrate data from the old format to the new format");

        command.AddOption(OptionsFactory.Password());
        command.AddOption(OptionsFactory.PasswordInput());

        command.Handler = CommandHandler.Create<string, bool>(_handlerFactory.MigrateHandler);

        return command;
    }
}
