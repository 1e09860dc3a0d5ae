/*
 * Declares reading and writing of address books, either by file path or on a caller's stream, each
 * with an optional password. It also covers reading the older format and reading the metadata
 * alone. Reads return LanguageExt Result values, while the path-based write returns only a Task.
 */
using LanguageExt.Common;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNService.Models.AddressBook.OldAddressBook;

namespace SSLVPNService.Services.AddressBook.Interfaces;

/// <summary>
/// Reads and writes address book files, encrypted or not, with their metadata.
/// </summary>
public interface IAddressBookFileManager : IDisposable
{
    Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ReadAddressBookAsync(string path, string? password = null);
    Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ReadAddressBookContentAsync(Stream content, string? password = null);
    Task WriteAddressBookAsync(string path, SSLVPNService.Models.AddressBook.AddressBook addressBook, string? password = null, bool writeMetadata = true);
    /// <summary>
    /// Unlike the path-based write, this one returns an AddressBook and has no writeMetadata
    /// switch.
    /// </summary>
    Task<SSLVPNService.Models.AddressBook.AddressBook> WriteAddressBookContentAsync(Stream content, SSLVPNService.Models.AddressBook.AddressBook addressBook, string? password = null);
    Task<Result<Ixdator>> ReadOldAddressBookFormatAsync(string path, string? password = null);
    Task<Result<AddressBookMetaData>> ReadAddressBookMetadataAsync(string path);
}
