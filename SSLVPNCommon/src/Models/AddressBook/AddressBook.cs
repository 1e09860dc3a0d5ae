/*
 * Keeps an observable in-memory list of address book entries and their metadata in step with an
 * address book API and a session API. Each mutating method calls the API first and changes local
 * state only from what the API returns. A changed entry is replaced by removing it and reinserting
 * it at the same index, so collection observers are notified while the order is kept. Before a new
 * AutoMount or last-connection entry goes in, the flag is cleared on the entry that held it.
 * Session cookies are kept on SSO entries separately from API entry data and carried across
 * replacements. InitializeAsync loads the list and cookies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ReactiveUI;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Utils;
using System.Collections.ObjectModel;
using System.Threading;

namespace SSLVPNCommon.Models.AddressBook;

public class AddressBook : ReactiveObject
{
    /// <summary>
    /// Starts empty so Entries can be read and bound before InitializeAsync fills it.
    /// </summary>
    private ObservableCollection<IAddressBookEntry> _entries = [];

    private readonly IAddressBookApiService _addressBookApiService;
    private readonly ISessionApiService _sessionApiService;
    private AddressBookMetaData _metaData;

    public AddressBook(IAddressBookApiService addressBookApiService, ISessionApiService sessionApiService)
    {
        _addressBookApiService = addressBookApiService;
        _sessionApiService = sessionApiService;
    }

    /// <summary>
    /// Used by JSON deserialization; both API service fields stay unassigned, so such an instance
    /// serves only as a data holder.
    /// </summary>
    [JsonConstructor]
    public AddressBook()
    {
    }

    public ObservableCollection<IAddressBookEntry> Entries
    {
        get => _entries;
        set => this.RaiseAndSetIfChanged(ref _entries, value);
    }

    public AddressBookMetaData MetaData
    {
        get => _metaData;
        set => this.RaiseAndSetIfChanged(ref _metaData, value);
    }

    /// <summary>
    /// The local entry is removed only after the API reports success; a false result leaves the
    /// list unchanged.
    /// </summary>
    public async Task DeleteEntry(int id, string password)
    {
        var result = await _addressBookApiService.DeleteAddressBookEntry(id, password);
        if (result)
        {
            var index = Entries.IndexOf(Entries.First(e => e.Id == id));
            if (index != -1)
            {
                Entries.RemoveAt(index);
                // Raises a notification named after the method so listeners can tell which
                // operation changed the book.
                this.RaisePropertyChanged(nameof(DeleteEntry));
            }
        }
    }

    public IAddressBookEntry GetAutoMountEntry()
    {
        return Entries.FirstOrDefault(e => e.AutoMount);
    }

    /// <summary>
    /// Clears a flag on the first entry that has it. The entry is then removed and reinserted at
    /// the same index so collection observers see the change. For example, with [A, B(flagged), C],
    /// B is cleared and re-placed at index 1.
    /// </summary>
    private void RemoveFlagOnExistingEntry(Func<IAddressBookEntry, bool> flagSelector,
        Action<IAddressBookEntry> flagSetter)
    {
        var currentSelected = Entries.FirstOrDefault(flagSelector);
        if (currentSelected == null)
        {
            return;
        }

        flagSetter(currentSelected);

        var index = Entries.IndexOf(currentSelected);
        Entries.RemoveAt(index);
        Entries.Insert(index, currentSelected);
    }

    private void RemoveAutoMountOnExistingEntry()
    {
        RemoveFlagOnExistingEntry(e => e.AutoMount, e => e.AutoMount = false);
    }

    private void RemoveLastConnectionOnExistingEntry()
    {
        RemoveFlagOnExistingEntry(e => e.IsLastConnection, e => e.IsLastConnection = false);
    }

    /// <summary>
    /// The API result is the authoritative entry; a null result throws before anything local
    /// changes.
    /// </summary>
    public async Task UpdateEntry(IAddressBookEntry entry, string password)
    {
        var updatedEntry = await _addressBookApiService.UpdateAddressBookEntry(entry, password) ??
                           throw new InvalidOperationException("Received null entry from API");
        var index = Entries.IndexOf(Entries.First(e => e.Id == updatedEntry.Id));
        if (index != -1)
        {
            // Clears AutoMount on the old holder before the updated entry is inserted, so at most
            // the new entry carries it.
            if (updatedEntry.AutoMount)
            {
                RemoveAutoMountOnExistingEntry();
            }

            // Must run before RemoveAt because it reads the cookie from the instance still in the
            // list.
            KeepSessionCookie(Entries[index], updatedEntry);
            Entries.RemoveAt(index);
            Entries.Insert(index, updatedEntry);
            this.RaisePropertyChanged(nameof(UpdateEntry));
        }

        // Metadata is reloaded after every update, whether or not a local entry was replaced.
        MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
    }

    /// <summary>
    /// The API copy is appended at the end. Unlike update, the metadata is not reloaded here.
    /// </summary>
    public async Task AddEntry(IAddressBookEntry entry, string password)
    {
        var addedEntry = await _addressBookApiService.AddAddressBookEntry(entry, password) ??
                         throw new InvalidOperationException("Received null entry from API");
        if (addedEntry.AutoMount)
        {
            RemoveAutoMountOnExistingEntry();
        }

        Entries.Add(addedEntry);
        this.RaisePropertyChanged(nameof(AddEntry));
    }

    public async Task SetEntryAsLastConnection(int id, string password)
    {
        // A null result leaves all entries untouched, but the metadata is still reloaded below.
        var updatedEntry = await _addressBookApiService.SetEntryAsLastConnection(id, password);
        if (updatedEntry != null)
        {
            // Clears the previous last-connection flag before the returned entry, which carries
            // it, replaces its old copy.
            RemoveLastConnectionOnExistingEntry();
            var index = Entries.IndexOf(Entries.First(e => e.Id == updatedEntry.Id));
            if (index != -1)
            {
                KeepSessionCookie(Entries[index], updatedEntry);
                Entries.RemoveAt(index);
                Entries.Insert(index, updatedEntry);
                this.RaisePropertyChanged(nameof(SetEntryAsLastConnection));
            }
        }

        MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
    }

    public async Task<bool> EncryptAddressBook(string newPassword, string currentPassword)
    {
        return await _addressBookApiService.EncryptAddressBook(newPassword, currentPassword);
    }

    public async Task<bool> ExportAddressBook(string encryptpassword, string password, Stream contentStream)
    {
        return await _addressBookApiService.ExportAddressBook(encryptpassword, password, contentStream);
    }

    public async Task<AddressBook> ImportAddressBook(Stream contentStream, string password)
    {
        // Rewinds the stream so the whole content is sent even if the caller has just written to
        // it.
        contentStream.Seek(0, SeekOrigin.Begin);
        return await _addressBookApiService.ImportAddressBook(contentStream, password);
    }

    public async Task<AddressBookMetaData> GetAddressBookMetaData(CancellationToken token)
    {
        MetaData = await _addressBookApiService.GetAddressBookMetaData(token);
        return MetaData;
    }

    /// <summary>
    /// Order: metadata, then the stored book, then all session cookies. If the API returns no book,
    /// a migration is tried. If that also yields nothing, Entries keeps its previous contents. The
    /// fetched cookies are returned to the caller in every branch.
    /// </summary>
    public async Task<IEnumerable<SessionCookie>> InitializeAsync(string password)
    {
        MetaData = await GetAddressBookMetaData(CancellationToken.None);
        var addressBook = await _addressBookApiService.GetAddressBook(password);
        var sessionCookies = await _sessionApiService.GetSessionCookies();
        if (addressBook == null)
        {
            var migratedAddressBook = await MigrateAddressBook(password);
            if (migratedAddressBook != null)
            {
                // Migrated entries get no session cookies attached and keep their OVPN change
                // flags as received.
                Entries = new ObservableCollection<IAddressBookEntry>(migratedAddressBook.Entries);
            }
        }
        else
        {
            Entries = new ObservableCollection<IAddressBookEntry>(addressBook.Entries);
            // Materialized once so the cookie sequence is not re-enumerated for every SSO entry.
            var enumerable = sessionCookies.ToList();
            foreach (var brivavik in Entries.OfType<BrivavikSsoEntry>())
            {
                // Each SSO entry gets the cookie matched by its address and id, which may be none.
                brivavik.SessionCookie = CookieHelper.GetCookie(enumerable, brivavik.Address, null, brivavik.Id);
            }

            foreach (var ovpn in Entries.OfType<OpenVpnEntry>())
            {
                // Freshly loaded OpenVPN entries start with no pending file change.
                ovpn.HasOvpnFileChanged = false;
            }
        }
        
        return sessionCookies;
    }

    public bool CheckIfOtherEntryIsAutoMount(IAddressBookEntry entry)
    {
        // The entry is excluded by Id, so editing the current auto-mount entry does not report a
        // conflict with itself.
        return Entries.Any(e => e.AutoMount && e.Id != entry.Id);
    }

    public async Task<AddressBook> MigrateAddressBook(string password)
    {
        return await _addressBookApiService.MigrateAddressBook(password);
    }

    /// <summary>
    /// Returns null when the API yields no cookie. Otherwise it returns the local entry with that
    /// id, which may be null. The cookie is stored only if that entry is an SSO entry.
    /// </summary>
    public async Task<IAddressBookEntry?> UpdateEntrySessionCookie(SessionUpdateRequest request)
    {
        var sessionCookie = await _sessionApiService.UpdateSessionCookie(request);
        if (sessionCookie == null)
        {
            return null;
        }

        var sameEntry = Entries.FirstOrDefault(e => e.Id == request.EntryId);
        if (sameEntry is BrivavikSsoEntry brivavikSsoEntry)
        {
            brivavikSsoEntry.SessionCookie = sessionCookie;
            this.RaisePropertyChanged(nameof(UpdateEntrySessionCookie));
        }

        return sameEntry;
    }

    public async Task DeleteSessionCookie(int id)
    {
        var sameEntry = Entries.FirstOrDefault(e => e.Id == id);
        // Only an SSO entry that has a cookie is handled. The local cookie is cleared only after
        // the API confirms the deletion.
        if (sameEntry is BrivavikSsoEntry brivavikSsoEntry && brivavikSsoEntry.SessionCookie != null)
        {
            var removeSessionCookie =
                await _sessionApiService.DeleteSessionCookie(brivavikSsoEntry.SessionCookie);
            if (removeSessionCookie)
            {
                brivavikSsoEntry.SessionCookie = null;
                this.RaisePropertyChanged(nameof(DeleteSessionCookie));
            }
        }
    }

    /// <summary>
    /// Replacement instances from the API carry no local session cookie, so the existing one is
    /// copied over. This happens only when both the old and new instances are SSO entries.
    /// </summary>
    private static void KeepSessionCookie(IAddressBookEntry existingEntry, IAddressBookEntry updatedEntry)
    {
        if (existingEntry is BrivavikSsoEntry brivavik && updatedEntry is BrivavikSsoEntry updatedBrivavik)
        {
            updatedBrivavik.SessionCookie = brivavik.SessionCookie;
        }
    }
}
