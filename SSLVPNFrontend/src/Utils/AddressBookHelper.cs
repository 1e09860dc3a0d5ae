using System.Linq;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNFrontend.Models.AddressBook;

namespace SSLVPNFrontend.Utils;

internal static class AddressBookHelper
{
    /// <summary>
    /// Plain BrivavikSsoEntry values are copied into BrivavikSsoEntryWithSessionCookie. Entries already of
    /// that type, and all other entry types, are returned as they are.
    /// </summary>
    internal static IAddressBookEntry ConvertEntryFromService(this IAddressBookEntry entry)
    {
        // To convert to corresponding entry with session cookie
        if (entry is BrivavikSsoEntry sso and not BrivavikSsoEntryWithSessionCookie)
        {
            return new BrivavikSsoEntryWithSessionCookie
            {
                Id = sso.Id,
                Name = sso.Name,
                Address = sso.Address,
                Port = sso.Port,
                Description = sso.Description,
                AutoMount = sso.AutoMount,
                IsFavorite = sso.IsFavorite,
                IsLastConnection = sso.IsLastConnection,
                CertHash = sso.CertHash
            };
        }

        return entry;
    }

    internal static JsonAddressBook ConvertAddressBookFromService(this JsonAddressBook addressBook)
    {
        // Builds a new book with only Entries set. The input book and its array are left
        // unchanged.
        var resultAddressBook = new JsonAddressBook
        {
            Entries = addressBook.Entries.Select(ConvertEntryFromService).ToArray()
        };

        return resultAddressBook;
    }
}
