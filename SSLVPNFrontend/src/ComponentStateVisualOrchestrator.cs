/*
 * Turns state changes from the VPN service handler, the connection model, the address book and the
 * view service into visible effects. These are tray icon and menu refreshes, error view updates,
 * module state messages for the shell, and switches of the module's displayed content. Initialize
 * must run before any of this, because it stores the ModuleBridge and attaches the four event
 * handlers, and every handler fetches the bridge through EnforceInit. Tray work is queued to the
 * Avalonia UI thread without awaiting, so state messages may be published before the tray changes
 * are applied. Disposal detaches the same four handlers.
 */
using Avalonia.Threading;
using ModuleApi;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using Serilog;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedTools;
using SharedUi;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNFrontend.ViewModels;
using System;
using System.ComponentModel;

namespace SSLVPNFrontend;

internal class ComponentStateVisualOrchestrator : DisposableBase
{
    private readonly VpnServiceStateHandler _vpnStateHandler;
    private readonly Models.AddressBookManager _addressBookManager;
    private readonly Models.Connection _connectionSrv;
    private readonly ViewService _viewService;
    private readonly SslVpnErrorViewModel _sslVpnErrorViewModel;
    private readonly TrayIconService _trayIconService;
    private readonly SslVpnFlyoutViewModel _sslVpnFlyoutViewModel;
    private readonly IMessagePublisher _publisher;
    private readonly ILog _logger;
    /// <summary>
    /// Null until Initialize; holds the module key, the tray root menu and the delegate that swaps
    /// the module's content.
    /// </summary>
    private ModuleBridge? _moduleBridge;

    public ComponentStateVisualOrchestrator(VpnServiceStateHandler vpnServiceStateHandler,
        Models.AddressBookManager addressBookManager,
        Models.Connection connectionSrv,
        ViewService viewService,
        SslVpnErrorViewModel sslVpnErrorViewModel,
        TrayIconService trayIconService,
        SslVpnFlyoutViewModel sslVpnFlyoutViewModel,
        IMessagePublisher messagePublisher,
        INamedLoggerProvider loggerProvider)
    {
        _vpnStateHandler = vpnServiceStateHandler;
        _addressBookManager = addressBookManager;
        _connectionSrv = connectionSrv;
        _viewService = viewService;
        _sslVpnErrorViewModel = sslVpnErrorViewModel;
        _trayIconService = trayIconService;
        _sslVpnFlyoutViewModel = sslVpnFlyoutViewModel;
        _publisher = messagePublisher;
        _logger = loggerProvider.GetLogger("ComponentStateVisualOrchestrator");
    }

    internal void Initialize(ModuleBridge moduleBridge)
    {
        _logger.LogDebugDump("Initializing component state orchestrator", "Module", moduleBridge.ModuleKey);
        // The bridge is stored before the handlers are attached, so no handler can find it null.
        _moduleBridge = moduleBridge;
        _vpnStateHandler.SslVpnServiceAvailableChanged += VpnStateHandlerServiceAvailableChanged;
        _connectionSrv.ConnectionStateChanged += ConnectionStateChanged;
        _addressBookManager.PropertyChanged += AddressBookPropertyChanged;
        _viewService.ContentChanged += SslVpnFrontendContentChanged;
    }

    private void VpnStateHandlerServiceAvailableChanged(bool isAvailable, Exception? exception)
    {
        // The menu is read here on the raising thread, and the error view model is told
        // synchronously; the tray refresh runs later on the UI thread.
        var menu = EnforceInit().RootMenuItem;
        _logger.LogDebugDump("Received a vpn service state change notification", "Is available", isAvailable);
        // update subcomponents
        _logger.LogDebugDump(" --> Notifying error view model");
        _sslVpnErrorViewModel.SslVpnServiceStateChanged(isAvailable, exception);

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            _logger.LogDebugDump(" --> Notifying system tray service");
            _trayIconService.UpdateSystemTray(menu, isAvailable);
        });

        // Availability alone picks Idle or Error here; the current connection status is not
        // considered.
        if (isAvailable)
        {
            _logger.LogDebugDump(" --> Service is up, notifying agent shell");
            NotifyState(EModuleState.Idle);
        }
        else
        {
            _logger.LogDebugDump(" --> Service is down, notifying agent shell");
            NotifyState(EModuleState.Error);
        }
    }

    private void AddressBookPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var menu = EnforceInit().RootMenuItem;
        // The service state is captured when the event fires, while the connection data for the
        // tray menu is collected only when the queued UI-thread action runs.
        var serviceState = _vpnStateHandler.IsServiceConnected;
        Dispatcher.UIThread.InvokeAsync(() => _trayIconService.UpdateTrayMenu(menu, serviceState, _connectionSrv.CollectData()));
    }

    private void ConnectionStateChanged(Models.ConnectionData connectionData)
    {
        var menu = EnforceInit().RootMenuItem;
        var serviceState = _vpnStateHandler.IsServiceConnected;
        Dispatcher.UIThread.InvokeAsync(() => _trayIconService.UpdateSystemTray(menu, serviceState));
        // Connecting or Disconnecting gives Processing, Connected gives UpAndRunning, and any
        // other status gives Idle.
        var state = connectionData.Status switch
        {
            Models.ConnectionStatus.Disconnecting or Models.ConnectionStatus.Connecting => EModuleState.Processing,
            Models.ConnectionStatus.Connected => EModuleState.UpAndRunning,
            _ => EModuleState.Idle,
        };
        NotifyState(state);
        // When the service is down, the mapped state is followed by a second Error message, so
        // subscribers receive, for example, UpAndRunning and then Error.
        if (_vpnStateHandler.IsServiceConnected is false)
        {
            NotifyState(EModuleState.Error);
        }
    }

    private ModuleBridge EnforceInit()
    {
        if (_moduleBridge == null)
        {
            throw new InvalidOperationException("ComponentStateVisualOrchestrator has not been initialized properly");
        }
        return _moduleBridge;
    }

    private void SslVpnFrontendContentChanged(ViewModelBase currentContent)
    {
        _logger.LogDebugDump("Received a module content change", "New content", currentContent.GetType().Name);
        var moduleBridge = EnforceInit();
        // The handler replaces the module's displayed view model, the flyout gets the new panel's
        // type name, and then the shell is told that this module key changed content.
        moduleBridge.SetModuleContentHandler(currentContent);
        _sslVpnFlyoutViewModel.CurrentPanelName = currentContent.GetType().Name;
        _publisher.Publish(new ModuleContentChangedMessage
        {
            ModuleKey = moduleBridge.ModuleKey,
        });
    }

    protected override void DisposeManagedResources()
    {
        _logger.LogDebugDump("Disposing component state orchestrator");
        // Detaches exactly the handlers attached in Initialize; the stored bridge stays set.
        _connectionSrv.ConnectionStateChanged -= ConnectionStateChanged;
        _addressBookManager.PropertyChanged -= AddressBookPropertyChanged;
        _vpnStateHandler.SslVpnServiceAvailableChanged -= VpnStateHandlerServiceAvailableChanged;
        _viewService.ContentChanged -= SslVpnFrontendContentChanged;
    }

    private void NotifyState(EModuleState state)
    {
        // Uses the literal key ssl-vpn, the same value SslVpnFrontend.ModuleKey returns, rather
        // than the bridge's key used for content messages.
        _publisher.Publish(new ModuleStateMessage
        {
            ModuleKey = "ssl-vpn",
            ModuleState = state
        });
    }
}
