/*
 * Backs the VPN flyout: a connect toggle whose text, flags and command follow the connection
 * state, a picker of address book entries grouped under a last-connection header and a favorites
 * header, and buttons that switch the shared content area to other screens. Connection state
 * changes, address book changes and changes to SelectedEntry arrive as events and rewrite
 * ToggleViewData, Entries or DisplayedConnection. Navigation, connect and disconnect do nothing
 * unless VpnServiceStateHandler reports the service as connected, and each navigation publishes
 * HideCurrentFlyoutMessage after switching content.
 */
using Avalonia.Threading;
using DynamicData;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using ReactiveUI;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedUi;
using SharedUi.Utils;
using SharedUi.Utils.Controls;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;

#pragma warning disable CS4014

namespace SSLVPNFrontend.ViewModels;

public class SslVpnFlyoutViewModel : ViewModelBase
{
    private readonly ViewService _viewService;
    private readonly AddressBookManager _addressBookManager;
    private readonly ITranslations _translations;
    private readonly IMessagePublisher _messagePublisher;
    private Connection _connection;
    private readonly IShortcutConnectCommandProvider _commandProvider;
    private readonly IAddressBookFetcher _addressBookFetcher;
    private readonly ILog _logger;
    /// <summary>
    /// Starts with two header rows, last connection at index 0 and favorites at index 1; entries
    /// are inserted around them, and the rebuild removes only non-header rows.
    /// </summary>
    private readonly ObservableCollection<EntryMetadataItemViewModel> _entries;

    public ObservableCollection<EntryMetadataItemViewModel> Entries => _entries;

    /// <summary>
    /// The content switches before the address book is fetched, and the flyout stays open until the
    /// fetch completes; an exception from the fetch skips the hide.
    /// </summary>
    private async Task ExecuteNavigateToAccessManagement()
    {
        if (!VpnServiceStateHandler.IsServiceConnected)
        {
            return;
        }

        _viewService.SetCurrentContent<SslVpnAccessManagementViewModel>();

        await _addressBookFetcher.FetchAddressBook();

        _messagePublisher.Publish(new HideCurrentFlyoutMessage());
    }

    private void ExecuteNavigateToParameters()
    {
        if (!VpnServiceStateHandler.IsServiceConnected)
        {
            return;
        }

        _viewService.SetCurrentContent<SslVpnParametersViewModel>();
        _messagePublisher.Publish(new HideCurrentFlyoutMessage());
    }
    
    public ConnectionToggleViewData ToggleViewData
    {
        get => _toggleViewData;
        set => this.RaiseAndSetIfChanged(ref _toggleViewData, value);
    }
    private ConnectionToggleViewData _toggleViewData = new ConnectionToggleViewData();

    private string _displayedConnection;
    public string DisplayedConnection
    {
        get => _displayedConnection;
        set => this.RaiseAndSetIfChanged(ref _displayedConnection, value);
    }

    private EntryMetadataItemViewModel _selectedEntry;
    public EntryMetadataItemViewModel SelectedEntry
    {
        get => _selectedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedEntry, value);
    }

    public Connection Connection
    {
        get => _connection;
        set => this.RaiseAndSetIfChanged(ref _connection, value);
    }

    private string _currentPanelName;

    public string CurrentPanelName
    {
        get => _currentPanelName;
        set => this.RaiseAndSetIfChanged(ref _currentPanelName, value);
    }
    
    /// <summary>
    /// Built with ReactiveCommand.Create, so the command's output is the running Task and the
    /// command does not wait for it to finish; AbortCommand works the same way.
    /// </summary>
    public ReactiveCommand<Unit, Task> NavigateToAccessManagement { get; }
    public ReactiveCommand<Unit, Unit> NavigateToParameters { get; }
    public ReactiveCommand<Unit, Unit> NavigateToLog { get; }
    public ReactiveCommand<Unit, Unit> NavigateToManualMode { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }
    public ReactiveCommand<Unit, Unit> ConnectCommand { get; }
    public ReactiveCommand<Unit, Task> AbortCommand { get; }
    public VpnServiceStateHandler VpnServiceStateHandler { get; }

    public SslVpnFlyoutViewModel(Connection connection, VpnServiceStateHandler vpnServiceStateHandler, IShortcutConnectCommandProvider commandProvider, IAddressBookFetcher addressBookFetcher, ViewService viewService, INamedLoggerProvider loggerProvider, AddressBookManager addressBookManager, ITranslations translations, IMessagePublisher messagePublisher)
    {
        _addressBookManager = addressBookManager;
        _translations = translations;
        _connection = connection;
        _viewService = viewService;
        _messagePublisher = messagePublisher;
        VpnServiceStateHandler = vpnServiceStateHandler;
        _commandProvider = commandProvider;
        _addressBookFetcher = addressBookFetcher;
        _logger = loggerProvider.GetLogger(nameof(SslVpnFlyoutViewModel));
        _entries = new ObservableCollection<EntryMetadataItemViewModel>
        {
            new EntryMetadataItemViewModel { Id = -1, IsLastConnection = false, Name = _translations.LastConnection, IsHeader = true},
            new EntryMetadataItemViewModel { Id = -1, IsLastConnection = false, Name = _translations.Favorites, IsHeader = true}
        };
        _connection.ConnectionStateChanged += ConnectionPropertyChanged;
        _addressBookManager.PropertyChanged += OnAddressBookManagerOnPropertyChanged;
        DisconnectCommand = ReactiveCommand.CreateFromTask(ExecuteDisconnect);
        ConnectCommand = ReactiveCommand.CreateFromTask(ExecuteConnect);
        AbortCommand = ReactiveCommand.Create(ExecuteAbort);
        NavigateToLog = ReactiveCommand.Create(ExecuteNavigateToLog);
        NavigateToManualMode = ReactiveCommand.Create(ExecuteNavigateToManualMode);
        NavigateToAccessManagement = ReactiveCommand.Create(ExecuteNavigateToAccessManagement);
        NavigateToParameters = ReactiveCommand.Create(ExecuteNavigateToParameters);
        // Runs after the commands exist because the toggle is handed ConnectCommand, AbortCommand
        // or DisconnectCommand, which would still be null earlier.
        UpdateToggleViewData(_connection.CollectData());
        PropertyChanged += SslVpnFlyoutViewModelPropertyChanged;
    }

    /// <summary>
    /// Picking an entry changes the displayed name only while not connected, so a live connection
    /// keeps showing the name of the server in use.
    /// </summary>
    private void SslVpnFlyoutViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SelectedEntry))
        {
            return;
        }

        ConnectionData data = Connection.CollectData();
        if (!data.IsConnected)
        {
            DisplayedConnection = SelectedEntry?.Name;
        }
    }

    private void ConnectionPropertyChanged(ConnectionData connectionData)
    {
        UpdateToggleViewData(connectionData);
        UpdateDisplayedConnection(connectionData);
    }

    /// <summary>
    /// Rebuilds the list on any property change of the manager: non-header rows are removed, then
    /// entries flagged as last connection go under the first header and the rest under the
    /// favorites header, each group keeping the metadata's order.
    /// </summary>
    private void OnAddressBookManagerOnPropertyChanged(object c, PropertyChangedEventArgs e)
    {
        AddressBookMetaData metaData = _addressBookManager.MetaData;
        // Without entries the current list is left as it is rather than emptied.
        if (metaData?.Entries is null)
        {
            return;
        }

        _entries.RemoveMany(_entries.Where(entry => !entry.IsHeader));
        int? id = SelectedEntry?.Id;

        IReadOnlyCollection<AddressBookEntryMetadata> list = metaData.Entries.ToList();
        List<EntryMetadataItemViewModel> lastConnectionEntries = new List<EntryMetadataItemViewModel >();
        List<EntryMetadataItemViewModel> otherEntries = new List<EntryMetadataItemViewModel>();

        foreach (AddressBookEntryMetadata entryMetadata in metaData.Entries)
        {
            EntryMetadataItemViewModel vm = new EntryMetadataItemViewModel
            {
                Id = entryMetadata.Id, IsLastConnection = entryMetadata.IsLastConnection, Name = entryMetadata.Name, IsHeader = false
            };
            if (entryMetadata.IsLastConnection)
            {
                lastConnectionEntries.Add(vm);
            }
            else
            {
                otherEntries.Add(vm);
            }
        }
        _entries.AddOrInsertRange(lastConnectionEntries, 1);
        // Example: two last-connection entries land at indices 1 and 2, pushing the favorites
        // header to index 3, so the other entries start at 2 + 2 = 4.
        _entries.AddOrInsertRange(otherEntries, lastConnectionEntries.Count + 2);

        // The first last-connection entry becomes the selection, which through
        // SslVpnFlyoutViewModelPropertyChanged may also update DisplayedConnection; with none,
        // SelectedEntry stays as it was.
        EntryMetadataItemViewModel item = lastConnectionEntries.FirstOrDefault();
        if (item is not null)
        {
            SelectedEntry = item;
        }
    }

    /// <summary>
    /// While disconnected the chosen entry's name is shown; in any other state the connection's
    /// name, falling back to its address.
    /// </summary>
    private void UpdateDisplayedConnection(ConnectionData connectionData)
    {
        if (connectionData.IsDisconnected)
        {
            DisplayedConnection = SelectedEntry?.Name;
        }
        else
        {
            DisplayedConnection = connectionData.Name ?? connectionData.Address;
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins; a state matching none leaves the toggle as
    /// it was. After a connect error the toggle is off with no command, as while disconnecting;
    /// connecting offers abort, and connected or waiting for a TOTP code offers disconnect.
    /// </summary>
    private void UpdateToggleViewData(ConnectionData connectionData)
    {
        if (connectionData.IsDisconnected || connectionData.IsErrorOnConnect)
        {
            UpdateToggleToOff(connectionData.IsDisconnected ? ConnectCommand : null);
        }
        else if (connectionData.IsConnecting)
        {
            UpdateToggleToWorkingUp(AbortCommand);
        }
        else if (connectionData.IsDisconnecting)
        {
            UpdateToggleToWorkingDown(null);
        }
        else if (connectionData.IsConnected || connectionData.IsTotpNeeded)
        {
            UpdateToggleToValidUp(DisconnectCommand, connectionData);
        }
    }

    /// <summary>
    /// Each UpdateToggleTo method edits the existing ToggleViewData object in place instead of
    /// assigning a new one, so the ToggleViewData setter and its change notification are not used.
    /// </summary>
    private void UpdateToggleToOff(ICommand toggleCommand)
    {
        ToggleViewData.ToggleText = _translations.NotConnected;
        ToggleViewData.IsUp = false;
        ToggleViewData.IsIdle = true;
        ToggleViewData.ToggleCommand = toggleCommand;
    }

    private void UpdateToggleToWorkingUp(ICommand toggleCommand)
    {
        ToggleViewData.ToggleText = _translations.Connecting;
        ToggleViewData.IsUp = true;
        ToggleViewData.IsWorking = true;
        ToggleViewData.ToggleCommand = toggleCommand;
    }

    private void UpdateToggleToWorkingDown(ICommand toggleCommand)
    {
        ToggleViewData.ToggleText = _translations.Disconnecting;
        ToggleViewData.IsUp = false;
        ToggleViewData.IsWorking = true;
        ToggleViewData.ToggleCommand = toggleCommand;
    }

    private void UpdateToggleToValidUp(ICommand toggleCommand, ConnectionData connectionData)
    {
        string addressInfo = connectionData.Name ?? connectionData.Address ?? string.Empty;
        // An addressInfo of 16 characters or more goes on its own line after the Connected text;
        // one of 15 or fewer follows it after a space.
        ToggleViewData.ToggleText = _translations.Connected + (addressInfo.Length > 15 ? "\n" : " ") + addressInfo;
        ToggleViewData.IsUp = true;
        ToggleViewData.IsValid = true; 
        ToggleViewData.ToggleCommand = toggleCommand;
    }

    /// <summary>
    /// Declared async void, so NavigateToLog completes at the first await while loading goes on;
    /// SetCurrentContent returns the view model it shows, and LoadLogs is called on that instance.
    /// </summary>
    private async void ExecuteNavigateToLog()
    {
        if (!VpnServiceStateHandler.IsServiceConnected)
        {
            return;
        }

        // Logs are loaded before the flyout is hidden, so the log screen opens filled. A failed
        // load is logged; the log screen stays, with what it already holds.
        try
        {
            await _viewService.SetCurrentContent<SslVpnLogViewModel>().LoadLogs();
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Failed to load the logs.");
        }
        _messagePublisher.Publish(new HideCurrentFlyoutMessage());
    }

    private void ExecuteNavigateToManualMode()
    {
        if (!VpnServiceStateHandler.IsServiceConnected)
        {
            return;
        }

        _viewService.SetCurrentContent<SslVpnManualModeViewModel>();
        _messagePublisher.Publish(new HideCurrentFlyoutMessage());
    }

    /// <summary>
    /// Connects by the selected entry's id; header rows carry id -1, so a selected header passes
    /// -1.
    /// </summary>
    private async Task ExecuteConnect()
    {
        if (!VpnServiceStateHandler.IsServiceConnected || SelectedEntry is null)
        {
            return;
        }

            await _commandProvider.ConnectByEntryId(SelectedEntry.Id);

    }

    private async Task ExecuteDisconnect()
    {
        if (!VpnServiceStateHandler.IsServiceConnected)
        {
            return;
        }

        _logger.LogDebugDump("Disconnect button clicked");
        await Connection.Disconnect();
    }

    /// <summary>
    /// Runs without the service-connected check used by the other commands, and resumes state
    /// polling only after the abort has completed.
    /// </summary>
    private async Task ExecuteAbort()
    {
        await Connection.Abort();
        await Connection.ResumeConnectionStatePollingAsync(true);
    }
}
