/*
 * Drives the screen that lists a user's SSL VPN address book entries. It loads the book when
 * initialised. When no book exists it imports a deprecated per-user file or migrates an old book,
 * and it asks for a password when the book is encrypted. `_entriesRawList` holds one
 * `EntryCardViewmodel` per manager entry and is kept in step with `AddressBookManager.Entries` by
 * a diff on every manager property change; `FilteredEntries` is then rebuilt from it for display.
 * Card actions, modals and pickers are routed to `AddressBookManager`, `Connection`,
 * `CookieManager` and `IPopupManager`, and almost every manager call passes `AddressBookPassword`.
 * `Connection` events are marshalled onto the Avalonia UI thread before they touch view state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DynamicData;
using ModuleApi;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using ReactiveUI;
using SharedFilesLocation;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedUi;
using SharedUi.Utils.Controls;
using SharedUi.Utils.Helpers;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Models.Vpn;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.Utils;
using SSLVPNFrontend.Utils.Controls;
using SSLVPNFrontend.Views.Modals;

namespace SSLVPNFrontend.ViewModels;

public partial class SslVpnAccessManagementViewModel : ViewModelBase, IShortcutConnectCommandProvider, IAddressBookFetcher
{
    private readonly IMessagePublisher _messagePublisher;
    private readonly ILog _logger;
    private readonly ViewService _viewService;
    private readonly ITranslations _translations;
    private readonly AddressBookManager _addressBookManager;
    private readonly CookieManager _cookieManager;
    private readonly IPopupManager _popupManager;
    private readonly FilePickerProvider _filePickerProvider;
    private readonly Connection _connection;

    /// <summary>
    /// Commands handed to cards and modals rather than bound by the view; each one closes or acts
    /// on the popup shown by `_popupManager`.
    /// </summary>
    private readonly ReactiveCommand<Unit, Unit> _closeProtectAccessModalCommand;
    private readonly ReactiveCommand<EntryCardViewmodel, Unit> _updateFavoriteCommand;
    private readonly ReactiveCommand<Unit, Unit> _deleteEntryCommand;
    private readonly ReactiveCommand<Unit, Unit> _cancelAskPasswordCommand;
    private readonly ReactiveCommand<Unit, Unit> _cancelModalCommand;
    private readonly ReactiveCommand<Unit, Unit> _deAuthenticateCommand;

    /// <summary>
    /// Target of delete, de-authenticate and certificate acceptance; every action that opens one of
    /// those flows sets it first.
    /// </summary>
    private EntryCardViewmodel _selectedEntry;
    private string? _addressBookPassword;
    private bool _isEncryptionActivated;
    private string _protectText;

    /// <summary>
    /// One card per manager entry id, updated in place by `DiffUpdateEntriesList` so existing card
    /// instances survive a refresh; `FilteredEntries` is always a new collection built from this
    /// list.
    /// </summary>
    private readonly List<EntryCardViewmodel> _entriesRawList = new();

    private ObservableCollection<EntryCardViewmodel> _filteredEntries;
    private string _filterText;
    /// <summary>
    /// Stream shared between the import/export pickers (or the deprecated-book lookup) and
    /// `ImportAddressBookCore`/`ExportAddressBookCore`; a picker disposes any leftover stream
    /// before opening a new one.
    /// </summary>
    private Stream? _importExportFile;
    /// <summary>
    /// Set only when the deprecated book is imported automatically, so a null import result shows
    /// no error modal; reset after that import ends.
    /// </summary>
    private bool _silentFailImport;
    /// <summary>
    /// Entry id whose connection waits for the address book password; consumed and cleared by
    /// `ConnectToPendingEntry`.
    /// </summary>
    private int? _pendingEntryId;
    /// <summary>
    /// Set while a password retry for import is pending, so the `finally` block in
    /// `ImportAddressBookCore` leaves `_importExportFile` open for the retry.
    /// </summary>
    private bool _keepImportFile;

    public ConnectionModal.ConnectionModalViewModel ConnectionModalViewModel { get; }

    public ReactiveCommand<Unit, Unit> OpenCreateEntryModalCommand { get; set; }

    public ReactiveCommand<Unit, Unit> OpenProtectAccessModalCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenImportFilePickerCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenExportFilePickerCommand { get; }

    /// <summary>
    /// Raised after the manager's `MetaData` property changes, so the view can put focus on the
    /// filter box.
    /// </summary>
    internal event EventHandler? RequestFilterFocus;

    public SslVpnAccessManagementViewModel(ViewService viewService, ITranslations translations,
        AddressBookManager addressBookManager, CookieManager cookieManager, IPopupManager popupManager,
        FilePickerProvider filePickerProvider, Connection connection, IMessagePublisher messagePublisher,
        INamedLoggerProvider loggerProvider)
    {
        _viewService = viewService;
        _translations = translations;
        _addressBookManager = addressBookManager;
        _cookieManager = cookieManager;
        _popupManager = popupManager;
        _filePickerProvider = filePickerProvider;
        _connection = connection;
        _messagePublisher = messagePublisher;
        _logger = loggerProvider.GetLogger(nameof(SslVpnAccessManagementViewModel));
        _filteredEntries = [];
        _filterText = string.Empty;
        _protectText = translations.Protect;

        // The protect modal's close and the generic cancel both just remove the current popup.
        _closeProtectAccessModalCommand = ReactiveCommand.Create(ExecuteCancelModal);
        _updateFavoriteCommand = ReactiveCommand.CreateFromTask<EntryCardViewmodel>(ExecuteUpdateEntryFavorite);
        _deleteEntryCommand = ReactiveCommand.CreateFromTask(ExecuteDeleteEntry);
        _cancelAskPasswordCommand = ReactiveCommand.Create(ExecuteCancelAskPassword);
        _cancelModalCommand = ReactiveCommand.Create(ExecuteCancelModal);
        _deAuthenticateCommand = ReactiveCommand.CreateFromTask(ExecuteDeAuthenticate);
        OpenCreateEntryModalCommand = ReactiveCommand.Create(ExecuteOpenCreateEntryModal);
        OpenProtectAccessModalCommand = ReactiveCommand.Create(ExecuteOpenProtectModal);
        OpenImportFilePickerCommand = ReactiveCommand.CreateFromTask(ExecuteImportAddressBook);
        OpenExportFilePickerCommand = ReactiveCommand.CreateFromTask(ExecuteExportAddressBook);

        // The connection modal calls back here to connect from its form, to abort, and to store an
        // accepted certificate hash on `SelectedEntry`.
        ConnectionModalViewModel = new ConnectionModal.ConnectionModalViewModel(connection, loggerProvider,
            EntryConnectFromModalFormCallback, ExecuteAbortConnection, ExecuteValidateCertificate, translations,
            messagePublisher, popupManager);

        // These subscriptions open and close the connection modal, record the last connected
        // entry, and refresh the list whenever the manager raises `PropertyChanged`.
        _connection.ShowConnectionModalHandler += OnOpenConnectionModalRequest;
        _connection.CloseConnectionModalHandler += OnCloseConnectionModalRequest;
        _connection.ConnectionSuccess += OnConnectionSuccess;
        _addressBookManager.PropertyChanged += AddressBookOnPropertyChangedAsync;
    }

    /// Local to prevent view model disposal issue while connection is opening
    private async void OnOpenConnectionModalRequest(ConnectionData connectionData, bool force)
    {
        // Only connections started from an address book entry are handled here; other sources are
        // ignored.
        if (connectionData.Source != ConnectionSource.Entry)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Without an entry id the modal can't be tied to a card, so the state is logged and
            // nothing is shown.
            if (!connectionData.EntryId.HasValue)
            {
                _logger.LogDump(ELogSeverity.Fatal, "Connection data entry id is null",
                    "Status", connectionData.Status,
                    "OpenVpn state", connectionData.OpenvpnState,
                    "Connection Type", connectionData.Type,
                    "Connection name", connectionData.Name);
                return;
            }

            var entry = GetEntryByIdAndTraceIfNotFound(nameof (OnOpenConnectionModalRequest), connectionData.EntryId.Value);

            if (entry == null)
            {
                return;
            }

            // Selected before the modal opens, because `ExecuteValidateCertificate` writes the
            // accepted hash into `SelectedEntry`.
            SelectedEntry = entry;

            _popupManager.Show(ConnectionModalViewModel);

            ConnectionModalViewModel.Open(connectionData, force);
        });
    }

    private async void OnCloseConnectionModalRequest(ConnectionData connectionData, bool withDelay)
    {
        if (connectionData.Source != ConnectionSource.Entry)
        {
            return;
        }

        // The popup is removed only after the modal's `Close` completes, including its optional
        // delay.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await ConnectionModalViewModel.Close(withDelay);
            _popupManager.Remove();
        });
    }

    private async void OnConnectionSuccess(int entryId)
    {
        // `Invoke` runs the lambda on the UI thread and returns the manager's task, which is then
        // awaited, so the last-connection record is written with the current password.
        await Dispatcher.UIThread.Invoke(() =>
        {
            return _addressBookManager.SetEntryAsLastConnection(entryId, AddressBookPassword);
        });
    }

    public EntryCardViewmodel SelectedEntry
    {
        get => _selectedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedEntry, value);
    }

    /// <summary>
    /// Null means the book is handled without a password; the value is passed to each manager call
    /// that reads or writes the book.
    /// </summary>
    internal string? AddressBookPassword
    {
        get => _addressBookPassword;
        set => this.RaiseAndSetIfChanged(ref _addressBookPassword, value);
    }

    /// <summary>
    /// Gets or sets encryption activation status.
    /// </summary>
    public bool IsEncryptionActivated
    {
        get => _isEncryptionActivated;
        set
        {
            // Turning encryption off clears the held password, so later manager calls pass null;
            // for example, `false` sets `AddressBookPassword` to null and `ProtectText` to
            // `Protect`.
            if (!value)
            {
                AddressBookPassword = null;
            }

            ProtectText = value ? _translations.ModifyPassword : _translations.Protect;
            this.RaiseAndSetIfChanged(ref _isEncryptionActivated, value);
        }
    }

    public string ProtectText
    {
        get => _protectText;
        set => this.RaiseAndSetIfChanged(ref _protectText, value);
    }

    public ObservableCollection<EntryCardViewmodel> FilteredEntries
    {
        get => _filteredEntries;
        set => this.RaiseAndSetIfChanged(ref _filteredEntries, value);
    }

    /// <summary>
    /// The setter raises no change notification itself; it starts `FilterEntries` without awaiting
    /// it, so `FilteredEntries` is replaced after the setter returns.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            _filterText = value;
            FilterEntries();
        }
    }

    public string EntriesCountText
    {
        // Shown entries over all entries, e.g. 3 matches out of 10 gives "3/10 " followed by the
        // `Element` text; `FilterEntries` raises the change because this value is computed.
        get => $"{FilteredEntries.Count}/{_addressBookManager.Entries.Count} {_translations.Element}";
    }

    private void ExecuteCancelAskPassword()
    {
        // Leaves an empty string rather than null, then switches to the manual-mode view and
        // closes the password modal.
        AddressBookPassword = string.Empty;
        _viewService.SetCurrentContent<SslVpnManualModeViewModel>();
        _popupManager.Remove();
    }



    internal async Task Initialize(CancellationToken cancellationToken)
    {
        // Must run before the screen is usable: it decides between password prompt, auto-connect
        // and an empty book.
        await InitializeAddressBookAsync(cancellationToken);
    }

    private async void AddressBookOnPropertyChangedAsync(object? sender, PropertyChangedEventArgs e)
    {
        // Any manager property change, including the cookie notifications raised from
        // `MonitorCookies`, triggers a full diff and refilter.
        _logger.LogDebugDump("Address book property changed", "Property", e.PropertyName);
        await FilterEntries();

        if (e.PropertyName == nameof (AddressBookManager.MetaData))
        {
            RequestFilterFocus?.Invoke(null, e);
        }
    }

    private async Task InitializeAddressBookAsync(CancellationToken cancellationToken)
    {
        // Null metadata means no current book exists; the block below tries the deprecated file
        // first and migration only when that file isn't there.
        var metaData = await _addressBookManager.GetAddressBookMetaData(cancellationToken);

        if (metaData == null)
        {
            try
            {
                string oldBookPath = FilesLocation.GetUserDeprecatedAddressBookPath(SharedFilesLocation.User.GetCurrentUsername());
                bool oldAddressBookExists = false;

                try
                {
                    if (File.Exists(oldBookPath))
                    {
                        // Marks this import as automatic, so an unreadable old file fails without
                        // an error modal.
                        _silentFailImport = true;
                        _importExportFile = File.OpenRead(oldBookPath);
                        oldAddressBookExists = true;
                    }
                }
                catch
                {
                    // We don't care, if the file doesn't exist or if we don't have the right to read it
                }

                // After an import from the old file, `metaData` is still null, so the final `else`
                // branch below shows the view with encryption off.
                if (oldAddressBookExists)
                {
                    // It will raise an exception if the old address book is incorrect
                    await ImportAddressBookCore(null);
                }
                else
                {
                    // Metadata is read again only when migration returned a book; otherwise
                    // `metaData` stays null and the empty-book branch below runs.
                    var migratedAddressBook = await _addressBookManager.MigrateAddressBook();

                    if (migratedAddressBook != null)
                    {
                        metaData = await _addressBookManager.GetAddressBookMetaData();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied while reading or migrating means the book is protected: the main
                // window is brought forward and the password prompt opens.
                _messagePublisher.Publish(new RequestShowMainWindowMessage());
                AskForAddressBookPassword();
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Fetches the VPN service status before any automatic connection is attempted below.
        await _connection.GetVpnServiceStatus();

        if (metaData != null)
        {
            // An encrypted book with an auto-mount entry can't connect until unlocked, so the
            // window is brought forward and the method returns; `ExecuteGetAddressBook` starts the
            // auto-connect once the password is entered.
            if (metaData.ContainsAutoMountEntry && metaData.IsEncrypted)
            {
                    _messagePublisher.Publish(new RequestShowMainWindowMessage());
                    AskForAddressBookPassword();
                    return;
                }

            if (metaData.IsEncrypted)
            {
                AskForAddressBookPassword();
            }
            else
            {
                // Unencrypted book: show the view, load the entries without a password, then try
                // the auto-mount entry.
                _viewService.SetCurrentContent(this);
                await FetchAddressBook();
                IsEncryptionActivated = false;
                ConnectToAutoMountEntry();
            }
        }
        else
        {
            // No book at all: the view opens empty and unprotected.
            IsEncryptionActivated = false;
            _viewService.SetCurrentContent(this);
        }
    }

    public async Task FetchAddressBook()
    {
        try
        {
            // A wrong or missing password surfaces as `UnauthorizedAccessException` and falls back
            // to the password prompt.
            var cookiesByEntryId = await _addressBookManager.InitializeAsync(AddressBookPassword);

            MonitorCookies(cookiesByEntryId);
        }
        catch (UnauthorizedAccessException)
        {
            AskForAddressBookPassword();
        }
    }

    /// <summary>
    /// Registers each stored session cookie with `CookieManager`. When a cookie changes, the
    /// callback raises `PropertyChanged` on the manager from the UI thread, which reaches
    /// `AddressBookOnPropertyChangedAsync` and refreshes the cards.
    /// </summary>
    private void MonitorCookies(IReadOnlyDictionary<int, SafeSessionCookie>? cookiesByEntryId)
    {
        if (cookiesByEntryId == null)
        {
            return;
        }

        foreach (var cookie in cookiesByEntryId)
        {
            _cookieManager.MonitorSessionCookie(cookie.Key, cookie.Value, () =>
            {
                Dispatcher.UIThread.InvokeAsync(() => _addressBookManager.RaisePropertyChanged(nameof(MonitorCookies)));
            });
        }
    }

    private void AskForAddressBookPassword()
    {
        // The view is shown before the modal, so the prompt appears over this screen; the password
        // typed in goes to `ExecuteGetAddressBook`.
        _viewService.SetCurrentContent(this);
        IsEncryptionActivated = true;
        OpenAskPasswordModal();
    }

    private async Task<bool> EncryptAddressBook(string newPassword)
    {
        // Passes the new password along with the current one, which is null when the book is
        // unprotected; the result tells whether encryption succeeded.
        return await _addressBookManager.EncryptAddressBook(newPassword, AddressBookPassword);
    }

    private async Task FilterEntries()
    {
        try
        {
            // The raw list is synchronised first, so the filter always sees the manager's current
            // entries.
            DiffUpdateEntriesList();

            // An empty or null filter shows all entries. Otherwise the match is a case-insensitive
            // substring test on Name, so "vpn" matches "Office VPN". Favourites come first.
            var matching = string.IsNullOrEmpty(FilterText) ? _entriesRawList : _entriesRawList.Where(e => e.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase));
            // `OrderByDescending` on a bool puts `true` first and is stable, so favourites lead
            // and each group keeps the raw-list order.
            var filtered = new ObservableCollection<EntryCardViewmodel>(matching.OrderByDescending(e => e.IsFavorite));

            // Assigned on the UI thread because the view binds to this collection.
            await Dispatcher.UIThread.InvokeAsync(() => FilteredEntries = filtered);

            this.RaisePropertyChanged(nameof(EntriesCountText));
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, because callers such as the `FilterText` setter
            // and the `async void` handler can't observe them.
            _logger.Log(ELogSeverity.Fatal, e, "Error while filtering entries.");
        }
    }

    private void DiffUpdateEntriesList()
    {
        // Example: cards with ids {1,2,3} and manager ids {2,3,4} give removal of 1, in-place
        // updates of 2 and 3, and a new card for 4.
        _logger.LogDebugDump("Computing entries differential update", "Initial entries count", _entriesRawList.Count);

        // Unregister from connection state change to avoid concurrent list processing
        _connection.ConnectionStateChanged -= ConnectionStatusChanged;

        var currentIds = _addressBookManager.Entries.Select(m => m.Id).ToHashSet();
        var existingIds = _entriesRawList.Select(e => e.Id).ToHashSet();

        var toRemove = existingIds.Except(currentIds).ToList();
        var toAdd = currentIds.Except(existingIds).ToList();

        _logger.LogDebugDump("Removing entries", "Remove count", toRemove.Count, "Removed ids", string.Join(',', toRemove));

        foreach (var idToRemove in toRemove)
        {
            var entry = GetEntryByIdAndTraceIfNotFound(nameof (DiffUpdateEntriesList), idToRemove);

            if (entry != null)
            {
                // Removed cards are disposed before leaving the list.
                entry.Dispose();
                _entriesRawList.Remove(entry);
            }
        }

        foreach (var entryViewModel in _entriesRawList)
        {
            // After the removals every remaining card id should be in `currentIds`, which also
            // guarantees that the `First` call below finds a model.
            if (currentIds.Contains(entryViewModel.Id))
            {
                var modelEntry = _addressBookManager.Entries.First(e => e.Id == entryViewModel.Id);
                _logger.LogDebugDump("Updating entry", "Entry id", entryViewModel.Id);
                EntryViewModelHelper.UpdateEntryViewModelWithSourceModel(entryViewModel, modelEntry);
            }
            else
            {
                _logger.LogDump(ELogSeverity.Warn,
                    "Models referential does not contain entry view model id",
                    "Missing entry id", entryViewModel.Id);
            }
        }

        _logger.LogDebugDump("Adding entries", "Add count", toAdd.Count, "Added ids", string.Join(',', toAdd));

        // New cards are appended in the manager's entry order.
        foreach (var modelEntry in _addressBookManager.Entries.Where(e => toAdd.Contains(e.Id)))
        {
            _entriesRawList.Add(CreateEntryViewModelFromEntryModel(modelEntry));
        }

        // Because the handler is removed first, exactly one subscription remains however often
        // this method runs; on the first run the removal does nothing.
        _connection.ConnectionStateChanged += ConnectionStatusChanged;
    }

    private EntryCardViewmodel CreateEntryViewModelFromEntryModel(IAddressBookEntry modelEntry)
    {
        // Each card gets the connect, disconnect, edit, delete, details and de-authenticate
        // callbacks of this view model, plus the shared favourite command.
        var newVm = new EntryCardViewmodel(_translations, ExecuteEntryConnect,
            ExecuteEntryDisconnect, ExecuteOpenEditModal, ExecuteOpenDeleteModal, ExecuteOpenBrivavikDetails,
            ExecuteOpenDeAuthenticateModal, _updateFavoriteCommand);

        EntryViewModelHelper.UpdateEntryViewModelWithSourceModel(newVm, modelEntry);
        // Seeds the card from the current connection snapshot, so a card added while a connection
        // is open shows the right state at once.
        UpdateEntryState(newVm, _connection.CollectData());

        return newVm;
    }

    private void ConnectionStatusChanged(ConnectionData connectionData)
    {
        // Posted to the UI thread without awaiting, because the event may be raised off that
        // thread.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var item in _entriesRawList)
            {
                UpdateEntryState(item, connectionData);
            }
        });
    }

    /// <summary>
    /// Example: `Connected` for entry 5 gives card 5 `IsCurrentEntryConnected` true with the
    /// `Disconnect` label, while card 7 gets false with its label unchanged; both get
    /// `IsAnyEntryConnected` true.
    /// </summary>
    private void UpdateEntryState(EntryCardViewmodel item, ConnectionData connectionData)
    {
        switch (connectionData.Status)
        {
            case ConnectionStatus.Disconnecting:

                // While disconnecting, only the affected card's label changes, every card loses
                // its current flag, and all still report a connection in progress.
                if (connectionData.EntryId == item.Id)
                {
                    item.ActionLabel = _translations.Disconnecting;
                }

                item.IsCurrentEntryConnected = false;
                item.IsAnyEntryConnected = true;
                break;

            case ConnectionStatus.Connected:

                if (connectionData.EntryId == item.Id)
                {
                    item.IsCurrentEntryConnected = true;
                    item.ActionLabel = _translations.Disconnect;
                }
                else
                {
                    item.IsCurrentEntryConnected = false;
                }

                item.IsAnyEntryConnected = true;
                break;

            default:

                // Any other status resets every card to the idle `Connect` state.
                item.IsCurrentEntryConnected = item.IsAnyEntryConnected = false;
                item.ActionLabel = _translations.Connect;
                break;
        }
    }

    private async Task ConnectToAutoMountEntry()
    {
        var connectionData = _connection.CollectData();

        // An existing connection is never replaced by the auto-mount entry.
        if (!connectionData.IsDisconnected)
        {
            return;
        }

        var autoMountEntry = _addressBookManager.GetAutoMountEntry();

        if (autoMountEntry != null)
        {
            var viewModelEntry = GetEntryByIdAndTraceIfNotFound(nameof (ConnectToAutoMountEntry), autoMountEntry.Id);

            if (viewModelEntry != null)
            {
                // Goes through the same path as a manual click, so `SelectedEntry` is set to the
                // auto-mount card.
                await ExecuteEntryConnect(viewModelEntry);
            }
        }
    }

    private async Task ConnectToPendingEntry()
    {
        if (!_pendingEntryId.HasValue)
        {
            return;
        }

        // The id is checked against the manager's entries, then against the local cards; a missing
        // entry skips the connect.
        var autoMountEntry = _addressBookManager.Entries.FirstOrDefault(e => e.Id == _pendingEntryId);

        if (autoMountEntry != null)
        {
            var viewModelEntry = GetEntryByIdAndTraceIfNotFound(nameof (ConnectToPendingEntry), autoMountEntry.Id);

            if (viewModelEntry != null)
            {
                await ExecuteEntryConnect(viewModelEntry);
            }
        }

        // Cleared after each attempt, found or not, so a pending id triggers at most one
        // connection.
        _pendingEntryId = null;
    }

    private void AskAddressBookPasswordForConnection(int id)
    {
        _viewService.SetCurrentContent(this);
        // Remembered until the password is accepted, when `ExecuteGetAddressBook` calls
        // `ConnectToPendingEntry`.
        _pendingEntryId = id;
        IsEncryptionActivated = true;
        OpenAskPasswordModal();
    }

    private void OpenAskPasswordModal()
    {
        // The modal calls `ExecuteGetAddressBook` with the typed password; its cancel button runs
        // `ExecuteCancelAskPassword`.
        _popupManager.Show(new AskPasswordModalViewModel(_translations, _cancelAskPasswordCommand, ExecuteGetAddressBook));
    }

    private Task EntryConnectFromModalFormCallback(ConnectionFormDataBag formData)
    {
        var cnInfo = formData.ConnectionData;

        // Only Brivavik, BrivavikSso and OpenVpn are covered. Any other connection type makes the switch
        // expression throw.
        ArgumentNullException.ThrowIfNull(cnInfo.EntryId, "cnInfo.EntryId");
        ArgumentException.ThrowIfNullOrEmpty(cnInfo.Name, "cnInfo.Name");

        // The branch follows `_connection.Type`, not a type on the form data. The Brivavik and
        // OpenVpn branches take address, login and password from the form, using empty strings for
        // a missing address or login. The SSO branch uses the stored address, port and login.
        return _connection.Type switch
        {
            ConnectionType.Brivavik => _connection.BrivavikEntryConnect(new BrivavikEntryConnectionParams
            {
                Name = cnInfo.Name,
                EntryId = cnInfo.EntryId.Value,
                Port = cnInfo.Port,
                CertHash = cnInfo.CertHash,
                AddressBookPassword = AddressBookPassword,
                Address = formData.FormAddress ?? string.Empty,
                User = formData.FormLogin ?? string.Empty,
                Password = formData.FormPassword,
                IsOtpEnabled = formData.FormOtpChecked,
                Otp = formData.FormOtpPassword
            }),

            ConnectionType.BrivavikSso => _connection.CheckSessionRequestAndConnectBrivavikSso(cnInfo.Address, cnInfo.Port,
                cnInfo.Login, cnInfo.EntryId!.Value, cnInfo.CertHash, AddressBookPassword),

            ConnectionType.OpenVpn => _connection.OpenVpnEntryConnect(new BrivavikOpenVPNEntryConnectionParams()
            {
                Name = cnInfo.Name,
                EntryId = cnInfo.EntryId!.Value,
                AddressBookPassword = AddressBookPassword,
                Address = formData.FormAddress ?? string.Empty,
                User = formData.FormLogin ?? string.Empty,
                Password = formData.FormPassword,
                IsOtpEnabled = formData.FormOtpChecked,
                Otp = formData.FormOtpPassword
            })
        };
    }

    /// <summary>
    /// Tells of a failed import or export; the one button closes the modal.
    /// </summary>
    private void OpenErrorModal(string message)
    {
        _popupManager.Show(new AlertModalViewModel(message, _translations.Close, null, _cancelModalCommand, null));
    }

    private void OpenDeleteEntryAlertModal()
    {
        // Confirming runs `_deleteEntryCommand` on `SelectedEntry`; cancelling only closes the
        // alert.
        _popupManager.Show(new AlertModalViewModel(_translations.DeleteAccessConfirmation, _translations.DeleteAccess,
            _translations.Cancel, _deleteEntryCommand, _cancelModalCommand));
    }

    private void OpenDeAuthenticateModal()
    {
        // Confirming runs `_deAuthenticateCommand` on `SelectedEntry`; cancelling only closes the
        // alert.
        _popupManager.Show(new AlertModalViewModel(_translations.DeAuthenticateAccessConfirmation,
            _translations.DeAuthenticateAccess, _translations.Cancel, _deAuthenticateCommand, _cancelModalCommand));
    }

    private void ExecuteOpenCreateEntryModal()
    {
        // A null entry puts the editor in create mode; the current password is passed so the new
        // entry is saved to the book under it.
        _popupManager.Show(new CreateEntryEditorViewModel(null, AddressBookPassword, _addressBookManager,
            _filePickerProvider, _translations, _popupManager).OpenCreate());
    }

    private void ExecuteOpenBrivavikDetails(EntryCardViewmodel entry)
    {
        SelectedEntry = entry;

        // Opens the detail view for the chosen card in view mode.
        _popupManager.Show(new ViewBrivavikEntryEditorViewModel(SelectedEntry, null, _addressBookManager,
            _filePickerProvider, _translations, _popupManager).OpenView());
    }

    private void ExecuteOpenProtectModal()
    {
        // Both encryption flags start from the current state, and the three password fields start
        // blank.
        _popupManager.Show(new ProtectAccessModalViewModel(_translations, AddressBookPassword,
            ExecuteEncryptAddressBook, _closeProtectAccessModalCommand)
        {
            IsAddressBookEncrypted = IsEncryptionActivated,
            IsEncryptionActivated = IsEncryptionActivated,
            OldPassword = string.Empty,
            NewPassword = string.Empty,
            NewPasswordConfirmation = string.Empty,
        }.EvaluateInitialState());
    }

    private async Task ExecuteDeAuthenticate()
    {
        // Removes only the stored session cookie of the selected entry; the entry itself stays in
        // the book.
        await _addressBookManager.DeleteSessionCookie(SelectedEntry.Id);
        _popupManager.Remove();
    }

    private async Task ExecuteDeleteEntry()
    {
        // Deletes the selected entry under the current password, then closes the confirmation
        // alert.
        await _addressBookManager.DeleteEntry(SelectedEntry.Id, AddressBookPassword);
        _popupManager.Remove();
    }

    private void ExecuteOpenDeAuthenticateModal(EntryCardViewmodel entry)
    {
        SelectedEntry = entry;
        OpenDeAuthenticateModal();
    }

    private Task ExecuteUpdateEntryFavorite(EntryCardViewmodel entry)
    {
        // The card is flipped before it is converted to a model, so the saved model carries the
        // new flag; the favourite ordering changes on the next refilter.
        entry.IsFavorite = !entry.IsFavorite;
        return _addressBookManager.UpdateEntry(EntryViewModelHelper.ToEntryModel(entry)!, AddressBookPassword!);
    }

    private void ExecuteOpenDeleteModal(EntryCardViewmodel entry)
    {
        SelectedEntry = entry;
        OpenDeleteEntryAlertModal();
    }

    /// <summary>
    /// NEVER USE any UpdateXXX methods with model local instances -> corrupt AddressBook due to Metedata new EditedOn timestamp
    /// </summary>
    private void ExecuteOpenEditModal(EntryCardViewmodel entry)
    {
        SelectedEntry = entry;
        // The editor type follows the card's `IsBrivavikConnection` flag; both receive the current
        // password so updates are written to the book.
        EntryEditorModalViewModel editorVm = entry.IsBrivavikConnection ? new UpdateBrivavikEntryEditorViewModel(SelectedEntry, AddressBookPassword, _addressBookManager, _filePickerProvider, _translations, _popupManager)
                                               : new UpdateOpenVpnEntryEditorViewModel(SelectedEntry, AddressBookPassword, _addressBookManager, _filePickerProvider, _translations, _popupManager);

        _popupManager.Show(editorVm.OpenUpdate());
    }

    private async Task ExecuteGetAddressBook(string inputPassword)
    {
        try
        {
            // The book is opened before the password is stored, so a wrong password throws back to
            // the modal and leaves `AddressBookPassword` unchanged.
            var cookiesByEntryId = await _addressBookManager.InitializeAsync(inputPassword);

            MonitorCookies(cookiesByEntryId);
            _popupManager.Remove();
            AddressBookPassword = inputPassword;
            // Both connection attempts are started without awaiting; the pending one connects only
            // when an id was set by `AskAddressBookPasswordForConnection`.
            ConnectToAutoMountEntry();
            ConnectToPendingEntry();
        }
        catch (Exception)
        {
            throw;
        }
    }

    private Task ExecuteEntryDisconnect()
    {
        _logger.LogDebugDump("Disconnect button clicked");
        return _connection.Disconnect();
    }

    private async Task ExecuteEntryConnect(EntryCardViewmodel entryVm)
    {
        // Selected first, so a certificate accepted during this connection is saved to this entry.
        SelectedEntry = entryVm;
        await _connection.AddressBookEntryConnect(EntryViewModelHelper.ToEntryModel(entryVm)!, AddressBookPassword!);
    }

    /// <summary>
    /// Local to prevent problems with view model disposal
    /// </summary>
    public Task ConnectByEntryId(int entryId)
    {
        // A missing id is logged by the lookup and yields a completed task, so callers never see
        // an exception for an unknown entry.
        var entry = GetEntryByIdAndTraceIfNotFound(nameof (ConnectByEntryId), entryId);

        if (entry == null)
        {
            return Task.CompletedTask;
        }

        return ExecuteEntryConnect(entry);
    }

    private async Task ExecuteEncryptAddressBook(string newPassword)
    {
        // The held password is replaced only when the manager reports success; otherwise the
        // previous one is kept.
        if (await EncryptAddressBook(newPassword))
        {
            AddressBookPassword = newPassword;
        }

        _popupManager.Remove();
        // Example: a successful change to an empty password makes this false, and the setter then
        // resets `AddressBookPassword` to null.
        IsEncryptionActivated = !string.IsNullOrEmpty(AddressBookPassword);
    }

    private void ExecuteCancelModal() => _popupManager.Remove();

    private async Task ExecuteAbortConnection()
    {
        await _connection.Abort();
    }

    private async Task ExecuteValidateCertificate(string? acceptedCertHash)
    {
        // The hash is set on the card, which is then converted to a model and saved with the
        // current password.
        SelectedEntry.CertHash = acceptedCertHash;

        try
        {
            await _addressBookManager.UpdateEntry(EntryViewModelHelper.ToEntryModel(SelectedEntry)!, AddressBookPassword);
        }
        catch (Exception e)
        {
            // Save failures are logged and not rethrown, so the connection modal doesn't receive
            // the exception.
            _logger.Log(ELogSeverity.Fatal, e, "Error while updating entry certificate");
        }
    }

    private async Task ExecuteImportAddressBook()
    {
        // The picker needs the main window's `TopLevel`; without a desktop lifetime or main window
        // nothing happens.
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

        if (topLevel == null)
        {
            return;
        }

        // A stream left from an earlier import or export is closed before a new file is picked.
        if (_importExportFile != null)
        {
            await _importExportFile.DisposeAsync();
            _importExportFile = null;
        }

        var storageProvider = topLevel.StorageProvider;

        var options = new FilePickerOpenOptions()
        {
            Title = _translations.SelectAddressBook,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(_translations.AddressBook)
                {
                    Patterns = ["*.book"]
                }
            ]
        };

        var addressBookFileResult = await storageProvider.OpenFilePickerAsync(options);

        if (addressBookFileResult.Count > 0)
        {
            try
            {
                // The first attempt passes no password; an encrypted file leads
                // `ImportAddressBookCore` to ask for one and call itself again.
                _importExportFile = await addressBookFileResult[0].OpenReadAsync();
                await ImportAddressBookCore(null);
            }
            catch (UnauthorizedAccessException)
            {
                // Covers a file that the picker returned but that can't be opened for reading.
                OpenErrorModal(_translations.ImportFailedAccessDenied);
            }
        }
    }

    private async Task ImportAddressBookCore(string? password)
    {
        try
        {
            if (_importExportFile == null)
            {
                return;
            }

            JsonAddressBook? addressBook = null;
            // Each attempt, a retry with a password included, releases the stream when it ends,
            // unless it asks for the password again.
            _keepImportFile = false;

            try
            {
                addressBook = await _addressBookManager.ImportAddressBook(_importExportFile, password);
            }
            catch (UnauthorizedAccessException)
            {
                // Keeps the stream open, so the retry with a password can read the same file.
                _keepImportFile = true;
                throw;
            }
            catch (InvalidAddressBookException ex)
            {
                // A structurally invalid book shows the details of the problem, while other
                // failures below show the generic import error.
                OpenErrorModal(ComputeInvalidAddressBookExceptionMessage(ex));
                _logger.Log(ELogSeverity.Fatal, ex, "Invalid address book cannot be imported.");
                return;
            }
            catch (Exception ex)
            {
                OpenErrorModal(_translations.ImportFailed);
                _logger.Log(ELogSeverity.Fatal, ex, "Unexpected error when importing address book.");
                return;
            }

            if (addressBook == null)
            {
                // A null result counts as a failed import; the error modal is skipped for the
                // automatic import of the deprecated file.
                _logger.Log(ELogSeverity.Info, "Address book import failed, the file may be outdated.");

                if (!_silentFailImport)
                {
                    OpenErrorModal(_translations.ImportFailed);
                }
                else
                {
                    _silentFailImport = false;
                }

                return;
            }

            // A book with zero entries is rejected and not loaded.
            if (addressBook.Entries.Count() <= 0)
            {
                OpenErrorModal(_translations.EmptyAddressBook);
                return;
            }

            // The service keeps an imported book under the password it was read with, so that
            // password opens it when the manager re-initialises and loads the new entries.
            AddressBookPassword = password;
            // Example: an import with no password leaves `AddressBookPassword` null and encryption
            // off.
            IsEncryptionActivated = password != null;
            // Reloads the manager under the import password, so the imported entries and their
            // session cookies replace the shown list.
            var cookiesByEntryId = await _addressBookManager.InitializeAsync(AddressBookPassword);

            MonitorCookies(cookiesByEntryId);
            _keepImportFile = false;
            _popupManager.Remove();
        }
        catch (UnauthorizedAccessException)
        {
            // The password modal calls this method again with the typed password, reusing the open
            // stream.
            _popupManager.Show(new AskPasswordForImportExportModalViewModel(_translations, ImportAddressBookCore)
            {
                IsImport = true
            });
        }
        finally
        {
            // The stream is kept only while a password retry is pending; otherwise it is disposed
            // and the silent-fail flag is reset.
            if (!_keepImportFile)
            {
                _importExportFile?.Dispose();
                _importExportFile = null;
                _silentFailImport = false;
            }
        }
    }

    private async Task ExecuteExportAddressBook()
    {
        // Same main-window lookup as import; without it the export does nothing.
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

        if (topLevel == null)
        {
            return;
        }

        if (_importExportFile != null)
        {
            await _importExportFile.DisposeAsync();
            _importExportFile = null;
        }

        var storageProvider = topLevel.StorageProvider;

        var options = new FilePickerSaveOptions
        {
            Title = _translations.SaveAddressBook,
            DefaultExtension = "book",
            SuggestedFileName = "AddressBook",
            FileTypeChoices =
            [
                new FilePickerFileType(_translations.AddressBook)
                {
                    Patterns = ["*.book"]
                }
            ]
        };

        var addressBookFile = await storageProvider.SaveFilePickerAsync(options);

        if (addressBookFile != null)
        {
            try
            {
                // The target file is opened before the password is asked, and
                // `ExportAddressBookCore` writes to this stream once a password is entered.
                _importExportFile = await addressBookFile.OpenWriteAsync();
                _popupManager.Show(new AskPasswordForImportExportModalViewModel(_translations, ExportAddressBookCore)
                {
                    IsImport = false
                });
            }
            catch (UnauthorizedAccessException)
            {
                OpenErrorModal(_translations.ExportFailedAccessDenied);
            }
        }
    }

    private async Task ExportAddressBookCore(string? password)
    {
        if (_importExportFile == null)
        {
            return;
        }

        try
        {
            // The first password protects the exported file; the second is the current book
            // password, needed to read the book.
            if (await _addressBookManager.ExportAddressBook(password, AddressBookPassword, _importExportFile))
            {
                // The modal closes only on success; a false result or an exception is logged and
                // the modal stays open.
                _popupManager.Remove();
            }
            else
            {
                _logger.Log(ELogSeverity.Fatal, "Address book export failed.");
            }
        }
        catch (UnauthorizedAccessException unauthorizedAccessException)
        {
            _logger.Log(ELogSeverity.Fatal, unauthorizedAccessException, "Address book export failed: unauthorized access to file.");
        }
        catch (Exception exception)
        {
            _logger.Log(ELogSeverity.Fatal, exception, "Address book export failed.");
        }
    }

    private string ComputeInvalidAddressBookExceptionMessage(InvalidAddressBookException exception)
    {
        // Example: `InvalidEntries` ["A","B"] appends a new line with the invalid-entries text
        // formatted with "A, B".
        var errorDetails = _translations.ImportFailed;

        if (exception.InvalidEntries.Length > 0)
        {
            errorDetails += Environment.NewLine + string.Format(_translations.AddressBook_ImportFailed_InvalidEntries, string.Join(", ", exception.InvalidEntries));
        }

        if (exception.DuplicateNames.Length > 0)
        {
            errorDetails += Environment.NewLine + string.Format(_translations.AddressBook_ImportFailed_DuplicateNames, string.Join(", ", exception.DuplicateNames));
        }

        // Auto-mount names are reported only when more than one entry is marked.
        if (exception.AutomountEntries.Length > 1)
        {
            errorDetails += Environment.NewLine + string.Format(_translations.AddressBook_ImportFailed_MutlipleAutomountEntries, string.Join(", ", exception.AutomountEntries));
        }

        return errorDetails;
    }

    /// <summary>
    /// Local to prevent clash with disposed view element issue
    /// </summary>
    private EntryCardViewmodel? GetEntryByIdAndTraceIfNotFound(string context, int entryId)
    {
        // A linear search over the local cards that returns the first card with the id; null is
        // logged with the caller's name, and each caller skips its action on null.
        var entry = _entriesRawList.FirstOrDefault(e => e.Id == entryId);

        if (entry == null)
        {
            _logger.LogDump(ELogSeverity.Fatal,
                "Entry not found in local list",
                "Entry id", entryId,
                "Context", context);
        }

        return entry;
    }
}
