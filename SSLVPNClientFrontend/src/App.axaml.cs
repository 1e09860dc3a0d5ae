/*
 * Sets up the desktop application at startup and routes later requests to its modules. When the
 * framework is ready, it first registers a fatal-exception handler, passes the current
 * synchronization context to the message publisher and registers the view locator. Under a classic
 * desktop lifetime it then initializes the state handler and tray, loads the modules from a fixed
 * key list, builds the main view from them and starts watching them. Events from the
 * single-instance handler reopen the main window or pass a URI to the loaded modules. An unhandled
 * exception is logged as fatal and then runs the app's exit path synchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNClientFrontend.Modules;
using ModuleApi.Messaging;
using SSLVPNClientFrontend.Services.AgentState;
using SSLVPNClientFrontend.Services.SingleInstance;
using SSLVPNClientFrontend.Services.SystemTray;
using SSLVPNClientFrontend.Services.ViewManagement;
using SSLVPNClientFrontend.Utils;
using Avalonia.Media;
using SharedFilesLocation;

namespace SSLVPNClientFrontend;

internal class App : Application
{
    private readonly SharedLogging.Abstractions.ILog _logger;
    private readonly IModulesLoader _modulesLoader;
    private readonly IModulesWatcher _moduleWatcher;
    private readonly ViewLocator _viewLocator;
    private readonly ISingleInstanceHandler _singleInstanceHandler;
    private readonly ISystemTrayService _systemTrayService;
    private readonly IMainViewService _mainViewService;
    private readonly IApplicationStateHandler _applicationStateHandler;
    private readonly IMessagePublisher _messagePublisher;

    /// <summary>
    /// The keys are passed to LoadModules in this order.
    /// </summary>
    private static readonly string[] _orderedModuleKeys = ["ssl-vpn"]; 

    public App(INamedLoggerProvider loggerProvider, IModulesLoader modulesLoader, IModulesWatcher moduleWatcher,
        ViewLocator viewLocator, ISingleInstanceHandler singleInstanceHandler, ISystemTrayService systemTrayService,
        IMainViewService mainViewService, IApplicationStateHandler applicationStateHandler,
        IMessagePublisher publisher)
    {
        _modulesLoader = modulesLoader;
        _moduleWatcher = moduleWatcher;
        _viewLocator = viewLocator;

        _singleInstanceHandler = singleInstanceHandler;
        _systemTrayService = systemTrayService;
        _mainViewService = mainViewService;
        _applicationStateHandler = applicationStateHandler;
        
        _messagePublisher = publisher;

        _logger = loggerProvider.GetLogger("App");
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Name = "Velrabex SSL VPN Client";
        base.Initialize();
    }

    /// <summary>
    /// Because this is async void, nothing awaits it, and the base call at the end runs only after
    /// the main view initialization has completed.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        // Subscribed before any other startup step, so failures in the later steps can reach
        // OnUnhandledException.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        // Hands the publisher the synchronization context of the thread running framework
        // initialization.
        _messagePublisher.SetSynchronizationContext(SynchronizationContext.Current);
        
        // Registering the locator as a data template lets Avalonia resolve views through it.
        DataTemplates.Add(_viewLocator);

        FilesLocation.CreateCurrentUserLocalAppDataDir();

        // Modules are loaded and the main view is built only under this lifetime; otherwise only
        // the single-instance handlers below are attached.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime applicationLifetime)
        {
            // The state handler receives the loader and watcher before any module is loaded.
            _applicationStateHandler.Initialize(applicationLifetime, _modulesLoader, _moduleWatcher);

            _systemTrayService.Initialize();

            _modulesLoader.LoadModules(_orderedModuleKeys);
            var modules = _modulesLoader.LoadedModules;

            // Startup is aborted when no module is loaded, and nothing in this method catches the
            // exception.
            if (modules.Count == 0)
            {
                throw new InvalidOperationException("The list of modules cannot be empty");
            }

            await _mainViewService.Initialize(applicationLifetime, modules);

            // Watching begins only after the main view has been initialized with the same module
            // list.
            _moduleWatcher.StartAndWatchModules(modules);
        }

        _singleInstanceHandler.ShouldShowMainWindow += (_,_) => _mainViewService.ShowMainWindow();
        // The returned task is discarded, so any exception from HandleUriInvocation is not
        // observed here.
        _singleInstanceHandler.UriInvocation += (_,uri) => _ = HandleUriInvocation(uri);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// ExceptionObject may not be an Exception, so its string form, or "null", is logged instead.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            _logger.Log(ELogSeverity.Fatal, ex, "An unhandled error occurred");
        }
        else
        {
            _logger.LogFormat(
                ELogSeverity.Fatal,
                "An unhandled error occurred",
                "ExceptionObject", e.ExceptionObject?.ToString() ?? "null");
        }

        try
        {
            // The event handler is synchronous, so it blocks until the exit completes; a failure
            // during exit is logged and not rethrown.
            _applicationStateHandler.ExitApp().GetAwaiter().GetResult();
        }
        catch (Exception exitEx)
        {
            _logger.Log(ELogSeverity.Fatal, exitEx, "Fatal error during modules unload after unhandled exception.");
        }
    }
    /// <summary>
    /// Asks the loaded modules one at a time and stops at the first that returns true. For example,
    /// with two modules where the first returns false, the second is asked; if it also returns
    /// false, a warning is logged.
    /// </summary>
    private async Task HandleUriInvocation(Uri customUri)
    {
        bool uriHandled = false;

        foreach (var module in _modulesLoader.LoadedModules)
        {
            var processed = await module.HandleCustomUriInvocation(customUri);

            if (processed)
            {
                _logger.LogDebugDump(
                    "Uri was handled by a module.",
                    "Uri", customUri,
                    "Module", module.Name);
                uriHandled = true;

                break;
            }
        }

        if (!uriHandled)
        {
            _logger.LogDump(
                ELogSeverity.Warn,
                "Uri was not handled by any module.",
                "Uri", customUri);
        }
    }
}
