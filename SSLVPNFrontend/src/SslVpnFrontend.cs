/*
 * Implements the host's module contract for the SSL VPN feature. The constructor builds the
 * service container, sets the frontend log level to Information, and creates the tray menu. It
 * also shows the access management view and builds the flyout and icon controls. InitializeModule
 * wires the state orchestrator, waits for the VPN service, then initializes the view models in
 * order and starts the backend status handler. Unload disconnects and tears those parts down.
 * Custom URIs with host sslvpn are forwarded to the connection model.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ModuleApi;
using Serilog.Events;
using SharedLogging.Abstractions;
using SharedTools;
using SSLVPNFrontend.Utils;
using SSLVPNFrontend.Utils.Controls;
using SSLVPNFrontend.ViewModels;
using SSLVPNFrontend.Views;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNFrontend;

public sealed class SslVpnFrontend : IModuleApi
{
    private readonly VpnServiceStateHandler _vpnStateHandler;
    private readonly ComponentStateVisualOrchestrator _componentsStateVisualOrchestrator;
    private readonly ViewService _viewService;
    private readonly SslVpnFlyoutViewModel _flyoutViewModel;
    private readonly TrayIconService _systrayService;
    private readonly SslVpnLogViewModel _logViewModel;
    private readonly SslVpnManualModeViewModel _manualModeViewModel;
    private readonly CookieManager _cookieManager;
    private readonly ILog _logger;
    private readonly Models.Connection _connection;
    private readonly BackendStatusHandler _backendStatusHandler;
    private readonly SslVpnAccessManagementViewModel _accessManagementViewModel;
    private readonly SslVpnParametersViewModel _parametersViewModel;

    public string Name => "SSLVPN";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version.
    /// </summary>
    public string Version =>  Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

    public string ModuleKey => "ssl-vpn";

    public Control? Icon { get; set; }

    public object? ViewModel { get; private set; }

     public NativeMenuItem RootMenuItem { get; }

    public object MenuFlyoutContent { get; }

    public SslVpnFrontend(IModuleConstructorContext context)
    {
        var services = Bootstrapper.RegisterServices(context, System.Globalization.CultureInfo.CurrentUICulture);
        _logger = context.LoggerProvider.GetLogger(nameof(SslVpnFrontend));
        _viewService = services.GetRequiredService<ViewService>();
        _cookieManager = services.GetRequiredService<CookieManager>();
        _systrayService = services.GetRequiredService<TrayIconService>();
        _connection = services.GetRequiredService<Models.Connection>();
        var logConfiguration = services.GetRequiredService<LogConfigurationService>();
        logConfiguration.SetFrontendLogLevel(LogEventLevel.Information);

        RootMenuItem = _systrayService.InitializeTrayIcon(Name);

        _manualModeViewModel = services.GetRequiredService<SslVpnManualModeViewModel>();

        _accessManagementViewModel = services.GetRequiredService<SslVpnAccessManagementViewModel>();
        // The orchestrator is not subscribed yet, so this first content is copied into ViewModel
        // directly; later content changes reach ViewModel through the bridge callback set in
        // InitializeModule.
        _viewService.SetCurrentContent(_accessManagementViewModel);
        ViewModel = _viewService.GetCurrentContent();

        _parametersViewModel = services.GetRequiredService<SslVpnParametersViewModel>();
        _flyoutViewModel = services.GetRequiredService<SslVpnFlyoutViewModel>();

        MenuFlyoutContent = new SslVpnFlyoutView(_flyoutViewModel);

        Icon = new SslVpnModuleIcon(services.GetRequiredService<ModuleIconViewModel>());
        _vpnStateHandler = services.GetRequiredService<VpnServiceStateHandler>();
        _componentsStateVisualOrchestrator = services.GetRequiredService<ComponentStateVisualOrchestrator>();
        _logViewModel = services.GetRequiredService<SslVpnLogViewModel>();
        _backendStatusHandler = services.GetRequiredService<BackendStatusHandler>();

        this.MapPopupsAutomatically(context.PopupManager);
    }

    public async Task InitializeModule()
    {
        _logger.Info("Starting ssl vpn module initialization");
        try
        {
            // Must come first, because it attaches the event handlers, and its callback lets later
            // content changes replace ViewModel.
            _componentsStateVisualOrchestrator.Initialize(new ModuleBridge(ModuleKey, RootMenuItem, content => ViewModel = content));
            _logger.Info("Checking vpn service status...");
            // Polls the service status every 100 ms with no limit on attempts; the method does not
            // continue until the handler reports the service as connected.
            while (!_vpnStateHandler.IsServiceConnected)
            {
                await _connection.GetVpnServiceStatus();
                await Task.Delay(100);
            }
            _logger.Info("Vpn service is up and running. Initializing business components.");
            // Each step awaits the previous one; the access management step gets a token that
            // cancels after 10 seconds.
            await _manualModeViewModel.InitializeManualSessionCookie();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // needed for non-blocking loop
                await _accessManagementViewModel.Initialize(cts.Token);
            }
            await _parametersViewModel.InitAsync();
            await _logViewModel.Initialize();
            _backendStatusHandler.Start();
        }
        catch (Exception ex)
        {
            // Failures are logged and rethrown, so the host still sees that initialization failed.
            _logger.Error(ex, "Error while initializing ssl vpn frontend");
            throw;
        }
    }

    public async Task Unload()
    {
        // Disconnect is awaited before the orchestrator is disposed, so its handlers are still
        // attached while the connection closes.
        await _connection.Disconnect();
        _cookieManager.StopAllSessionCookiesMonitoring();
        _componentsStateVisualOrchestrator.Dispose();
        _backendStatusHandler.Dispose();
    }

    public Task<bool> HandleCustomUriInvocation(Uri customUri)
    {
        // The host is compared ignoring case, so sslvpn and SSLVPN both match; any other host
        // returns false without touching the connection.
        if (!customUri.Host.Equals("sslvpn", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        // The URI is passed along with the access management view model's current address book
        // password, and true is returned once the call has been made.
        _connection?.HandleCallback(customUri, _accessManagementViewModel.AddressBookPassword);
        return Task.FromResult(true);
    }
}
