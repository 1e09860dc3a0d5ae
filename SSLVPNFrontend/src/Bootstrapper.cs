/*
 * Builds the module's own dependency injection container. It registers a Serilog-backed logger,
 * translations for the given culture, JSON configuration, and the host's messaging, sync, logging
 * and popup services. It also registers an HttpClient that talks over a Unix domain socket, the
 * API service wrappers, models, view models and a file picker factory. Everything goes into one
 * ServiceCollection that is returned as a root provider, and the module resolves its components
 * straight from it. Scoped registrations resolved that way live as long as the provider.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModuleApi;
using ModuleApi.Messaging;
using Serilog.Extensions.Logging;
using SharedLogging;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.SettingsApi;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Configuration;
using SSLVPNFrontend.ApiServices.Status;
using SSLVPNFrontend.Utils;
using SSLVPNFrontend.ViewModels;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using SharedWebTransport;

namespace SSLVPNFrontend;

internal static class Bootstrapper
{
    internal static IServiceProvider RegisterServices(IModuleConstructorContext moduleConstructorContext, CultureInfo culture)
    {
        var services = new ServiceCollection();

        var loggerConfigurationHelper = new LoggerConfigurationHelper();
        var loggerConfiguration = loggerConfigurationHelper.GetConfiguration(false);
        services.AddSingleton(loggerConfigurationHelper);
        // The Serilog logger is wrapped as a Microsoft ILogger with category SSLVPNFrontend and
        // registered under ILogger, so consumers ask for the non-generic ILogger rather than
        // ILogger<T>.
        var baseLogger = new SerilogLoggerFactory(loggerConfiguration.CreateLogger()).CreateLogger("SSLVPNFrontend");
        services.AddSingleton(baseLogger);
        services.AddSingleton<LogConfigurationService>();

        services.AddSingleton<Lang.ITranslations>(_ =>
        {
            return new Lang.Translations(culture);
        });

        // The factory runs on first resolution, so a missing or unreadable settings file only
        // fails when IConfiguration is first requested.
        services.AddSingleton(_ =>
        {
            return ConfigurationBuilder();
        });

        services.AddSingleton(moduleConstructorContext.MessageSubscriber);
        services.AddSingleton(moduleConstructorContext.MessagePublisher);
        services.AddSingleton(moduleConstructorContext.SyncService);
        services.AddSingleton(moduleConstructorContext.LoggerProvider);
        // The explicit type argument registers the popup manager under IPopupManager; the host
        // services above are registered under their properties' declared types.
        services.AddSingleton<IPopupManager>(moduleConstructorContext.PopupManager);

        services.AddSingleton(provider =>
        {
            // One HttpClient instance is shared by every consumer of HttpClient in this container.
            return SharedWebTransport.UnixDomainSocketsConnectionFactory.CreateUDSHttpClient(Configuration.GetSocketPath(), Configuration.GetBaseUrl());
        });

        services.AddScoped<IHttpClientHelper, HttpClientHelper>();
        services.AddScoped<IAddressBookApiService, AddressBookApiService>();
        services.AddScoped<IVpnApiService, VpnApiService>();
        services.AddScoped<ISettingsApiService, SettingsApiService>();
        services.AddSingleton<Models.AddressBookManager>();
        services.AddSingleton<Models.Connection>();
        services.AddSingleton<ViewService>();
        services.AddSingleton<VpnServiceStateHandler>();
        services.AddSingleton<ComponentStateVisualOrchestrator>();
        services.AddScoped<ISessionApiService, SessionApiService>();
        services.AddScoped<IStatusApiService, StatusApiService>();

        services.AddSingleton<TrayIconService>();

        services.AddSingleton<CookieManager>();
        services.AddSingleton<BackendStatusHandler>();

        services.AddSingleton<SslVpnManualModeViewModel>();
        services.AddSingleton<SslVpnAccessManagementViewModel>();
        // Forwarding to the already registered singleton makes both interfaces resolve to the same
        // view model instance; mapping them to the class directly would build separate instances.
        services.AddSingleton<IShortcutConnectCommandProvider>(sp => sp.GetRequiredService<SslVpnAccessManagementViewModel>());
        services.AddSingleton<IAddressBookFetcher>(sp => sp.GetRequiredService<SslVpnAccessManagementViewModel>());
        services.AddSingleton<SslVpnLogViewModel>();
        services.AddSingleton<SslVpnParametersViewModel>();
        services.AddSingleton<ModuleIconViewModel>();
        services.AddSingleton<SslVpnFlyoutViewModel>();
        services.AddSingleton<SslVpnErrorViewModel>();

        services.AddScoped(_ =>
        {
            // The picker is built inside the lambda, so the main window is looked up each time the
            // provider invokes it, not when this service is created.
            return new SharedUi.Utils.Helpers.FilePickerProvider(() => new SharedUi.Utils.Helpers.FilePicker(FilePickerVisualRoot()));
        });

        return services.BuildServiceProvider();
    }

    private static IConfiguration ConfigurationBuilder()
    {
        // The settings file is read from this assembly's folder, not the working directory;
        // AddJsonFile without the optional flag makes Build throw when the file is absent.
        var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var builder = new ConfigurationBuilder()
            .SetBasePath(basePath!)
            .AddJsonFile("appsettings.sslvpnfrontend.json");

        return builder.Build();
    }

    private static TopLevel FilePickerVisualRoot()
    {
        // Only a classic desktop lifetime is supported; any other lifetime ends in the exception
        // below.
        if (Avalonia.Application.Current!.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classicDesktopApp)
            return classicDesktopApp.MainWindow!;

        throw new NotImplementedException("No visual root found");
    }
}
