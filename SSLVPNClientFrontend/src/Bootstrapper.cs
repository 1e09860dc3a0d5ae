/*
 * Builds the application's dependency-injection container and returns it. It registers the app, a
 * rolling-file logger, platform options, localisation, view models and views, tray and theme
 * services, and the module loading and messaging services. Most services are built by factories or
 * by type when first resolved, so a registration may depend on a service registered later in the
 * method. The startup arguments are captured here for the single-instance handler and the main
 * view service, and theme and tray code reach App only through small handler delegates.
 */
using SharedLogging;
using SharedLogging.Abstractions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using SSLVPNClientFrontend.Lang;
using SSLVPNClientFrontend.Services.AgentState;
using SSLVPNClientFrontend.Services.Misc;
using SSLVPNClientFrontend.Services.SessionOwner;
using SSLVPNClientFrontend.Services.SingleInstance;
using SSLVPNClientFrontend.Services.SystemTray;
using SSLVPNClientFrontend.Services.ViewManagement;
using SSLVPNClientFrontend.ViewModels;
using SSLVPNClientFrontend.Views;
using System.Globalization;
using SharedFilesLocation;
using SSLVPNClientFrontend.Services.Themes;
using ModuleApi;
using ModuleApi.Messaging;
using SSLVPNClientFrontend.Modules;
using SharedUi.Utils.Helpers;
using SSLVPNClientFrontend.Utils;

namespace SSLVPNClientFrontend;

internal static class Bootstrapper
{
    internal static ServiceProvider RegisterServices(string[] startupArguments)
    {
        ServiceCollection services = new();

        services.AddSingleton<App>();
        // CreateLoggerProvider runs now, once, and the instance is registered under its declared
        // return type INamedLoggerProvider, which the factories below resolve to get named
        // loggers.
        services.AddSingleton(CreateLoggerProvider());

        services.AddSingleton(new Win32PlatformOptions
        {
            OverlayPopups = false
        });

        // The factory closes over startupArguments, so this handler gets the same arguments as
        // MainViewService; its logger is named after the handler class.
        services.AddSingleton<ISingleInstanceHandler>(sp =>
            new SingleInstanceHandler(
                startupArguments: startupArguments,
                log: sp.GetRequiredService<INamedLoggerProvider>().GetLogger(nameof(SingleInstanceHandler))));

        // CurrentUICulture is read once, when the container is set up, so a later culture change
        // does not reach this or the TimeSpanHelpers singleton.
        services.AddSingleton<ITranslations>(new Translations(culture: CultureInfo.CurrentUICulture));

        services.AddSingleton(new TimeSpanHelpers(culture: CultureInfo.CurrentUICulture));

        services.AddSingleton<IMainViewService>(sp => new MainViewService(
            mainViewModel: sp.GetRequiredService<MainWindowViewModel>(),
            parametersPageViewModel: sp.GetRequiredService<ParametersPageViewModel>(),
            serviceProvider: sp.GetRequiredService<IServiceProvider>(),
            messageSubscriber: sp.GetRequiredService<IMessageSubscriber>(),
            timeSpanHelpers: sp.GetRequiredService<TimeSpanHelpers>(),
            startupArguments: startupArguments));

        services.AddSingleton<ISessionOwnerHandler>(new SessionOwnerHandler());

        // Each local function below is the factory, and the delegate type it returns
        // (TrayIconFindHandler, GetThemeHandler, SetThemeHandler) is the registered service type.
        services.AddSingleton(TrayIconFinder);
        services.AddSingleton(ThemeGetter);
        services.AddSingleton(ThemeSetter);
        services.AddSingleton<ISystemTrayService, SystemTrayService>();
        services.AddSingleton<IThemeManager, ThemeManager>();

        // IPopupManager resolves IPopupManagerConfig, so both interfaces share one PopupManager
        // instance even though the config registration comes after this one.
        services.AddSingleton<IPopupManager>(sp => sp.GetRequiredService<IPopupManagerConfig>());
        services.AddSingleton<IPopupManagerConfig>(sp => new PopupManager(
            sp.GetRequiredService<INamedLoggerProvider>()));

        services.AddSingleton<PopupContainerViewModel>();

        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<ParametersPageViewModel>();

        services.AddSingleton<ViewLocator>();
        // Each resolution creates a new window or page view, while the view models above stay
        // singletons.
        services.AddTransient<MainWindow>();
        services.AddTransient<ParametersPageView>();

        // These handlers look up App only when they are invoked, not when they are registered. The
        // tray icon is the first one App.axaml declares, or null when it declares none.
        static TrayIconFindHandler TrayIconFinder(IServiceProvider sp) => () => TrayIcon.GetIcons(sp.GetRequiredService<App>())?.FirstOrDefault();
        static GetThemeHandler ThemeGetter(IServiceProvider sp) => () => sp.GetRequiredService<App>().RequestedThemeVariant;
        static SetThemeHandler ThemeSetter(IServiceProvider sp) => (ThemeVariant theme) => { sp.GetRequiredService<App>().RequestedThemeVariant = theme; };

        #region modules

        services.AddSingleton<IModulesLoader, ModulesLoader>();
        services.AddSingleton<IModulesWatcher, ModulesWatcher>();

        services.AddSingleton<IModulesStatesHandler, ModulesStatesHandler>();
        services.AddSingleton<IApplicationStateHandler, ApplicationStateHandler>();

        services.AddSingleton<Messenger>();
        // Publisher and subscriber both resolve to the single Messenger registered above, so
        // publishing and subscribing go through the same instance.
        services.AddSingleton<IMessagePublisher>(sp => sp.GetRequiredService<Messenger>());
        services.AddSingleton<IMessageSubscriber>(sp => sp.GetRequiredService<Messenger>());

        services.AddSingleton<IModuleSynchronizationService, ModuleSynchronizationService>();

        #endregion

        // Apart from the instances created inline above, nothing is constructed until it is first
        // resolved.
        ServiceProvider serviceProvider = services.BuildServiceProvider();

        services.AddSingleton<IServiceProvider>(serviceProvider);

        return serviceProvider;
    }

    /// <summary>
    /// The log file goes in the shared log directory, with its name passed through the platform
    /// naming helper. It is wrapped in a rolling file target that keeps the target's default number
    /// of days.
    /// </summary>
    private static INamedLoggerProvider CreateLoggerProvider()
    {
        string logDirectory = LoggerConfigurationHelper.GetLogDirectory();

        string logFilename = Path.Combine(
            logDirectory,
            PlatformConventionHelper.ConvertFileSystemObjectName("SSL VPN Client-.txt"));

        FileInfo logFile = new(logFilename);

        return new LogManager(
            new SharedLogging.Targets.RollingFileTarget(
                logFile: logFile,
                daysToRetain: SharedLogging.Targets.RollingFileTarget.DefaultRollingLogFileMaxDayRetention));
    }
}
