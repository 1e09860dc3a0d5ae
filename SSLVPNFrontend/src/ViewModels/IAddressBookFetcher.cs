using System.Threading.Tasks;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Handle the retrieving of the current user addressbook to store it in latest.
/// </summary>
public interface IAddressBookFetcher
{
    /// <summary>
    /// It if the method responsible for fetching the addressbook from the backend.
    /// </summary>
    public Task FetchAddressBook();
}
