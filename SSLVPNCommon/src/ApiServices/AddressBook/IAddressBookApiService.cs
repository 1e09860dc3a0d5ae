/*
 * Contract for the address book client. Nearly every call carries the address book password, and
 * each returns a parsed model, a success flag or null on failure. Get, import and migrate hand
 * back the whole book, while the entry calls return the single entry the service sends back.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.ApiServices.AddressBook
{
    public interface IAddressBookApiService
    {
        Task<JsonAddressBook> GetAddressBook(string password);
        Task<IAddressBookEntry> GetAddressBookEntry(int id, string password);
        Task<bool> DeleteAddressBookEntry(int id, string password);
        Task<IAddressBookEntry> UpdateAddressBookEntry(IAddressBookEntry entry, string password);
        Task<IAddressBookEntry> AddAddressBookEntry(IAddressBookEntry entry, string password);
        Task<bool> EncryptAddressBook(string newPassword, string currentPassword);
        Task<IAddressBookEntry> SetEntryAsLastConnection(int id, string password);
        /// <summary>
        /// On success the implementation writes into contentStream and disposes it.
        /// </summary>
        Task<bool> ExportAddressBook(string encryptPassword, string password, Stream contentStream);
        Task<JsonAddressBook> ImportAddressBook(Stream contentStream, string password);
        Task<JsonAddressBook> MigrateAddressBook(string password);
        Task<AddressBookMetaData> GetAddressBookMetaData(CancellationToken token);
    }
}
