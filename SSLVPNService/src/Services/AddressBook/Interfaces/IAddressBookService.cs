/*
 * Declares the operations on the calling user's address book: reading it whole, and reading,
 * creating, updating and deleting entries by integer id. It also covers migrating, encrypting,
 * marking an entry as the last connection, reading metadata, and exporting to and importing from a
 * string. Every operation takes the book's current password as an optional argument, and each
 * returns a LanguageExt Result.
 */
using LanguageExt;
using LanguageExt.Common;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNService.Services.AddressBook.Interfaces;

/// <summary>
/// The calling user's address book.
/// </summary>
public interface IAddressBookService
{
    Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> GetAddressBook(string? password = null);
    Task<Result<IAddressBookEntry>> GetAddressBookEntry(int id, string? password = null);
    Task<Result<IAddressBookEntry>> CreateAddressBookEntry(IAddressBookEntry addressBookEntry, string? password = null);
    Task<Result<IAddressBookEntry>> UpdateAddressBookEntry(int id, IAddressBookEntry newEntry, string? password = null);
    Task<Result<Unit>> DeleteAddressBookEntry(int id, string? password = null);
    Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> MigrateAddressBook(string? password = null);
    /// <summary>
    /// The new password is required and the current one is optional, so a book that has no password
    /// yet can be encrypted.
    /// </summary>
    Task<Result<Unit>> EncryptAddressBook(string newPassword, string? currentPassword = null);
    Task<Result<IAddressBookEntry>> SetEntryAsLastConnection(int id, string? password = null);
    Task<Result<AddressBookMetaData>> GetAddressBookMetaData(string? password = null);
    /// <summary>
    /// Takes two separate optional passwords: encryptPassword for the exported text and password
    /// for the stored book.
    /// </summary>
    Task<Result<string>> ExportAddressBook(string? encryptPassword = null, string? password = null);
    Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ImportAddressBook(string content, string? password = null);
}
