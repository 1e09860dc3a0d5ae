/*
 * Reads the address book with a password, taken from the option or from stdin, and prints its
 * address and OpenVPN entries as one console table. A null book or an UnauthorizedAccessException
 * ends with a message instead of a table, and any other exception from the service is not caught
 * here. CreateCommandForParsing builds the hidden command and binds its two options to Execute.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.Models.AddressBook;
using ConsoleTables;
using SharedFilesLocation;

namespace SSLVPNCLI.Commands;

/// <summary>
/// Hidden "list" command: prints the saved entries as one table.
/// </summary>
internal sealed class ListCommand : ICliCommand
{
    private readonly IAddressBookApiService addressBookApiService;
    private readonly IConsoleInteraction console;

    public ListCommand(IAddressBookApiService addressBookApiService, IConsoleInteraction console)
    {
        this.addressBookApiService = addressBookApiService;
        this.console = console;
    }

    public async Task Execute(string password, bool readPasswordFromStdin)
    {
        // With stdin input chosen, the option value is dropped and the first line read is used
        // instead.
        if (readPasswordFromStdin)
        {
            password = console.ReadPassword();
        }

        try
        {
            var addressBook = await addressBookApiService.GetAddressBook(password);

            // A null book and an UnauthorizedAccessException are reported with different messages.
            if (addressBook == null)
            {
                console.WriteLine("No address book found");
                return;
            }

            // Entries of any other type are left out of the table.
            var brivavikEntries = addressBook.Entries.OfType<BrivavikEntry>().ToList();
            var openVpnEntries = addressBook.Entries.OfType<OpenVpnEntry>().ToList();

            // Both entry kinds share one column set, with "X" filling the columns a kind does not
            // have.
            var table = new ConsoleTable([ "ID", "Name", "Address", "Port", "Open vpn File ", "AutoMount" ]);

            // Rows for address entries come first, then OpenVPN entries, each group in address
            // book order.
            foreach (var entry in brivavikEntries)
            {
                table.AddRow(
                    entry.Id,
                    entry.Name,
                    entry.Address,
                    entry.Port,
                    "X",
                    entry.AutoMount);
            }

            foreach (var entry in openVpnEntries)
            {
                table.AddRow(
                    entry.Id,
                    entry.Name,
                    "X",
                    "X",
                    entry.OvpnFilePath,
                    entry.AutoMount);
            }

            // ConsoleTable.Write prints straight to the process console, not through the injected
            // console that carries the other messages.
            table.Write();
        }
        catch (UnauthorizedAccessException)
        {
            // Only the exception type is checked, so this one message covers both cases it names.
            this.console.WriteLine("No address book is available for user " + User.GetCurrentUsername() + ", or the password is incorrect");
        }
    }

    public Command CreateCommandForParsing()
    {
        var optionPassword = OptionsFactory.Password();
        var optionPasswordInput = OptionsFactory.PasswordInput();

        var command = new Command("list", "List the address book entries")
        {
            optionPassword,
            optionPasswordInput
        };
        command.Hidden = true;

        // Both option values go to Execute without a null check, unlike the positional arguments
        // of the other commands.
        command.SetAction(parseResult => Execute(
            parseResult.GetValue(optionPassword),
            parseResult.GetValue(optionPasswordInput)));

        return command;
    }
}
