/*
 * Keeps a local, observable copy of the address book entries and its metadata in step with an
 * address book API service and a session API service. InitializeAsync fills the entries first,
 * falling back to migration when no address book is returned, and attaches stored session cookies
 * to SSO entries. Each change (add, update, delete, or mark as last connection) goes to the
 * service first, then changes the local collection, then re-fetches the metadata. The auto-mount
 * and last-connection flags are cleared on the entry that holds them before another entry takes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using SharedLogging.Abstractions;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Utils;
using SSLVPNFrontend.Models.AddressBook;
using SSLVPNFrontend.Utils;

namespace SSLVPNFrontend.Models {
    public class AddressBookManager : ReactiveObject, IAddressBookManager {
        private readonly IAddressBookApiService _addressBookApiService;
        private readonly ISessionApiService _sessionApiService;
        private readonly ILog _logger;

        /// <summary>
        /// Starts as an empty collection, so callers can bind to Entries before InitializeAsync
        /// runs; the setter swaps in a whole new collection.
        /// </summary>
        private ObservableCollection<IAddressBookEntry> _entries;
        /// <summary>
        /// Stays null until the first metadata fetch.
        /// </summary>
        private AddressBookMetaData _metaData;

        public AddressBookManager(IAddressBookApiService addressBookApiService, ISessionApiService sessionApiService, INamedLoggerProvider namedLoggerProvider) {
            _addressBookApiService = addressBookApiService;
            _sessionApiService = sessionApiService;

            _logger = namedLoggerProvider.GetLogger("AddressBookManager");

            _entries = new ObservableCollection<IAddressBookEntry>();
        }

        public ObservableCollection<IAddressBookEntry> Entries {
            get => _entries;
            set => this.RaiseAndSetIfChanged(ref _entries, value);
        }

        public AddressBookMetaData MetaData {
            get => _metaData;
            set => this.RaiseAndSetIfChanged(ref _metaData, value);
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// The entry is removed locally only when the service reports the deletion; the metadata is
        /// refreshed only in that case.
        /// </summary>
        public async Task DeleteEntry(int id, string password) {
            var deleted = await _addressBookApiService.DeleteAddressBookEntry(id, password);
            if (deleted) {
                var index = Entries.IndexOf(Entries.First(e => e.Id == id));
                if (index != -1) {
                    Entries.RemoveAt(index);
                }

                MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
            }
        }

        public IAddressBookEntry GetAutoMountEntry() {
            var autoMountEntry = Entries.FirstOrDefault(e => e.AutoMount);
            return autoMountEntry;
        }

        /// <summary>
        /// Clears the flag on the first entry that has it and does nothing when none does. Removing
        /// the entry and inserting it again at the same index makes the ObservableCollection raise
        /// change events for that slot, and the entry keeps its position.
        /// </summary>
        private void RemoveFlagOnExistingEntry(Func<IAddressBookEntry, bool> flagSelector, Action<IAddressBookEntry> flagSetter) {
            var autoMountEntry = Entries.FirstOrDefault(flagSelector);
            if (autoMountEntry is null) return;

            flagSetter(autoMountEntry);
            var index = Entries.IndexOf(autoMountEntry);
            Entries.RemoveAt(index);
            Entries.Insert(index, autoMountEntry);
        }

        private void RemoveAutoMountOnExistingEntry() {
            RemoveFlagOnExistingEntry(
                e => e.AutoMount,
                e => e.AutoMount = false
            );
        }

        private void RemoveLastConnectionOnExistingEntry() {
            RemoveFlagOnExistingEntry(
                e => e.IsLastConnection,
                e => e.IsLastConnection = false
            );
        }

        /// <summary>
        /// Throws InvalidOperationException when the service returns null. The replacement goes
        /// into the same index as the old entry with the same Id.
        /// </summary>
        public async Task UpdateEntry(IAddressBookEntry entry, string password) {
            var updatedAddressBookEntry = await _addressBookApiService.UpdateAddressBookEntry(entry, password) ?? throw new InvalidOperationException("Received null entry from API");

            updatedAddressBookEntry = updatedAddressBookEntry.ConvertEntryFromService();

            var index = Entries.IndexOf(Entries.First(e => e.Id == updatedAddressBookEntry.Id));

            if (index != -1) {
                // Clears AutoMount on the entry that currently holds it, so the flag ends up only
                // on the updated entry.
                if (updatedAddressBookEntry.AutoMount)
                    RemoveAutoMountOnExistingEntry();

                // Copies the session cookie held locally onto the replacement; otherwise it would
                // be lost when the old object is removed.
                KeepSessionCookie(Entries[index], updatedAddressBookEntry);
                Entries.RemoveAt(index);
                Entries.Insert(index, updatedAddressBookEntry);
                this.RaisePropertyChanged(nameof(UpdateEntry));
            }

            MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
        }

        /// <summary>
        /// The new entry is appended at the end of the collection. Any earlier AutoMount holder
        /// loses the flag first.
        /// </summary>
        public async Task AddEntry(IAddressBookEntry entry, string password) {
            var newEntry = await _addressBookApiService.AddAddressBookEntry(entry, password);

            IAddressBookEntry newAddressBookEntry = newEntry ?? throw new InvalidOperationException("Received null entry from API");
            newAddressBookEntry = newAddressBookEntry.ConvertEntryFromService();

            if (newAddressBookEntry.AutoMount)
                RemoveAutoMountOnExistingEntry();

            Entries.Add(newAddressBookEntry);
            this.RaisePropertyChanged(nameof(AddEntry));

            MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
        }

        /// <summary>
        /// Any exception, from the service call or the metadata refresh, is logged and not
        /// rethrown, so callers cannot tell success from failure. The metadata is refreshed even
        /// when the service returns null.
        /// </summary>
        public async Task SetEntryAsLastConnection(int id, string password) {
            try {
                var updatedEntry = await _addressBookApiService.SetEntryAsLastConnection(id, password);
                if (updatedEntry is not null) {
                    updatedEntry = updatedEntry.ConvertEntryFromService();
                    RemoveLastConnectionOnExistingEntry();

                    var index = Entries.IndexOf(Entries.First(e => e.Id == updatedEntry.Id));
                    if (index != -1) {
                        KeepSessionCookie(Entries[index], updatedEntry);
                        Entries.RemoveAt(index);
                        Entries.Insert(index, updatedEntry);
                        this.RaisePropertyChanged(nameof(SetEntryAsLastConnection));
                    }
                }

                MetaData = await _addressBookApiService.GetAddressBookMetaData(CancellationToken.None);
            } catch (Exception ex) {
                _logger.Log(ELogSeverity.Error, ex, "Error while setting entry as last connection");
            }
        }

        /// <summary>
        /// Passes straight through to the service and returns its success flag.
        /// </summary>
        public async Task<bool> EncryptAddressBook(string newPassword, string currentPassword) {
            var success = await _addressBookApiService.EncryptAddressBook(newPassword, currentPassword);
            return success;
        }

        public async Task<bool> ExportAddressBook(string encryptpassword, string password, Stream contentStream) {
            var success = await _addressBookApiService.ExportAddressBook(encryptpassword, password, contentStream);
            return success;
        }

        public async Task<JsonAddressBook?> ImportAddressBook(Stream contentStream, string password) {
            // Rewinds the stream first, because it may already have been read; the stream must
            // therefore support seeking.
            contentStream.Seek(0, SeekOrigin.Begin);
            var addressBook = await _addressBookApiService.ImportAddressBook(contentStream, password);
            // Returns null when the service returns no address book.
            return addressBook?.ConvertAddressBookFromService();
        }

        /// <summary>
        /// Also stores the result in MetaData, which raises a change notification.
        /// </summary>
        public async Task<AddressBookMetaData?> GetAddressBookMetaData(CancellationToken token = default) {
            MetaData = await _addressBookApiService.GetAddressBookMetaData(token);
            return MetaData;
        }

        /// <summary>
        /// Fetches in order: metadata, then the address book, then all session cookies. Sets
        /// IsInitialized to true even when neither a normal nor a migrated address book is found;
        /// in that case Entries keeps its previous contents.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, SafeSessionCookie>> InitializeAsync(string password) {
            var sessionCookiesByEntryId = new Dictionary<int, SafeSessionCookie>();

            MetaData = await GetAddressBookMetaData(CancellationToken.None);
            var addressBook = await _addressBookApiService.GetAddressBook(password);
            var sessionCookies = await _sessionApiService.GetSessionCookies();

            if (addressBook == null) {
                // The cookie dictionary stays empty on this path; migrated entries get no session
                // cookies attached.
                var migratedAddressBook = await MigrateAddressBook(password);
                if (migratedAddressBook != null) {
                    ObservableCollection<IAddressBookEntry> addressBookEntries = new ObservableCollection<IAddressBookEntry>();
                    foreach (var entry in migratedAddressBook.Entries) {
                        addressBookEntries.Add(entry);
                    }
                    Entries = addressBookEntries;
                }
            } else {
                addressBook = addressBook.ConvertAddressBookFromService();

                var entries = addressBook.Entries.ToList();

                foreach (var entry in entries.OfType<BrivavikSsoEntryWithSessionCookie>()) {
                    // Matches cookies by entry address and Id. A result that is not a
                    // SafeSessionCookie becomes null and clears the entry's cookie.
                    var cookie = CookieHelper.GetCookie(sessionCookies, entry.Address, entry.Id) as SafeSessionCookie;
                    entry.SessionCookie = cookie;
                    if (cookie is not null) {
                        sessionCookiesByEntryId[entry.Id] = cookie;
                    }
                }

                foreach (var entry in entries.OfType<OpenVpnEntry>()) {
                    // A freshly loaded entry starts with no pending change to its .ovpn file.
                    entry.HasOvpnFileChanged = false;
                }

                // Replaces the collection rather than filling it, so bindings must follow the
                // Entries property.
                Entries = new ObservableCollection<IAddressBookEntry>(entries);
            }

            IsInitialized = true;
            return sessionCookiesByEntryId;
        }

        /// <summary>
        /// Example: with only entry 5 flagged, passing 5 gives false, while passing null or 7 gives
        /// true.
        /// </summary>
        public bool CheckIfOtherEntryIsAutoMount(int? excludedEntryId = null) {
            return Entries.Any(e => e.AutoMount && (!excludedEntryId.HasValue || e.Id != excludedEntryId.Value));
        }


        public async Task<JsonAddressBook?> MigrateAddressBook(string? password = null) {
            return await _addressBookApiService.MigrateAddressBook(password);
        }

        /// <summary>
        /// Returns the matching entry of any type, or null when no entry matches; the cookie is set
        /// only on SSO entries with a session cookie.
        /// </summary>
        public IAddressBookEntry UpdateEntrySessionCookie(int? entryId, SafeSessionCookie cookie) {
            var entry = Entries.FirstOrDefault(e => e.Id == entryId);
            if (entry is BrivavikSsoEntryWithSessionCookie brivavikSsoEntry) {
                brivavikSsoEntry.SessionCookie = cookie;
                this.RaisePropertyChanged(nameof(UpdateEntrySessionCookie));
            }
            return entry;
        }

        /// <summary>
        /// The local cookie is cleared only after the session service reports a successful delete.
        /// </summary>
        public async Task DeleteSessionCookie(int id) {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            if (entry is BrivavikSsoEntryWithSessionCookie brivavikSsoEntry && brivavikSsoEntry.SessionCookie is not null) {
                var success = await _sessionApiService.DeleteSessionCookie(brivavikSsoEntry.SessionCookie);
                if (success) {
                    brivavikSsoEntry.SessionCookie = null;
                    this.RaisePropertyChanged(nameof(DeleteSessionCookie));
                }
            }
        }

        /// <summary>
        /// Copies the cookie only when both entries are SSO entries that carry a session cookie;
        /// any other pairing leaves the updated entry unchanged.
        /// </summary>
        private static void KeepSessionCookie(IAddressBookEntry existingEntry, IAddressBookEntry updatedEntry) {
            if (existingEntry is BrivavikSsoEntryWithSessionCookie existing && updatedEntry is BrivavikSsoEntryWithSessionCookie updated) {
                updated.SessionCookie = existing.SessionCookie;
            }
        }

    }
}
