using SSLVPNCommon.ApiServices.AddressBook;
using System.CommandLine;

namespace SSLVPNCLI.Commands;

/// <summary>
/// Command used to migrate the old address list file
/// </summary>
internal sealed class MigrateCommand : ICliCommand
{
    /// <summary>
    /// The interface used to manager the address books
    /// </summary>
    private readonly IAddressBookApiService _addressBookApiService;

    /// <summary>
    /// The interface used to interact with the console
    /// </summary>
    private readonly IConsoleInteraction _console;

    /// <summary>
    /// Initialises a new instance of the <see cref="MigrateCommand"/> class
    /// </summary>
    public MigrateCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console)
    {
        _addressBookApiService = addressBookApiService;
        _console = console;
    }

    /// <summary>
    /// Execute the command
    /// </summary>
    /// <param name="password">The password to use to unlock the old address list (when encrypted)</param>
    /// <param name="readPasswordFromStdin">Read the address book password from stdin</param>
    public async Task Execute(string? password, bool readPasswordFromStdin)
    {
        // When set, the stdin password replaces any value given with --password, so stdin takes
        // precedence if both options are passed.
        if (readPasswordFromStdin)
        {
            password = _console.ReadPassword();
        }

        try
        {
            // A null result means the migration did not happen; only a wrong password on an
            // encrypted old list is reported separately, through UnauthorizedAccessException.
            // Other exceptions are not caught here and reach the caller.
            var addressBook = await _addressBookApiService.MigrateAddressBook(password);
            _console.WriteLine(addressBook is not null ? "Address book migrated successfully" : "Failed to migrate address book");
        }
        catch (UnauthorizedAccessException)
        {
            _console.WriteLine("The old address book is encrypted and password is incorrect");
        }
    }

    /// <inheritdoc />
    public Command CreateCommandForParsing()
    {
        var passwordOption = OptionsFactory.Password();
        var optionPasswordInput = OptionsFactory.PasswordInput();

        var command = new Command("migrate", "Migrate data from the old format to the new format");
        command.Add(passwordOption);
        command.Add(optionPasswordInput);
        // Hidden keeps the command out of help output, but it can still be parsed and run by name.
        command.Hidden = true;

        // Option values are read from this parse result, so the same option instances added above
        // must be used for lookup.
        command.SetAction((parseResult) =>
        {
            return Execute(
                parseResult.GetValue(passwordOption),
                parseResult.GetValue(optionPasswordInput)
            );
        });

        return command;
    }
}
