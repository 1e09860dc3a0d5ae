/*
 * Defines a hidden `export` command that writes the address book to a file protected by an export
 * password. Execute can read both passwords from standard input. It has the service write the
 * export into a memory buffer and copies that buffer to the target path only when the service
 * reports success. Either way, one status line goes to the console.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.AddressBook;

namespace SSLVPNCLI.Commands;

internal sealed class ExportCommand : ICliCommand
{
    private readonly IAddressBookApiService addressBookApiService;
    private readonly IConsoleInteraction console;

    public ExportCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console)
    {
        this.addressBookApiService = addressBookApiService;
        this.console = console;
    }

    public async Task Execute(string password, string exportPassword, bool readPasswordFromStdin, FileInfo file)
    {
        // With the stdin flag, the option values are overwritten: the first line read is the
        // current password, the second the export password.
        if (readPasswordFromStdin)
        {
            password = console.ReadPassword();
            exportPassword = console.ReadPassword();
        }

        // The file is replaced whole only once the export succeeded, so no bytes of an older
        // export are left behind and a failed export leaves the file as it was.
        var exported = new MemoryStream();
        // The service takes the export password first and the current password second, the reverse
        // of Execute's parameter order.
        var success = await addressBookApiService.ExportAddressBook(exportPassword, password, exported);
        if (success)
            await File.WriteAllBytesAsync(file.FullName, exported.ToArray());

        this.console.WriteLine(success ? $"Address book exported successfully to {file}" : "Failed to export address book");
    }

    public Command CreateCommandForParsing()
    {
        var optionPassword = OptionsFactory.Password();
        var optionExportPassword = OptionsFactory.ExportPassword();
        var optionPasswordInput = OptionsFactory.PasswordInput();
        var argumentPath = new Argument<FileInfo>("path")
        {
            Description = "The path to the JSON file to export"
        };

        var command = new Command("export", "Export the address book to a JSON file")
        {
            argumentPath,
            optionPassword,
            optionExportPassword,
            optionPasswordInput
        };
        command.Hidden = true;

        command.SetAction(parseResult => Execute(
            parseResult.GetValue(optionPassword),
            parseResult.GetValue(optionExportPassword),
            parseResult.GetValue(optionPasswordInput),
            parseResult.GetValue(argumentPath) ?? throw new Exception("Missing argument " + argumentPath.Name)));

        return command;
    }
}
