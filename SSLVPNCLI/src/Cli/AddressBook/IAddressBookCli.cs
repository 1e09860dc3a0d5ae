/*
 * Declares the address book operations that the command handlers call. Each takes the optional
 * address book password, and listing returns a printable table or null.
 */
using ConsoleTable = ConsoleTables.ConsoleTable;

namespace SSLVPNCLI.Cli.AddressBook;

public interface IAddressBookCli
{
    Task<ConsoleTable?> GetAddressBookHandler(string? password);
    Task ExportAddressBookHandler(string? password, string exportPassword, string path);
    Task ImportAddressBookHandler(string? password, string path);
    Task MigrateAddressBookHandler(string? password);
}
