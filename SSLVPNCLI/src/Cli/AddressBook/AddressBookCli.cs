/*
 * Turns address book service calls into console output for listing, exporting, importing and
 * migrating entries. Each handler passes the optional password to the injected service. Export and
 * import go through a file at the given path. Only the list handler returns a result: a table, or
 * null when the service returns no book. The other handlers print a success or failure message,
 * and import and migrate report UnauthorizedAccessException as an incorrect password.
 */
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.Models.AddressBook;
using ConsoleTable = ConsoleTables.ConsoleTable;

namespace SSLVPNCLI.Cli.AddressBook;

public class AddressBookCli : IAddressBookCli
{
    private readonly IAddressBookApiService _addressBookApiService;

    public AddressBookCli(IAddressBookApiService addressBookApiService)
    {
        _addressBookApiService = addressBookApiService;
    }

    /// <summary>
    /// BRIVAVIK rows come first, then OpenVPN rows. "X" fills columns that do not apply to an entry
    /// type.
    /// </summary>
    public async Task<ConsoleTable?> GetAddressBookHandler(string? password)
    {
        var addressBook = await _addressBookApiService.GetAddressBook(password);
        // A null book gives no table at all, not an empty one, so the caller decides what to
        // print.
        if (addressBook is null) return null;
        // OfType keeps only these two entry types, so an entry of any other type is left out of
        // the table.
        var brivavikEntries = addressBook.Entries.OfType<BrivavikEntry>().ToList();
        var ovpnEntries = addressBook.Entries.OfType<OpenVpnEntry>().ToList();

        // Six columns: each AddRow below must supply six values in this same order.
        var table = new ConsoleTable(new[] { "ID", "Name", "Address", "Port", "Open vpn File ", "AutoMount" });

        foreach (var brivavikEntry in brivavikEntries)
        {
            table.AddRow(brivavikEntry.Id, brivavikEntry.Name, brivavikEntry.Address, brivavikEntry.Port, "X", brivavikEntry.AutoMount);
        }

        foreach (var ovpnEntry in ovpnEntries)
        {
            table.AddRow(ovpnEntry.Id, ovpnEntry.Name, "X", "X", ovpnEntry.OvpnFilePath, ovpnEntry.AutoMount);
        }

        return table;
    }

    public async Task ExportAddressBookHandler(string? password, string exportPassword, string path)
    {
        // The file is replaced whole only once the export succeeded, so a failed export leaves the
        // target file as it was.
        var exported = new MemoryStream();
        // The service takes exportPassword before password, the reverse of this handler's
        // parameter order.
        var result = await _addressBookApiService.ExportAddressBook(exportPassword, password, exported);
        if (result)
            await File.WriteAllBytesAsync(path, exported.ToArray());
        Console.WriteLine(result ? $"Address book exported successfully to {path}" : "Failed to export address book");
    }

    public async Task ImportAddressBookHandler(string? password, string path)
    {
        try
        {
            // A missing file throws FileNotFoundException, which is not caught here. Only
            // UnauthorizedAccessException is handled.
            await using var fileStream = File.OpenRead(path);
            var addressBook = await _addressBookApiService.ImportAddressBook(fileStream, password);
            Console.WriteLine(addressBook is not null ? "Address book imported successfully" : "Failed to import address book");
        }
        catch (UnauthorizedAccessException)
        {
            // Any UnauthorizedAccessException from opening the file or importing is reported as a
            // wrong password.
            Console.WriteLine("The address book is encrypted and password is incorrect");
        }
    }
    
    public async Task MigrateAddressBookHandler(string? password)
    {
        try
        {
            // Migration reads no path from the user; a null result is reported as failure.
            var addressBook = await _addressBookApiService.MigrateAddressBook(password);
            Console.WriteLine(addressBook is not null ? "Address book migrated successfully" : "Failed to migrate address book");
        }
        catch (UnauthorizedAccessException)
        {
            Console.WriteLine("The old address book is encrypted and password is incorrect");
        }
    }
}
