using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModuleApi.Messaging;
using Serilog.Extensions.Logging;
using SharedLogging;
using SharedLogging.Abstractions;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.ApiServices.SettingsApi;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Configuration;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.Utils;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend;

/// <summary>
///     Extension methods for <see cref="IServiceCollection" /> to add services that are common to the application.
/// </summary>
public static class SslVpnFrontendServiceCollectionExtensions
{
    /// <summary>
    ///     Registers all common services required by the application into the provided <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The service collection to register services into.</param>
    /// <param name="communicationService">
    ///     The <see cref="Messenger" /> instance used for communication between different parts of
    ///     the application.
    /// </param>
    /// <param name="loggerProvider">
    ///     The <see cref="INamedLoggerProvider" /> used for providing named loggers across the
    ///     application.
    /// </param>
    /// <remarks>
    ///     This method includes registrations for API services, HTTP client, and application-specific
    ///     services.
    /// </remarks>
    public static void AddCommonServices(this IServiceCollection services, Messenger communicationService,
        INamedLoggerProvider loggerProvider)
    {
        // The configuration is built with false, and the same helper instance is registered below
        // so later consumers share it.
        var loggerConfigurationHelper = new LoggerConfigurationHelper();
        // The logger is created once here, outside the container, so every resolution returns this
        // one "SSLVPNFrontend" category logger.
        var logger = new SerilogLoggerFactory(loggerConfigurationHelper.GetConfiguration(false).CreateLogger()).CreateLogger("SSLVPNFrontend");

        // Add Logger
        services.AddSingleton(loggerConfigurationHelper);
        services.AddSingleton(logger);
        services.AddSingleton(loggerProvider);

        // Add Messenger
        services.AddSingleton(communicationService);

        // Add HTTP Client helpers
        services.AddSingleton(provider =>
        {
            // The factory runs on first resolution only; the HttpClient is a singleton, so the
            // transport is chosen once per process.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows reaches the background service over a named pipe, while requests still
                // use the configured base URL.
                return NamedPipesConnectionFactory.GetNamedPipeHttpClient(Configuration.GetPipeName(),
                    Configuration.GetBaseUrl());
            }

            // Linux and macOS share the Unix domain socket transport.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
                RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return UnixDomainSocketsConnectionFactory.GetUDSHttpClient(Configuration.GetSocketPath(),
                    Configuration.GetBaseUrl());
            }

            // Any other platform fails when HttpClient is first resolved, not at registration
            // time.
            throw new InvalidOperationException("Operating system not supported.");
        });

        // Add HTTP API services
        services.AddScoped<IHttpClientHelper, HttpClientHelper>();
        // API services are scoped but all depend on the single shared HttpClient.
        services.AddScoped<IAddressBookApiService, AddressBookApiService>();
        services.AddScoped<IVpnApiService, VpnApiService>();
        services.AddScoped<ISettingsApiService, SettingsApiService>();
        services.AddScoped<ISessionApiService, SessionApiService>();

        // Add services
        services.AddSingleton<CookieManager>();

        // Add Views Models
        services.AddSingleton<SslVpnManualModeViewModel>();
        // View models are singletons, so their state lives for the whole application.
        services.AddSingleton<SslVpnAccessManagementViewModel>();

        // Add Models
        services.AddSingleton<AddressBook>();
        // AddressBook and Connection are singletons, so all consumers see the same instances.
        services.AddSingleton<Connection>();

        // Add communication services
        services.AddSingleton<IMessagePublisher>(sp => sp.GetRequiredService<Messenger>());
        // Both interfaces resolve to the one Messenger passed in, so publishers and subscribers
        // share it.
        services.AddSingleton<IMessageSubscriber>(sp => sp.GetRequiredService<Messenger>());
    }
}
