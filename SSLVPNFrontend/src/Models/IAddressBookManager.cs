using System.Collections.ObjectModel;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNFrontend.Models;

/// <summary>
/// The id is of the entry whose connection waits on the password, so the handler can resume that
/// connect.
/// </summary>
public delegate void AddressBookPasswordRequestHandler(int pendingConnectEntryId);
public delegate void ConnectionSuccessHandler(int entryId);

public enum ConnectionSource
{
    Entry,
    Manual,
}
/// <summary>
/// Handles the management and synchronisation of the entries with the loaded addressbook.
/// </summary>
public interface IAddressBookManager
{
    /// <summary>
    /// Being observable, replacing or changing entries notifies bound views.
    /// </summary>
    public ObservableCollection<IAddressBookEntry> Entries { get; set; }
}
