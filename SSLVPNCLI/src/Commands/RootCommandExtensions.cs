/*
 * Sets up the root command with the password and password-input options, then attaches the seven
 * subcommands that CommandsFactory builds: import, export, connect, disconnect, status, list and
 * migrate.
 */
using System.CommandLine;

namespace SSLVPNCLI.Commands;

public static class RootCommandExtensions
{
    public static void ConfigureRootCommand(this RootCommand rootCommand, CommandsFactory commandsFactory)
    {
        // AddOptions returns the root command so that AddCommands can be chained onto it.
        rootCommand
            .AddOptions()
            .AddCommands(commandsFactory);
    }

    private static RootCommand AddOptions(this RootCommand rootCommand)
    {
        rootCommand.AddOption(OptionsFactory.Password());
        rootCommand.AddOption(OptionsFactory.PasswordInput());

        return rootCommand;
    }

    private static void AddCommands(this RootCommand rootCommand, CommandsFactory commandsFactory)
    {
        rootCommand.AddCommand(commandsFactory.CreateImportCommand());
        rootCommand.AddCommand(commandsFactory.CreateExportCommand());
        rootCommand.AddCommand(commandsFactory.CreateConnectCommand());
        rootCommand.AddCommand(commandsFactory.CreateDisconnectCommand());
        rootCommand.AddCommand(commandsFactory.CreateStatusCommand());
        rootCommand.AddCommand(commandsFactory.CreateListCommand());
        rootCommand.AddCommand(commandsFactory.CreateMigrateCommand());
    }
}
