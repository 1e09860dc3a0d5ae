using LanguageExt.Common;

namespace SSLVPNService.Storage.Interfaces;

/// <summary>
/// Where the users' address books are stored.
/// </summary>
public interface ILocalFiles
{
    string GetUserAddressBookPath(string userFullIdentifier, string addressBookName);
    Result<string> GetUserOldAddressBookPath(string user, string oldAddressBookName);
    string GetUserAddressBookMetadataPath(string userFullIdentifier, string addressBookMetadataName);
}
