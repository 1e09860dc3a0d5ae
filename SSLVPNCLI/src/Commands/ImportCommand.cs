/*
 * Imports the address book for two commands that share one base class. ImportBaseCommand.Execute
 * can read the password from standard input. It then checks that the file exists, opens it and
 * asks the service to import it. Each outcome becomes a console message and an integer exit code:
 * 0 on success, otherwise a value from EErrorCodes. ImportCommand adds a hidden `import` command
 * with a path and password options; ImportAddressBookCommand adds a visible `import-addressbook`
 * command with a required --file option and no password.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.Exceptions;

namespace SSLVPNCLI.Commands;

internal abstract class ImportBaseCommand
{
    private readonly IAddressBookApiService addressBookApiService;
    private readonly IConsoleInteraction console;

    protected ImportBaseCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console)
    {
        this.addressBookApiService = addressBookApiService;
        this.console = console;
    }

    public async Task<int> Execute(string password, bool readPasswordFromStdin, FileInfo file)
    {
        if (readPasswordFromStdin)
        {
            password = console.ReadPassword();
        }

        var result = 0;

        try
        {
            if (!file.Exists)
            {
                console.WriteLine("Provided file does not exist");
                return (int)EErrorCodes.FileNotFound;
            }

            // `await using` closes the stream when the try block is left, including through the
            // exception handlers below.
            await using var fileStream = file.OpenRead();
            var addressBook = await addressBookApiService.ImportAddressBook(fileStream, password);

            console.WriteLine(addressBook != null ? "Address book imported successfully" : "Failed to import address book");
            // A null import result without an exception gets the same InvalidAddressBook code as
            // the validation failure caught below.
            result = addressBook != null ? 0 : (int)EErrorCodes.InvalidAddressBook;
        }
        catch (InvalidAddressBookException e)
        {
            var errorMessage = "Errors found in provided address book";

            if (e.InvalidEntries.Length != 0)
                errorMessage += Environment.NewLine + "Invalid entries: " + string.Join(", ", e.InvalidEntries);

            if (e.DuplicateNames.Length != 0)
                errorMessage += Environment.NewLine + "Duplicate names: " + string.Join(", ", e.DuplicateNames);

            // Automount entries are listed only when there are two or more, so a single automount
            // entry adds no line to the message.
            if (e.AutomountEntries.Length > 1)
                errorMessage += Environment.NewLine + "Multiple automount entries: " + string.Join(", ", e.AutomountEntries);

            console.WriteLine(errorMessage);
            return (int)EErrorCodes.InvalidAddressBook;
        }
        catch (UnauthorizedAccessException)
        {
            this.console.WriteLine("The address book is encrypted and password is incorrect");
            return (int)EErrorCodes.EncryptedAddressBook;
        }
        catch
        {
            this.console.WriteLine("Unknow exception occured");
            result = (int)EErrorCodes.UnknownError;
        }

        return result;
    }
}

internal sealed class ImportCommand : ImportBaseCommand, ICliCommand
{
    public ImportCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console) : base(addressBookApiService, console) { }

    public Command CreateCommandForParsing()
    {
        var optionPassword = OptionsFactory.Password();
        var optionPasswordInput = OptionsFactory.PasswordInput();
        var argumentPath = new Argument<FileInfo>("path")
        {
            Description = "The JSON file to import"
        };

        var command = new Command("import", "Import the address book from a .book file")
        {
            argumentPath,
            optionPassword,
            optionPasswordInput
        };
        command.Hidden = true;

        command.SetAction(parseResult => Execute(
            parseResult.GetValue(optionPassword),
            parseResult.GetValue(optionPasswordInput),
            parseResult.GetValue(argumentPath) ?? throw new Exception("Missing argument " + argumentPath.Name)));

        return command;
    }
}

internal sealed class ImportAddressBookCommand : ImportBaseCommand, ICliCommand
{
    public ImportAddressBookCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console) : base(addressBookApiService, console) { }

    public Command CreateCommandForParsing()
    {
        var optionFile = new Option<FileInfo>("--file", "-f")
        {
            Description = "The address book file to import",
            Required = true,
            HelpName = "FILE_PATH"
        };

        var command = new Command("import-addressbook", "Import the address book from a .book file")
        {
            optionFile
        };

        // The password is null and stdin reading is off, so this command always imports without a
        // password.
        command.SetAction(parseResult => Execute(
            null,
            false,
            parseResult.GetValue(optionFile) ?? throw new Exception("Missing argument " + optionFile.Name)));

        return command;
    }
}
