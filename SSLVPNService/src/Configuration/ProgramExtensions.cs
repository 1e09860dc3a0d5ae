/*
 * Builds the service host around local callers only. The transport listens on a named pipe or Unix
 * socket, and a connection middleware records the local user who opened each connection. The
 * LocalPeer authentication scheme and CurrentLoggedUser later read that user back. Most services
 * are singletons that every user's requests share, and the few scoped ones live for one request.
 * The lifetime hooks use these services to apply saved settings and watch session changes at
 * start, and to close the tunnel and remove the socket at stop.
 */
using System.Globalization;
using System.IO.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.BRIVAVIK;
using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Configuration.Converters;
using SSLVPNService.Extensions;
using SSLVPNService.Helpers;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Lang;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Services.AddressBook;
using SSLVPNService.Services.AddressBook.Interfaces;
using SSLVPNService.Services.BRIVAVIK;
using SSLVPNService.Services.BRIVAVIK.Interfaces;
using SSLVPNService.Services.Cryptography;
using SSLVPNService.Services.Cryptography.Interfaces;
using SSLVPNService.Services.Keepalive;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.SessionMonitor;
using SSLVPNService.Services.Sessions;
using SSLVPNService.Services.Sessions.Interfaces;
using SSLVPNService.Services.Settings;
using SSLVPNService.Services.Settings.Interfaces;
using SSLVPNService.Services.Status;
using SSLVPNService.Services.VPN;
using SSLVPNService.Services.VPN.Interfaces;
using SSLVPNService.Services.Watchdog;
using SSLVPNService.Services.Watchdog.Interfaces;
using SSLVPNService.Storage;
using SSLVPNService.Storage.Interfaces;
using SSLVPNService.Storage.Sessions;
using SSLVPNService.Storage.Sessions.Interfaces;
using ClientConfiguration = SSLVPNCommon.Configuration.Configuration;

namespace SSLVPNService.Configuration;

/// <summary>
/// The service's start-up: web application, transport, services and lifetime.
/// </summary>
internal static class ProgramExtensions
{
    /// <summary>
    /// Controllers with the service's JSON converters (PascalCase names, enums as numbers) and
    /// the authentication of the local caller.
    /// </summary>
    public static WebApplicationBuilder ConfigureWebApplication(this WebApplicationBuilder builder)
    {
        // This only takes effect when the process runs under the Windows service manager;
        // elsewhere the host runs as usual.
        builder.Host.UseWindowsService();
        // With this option, a non-nullable reference property that is missing from a request body
        // does not fail model validation on its own.
        builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddJsonOptions(options =>
        {
            // A null policy keeps property names exactly as declared (PascalCase) in both
            // directions.
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
            options.JsonSerializerOptions.Converters.Add(new AddressBookEntryConverter());
            options.JsonSerializerOptions.Converters.Add(new VpnConfigurationConverter());
        });
        // Making LocalPeer the default scheme is what lets a bare [Authorize] use
        // LocalPeerAuthenticationHandler; the null argument leaves its options unconfigured.
        builder.Services.AddAuthentication(LocalPeerAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, LocalPeerAuthenticationHandler>(LocalPeerAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        return builder;
    }

    /// <summary>
    /// HTTP/1.1 on the Unix socket of SSLVPNCommon's Configuration (a named pipe on Windows),
    /// never on TCP; each connection records the local user who opened it.
    /// </summary>
    public static WebApplicationBuilder ConfigureTransportLayer(this WebApplicationBuilder builder)
    {
        // Only the pipe or the socket endpoint is set up here; no TCP address is added.
        builder.WebHost.ConfigureKestrel(options =>
        {
            if (OperatingSystem.IsWindows())
            {
                options.ListenNamedPipe(ClientConfiguration.GetPipeName(), Listen);
                // Returning here keeps Windows away from the socket-file steps below.
                return;
            }

            var socketPath = ClientConfiguration.GetSocketPath();
            // The socket's folder must exist before Kestrel can bind the socket file inside it.
            Directory.CreateDirectory(Path.GetDirectoryName(socketPath)!);
            // Binding fails while an old socket file is still at the path; File.Delete does
            // nothing when the file is absent.
            File.Delete(socketPath); // A socket left by a previous run.
            options.ListenUnixSocket(socketPath, Listen);
        });
        return builder;

        static void Listen(ListenOptions listen)
        {
            listen.Protocols = HttpProtocols.Http1;
            // This is connection middleware, so it runs once per connection before any request on
            // it and stores the peer that PeerIdentity.Get reads back later.
            listen.Use(PeerIdentity.Record);
        }
    }

    /// <summary>
    /// The lifetime of each registration matters: singletons are shared by every request, and
    /// scoped services are rebuilt for each request.
    /// </summary>
    public static IServiceCollection ConfigureProgram(this IServiceCollection services, WebApplicationBuilder builder)
    {
        // Files and helpers
        services.AddSingleton<IFileSystem, FileSystem>();
        // This is the same global instance that OpenvpnSettings uses statically, so both apply one
        // permissions policy.
        services.AddSingleton(FilesPermissions.GlobalInstance);
        services.AddSingleton<LocalFiles>();
        // Forwarding to the concrete registration gives both types one shared LocalFiles instance.
        services.AddSingleton<ILocalFiles>(provider => provider.GetRequiredService<LocalFiles>());
        services.AddSingleton<IFileLockSync, FileLockSync>();
        services.AddSingleton<IZipFileWrapper, ZipFileWrapper>();
        // The culture is captured once, at start-up, and is not taken per request.
        services.AddSingleton<ITranslations>(new Translations(CultureInfo.CurrentUICulture));

        // The caller: the same instance reads each request's user, so the services that keep
        // state for every user (sessions, VPN) can be singletons.
        services.AddSingleton<ICurrentLoggedUser, CurrentLoggedUser>();
        // The keyed "UserImpersonation" entry resolves to the very same singleton.
        services.AddKeyedSingleton<ICurrentLoggedUser>("UserImpersonation", (provider, _) => provider.GetRequiredService<ICurrentLoggedUser>());

        // Settings, status, address book and sessions
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IStatusService, StatusService>();
        services.AddSingleton<ICryptographyService, CryptographyService>();
        services.AddSingleton<IAddressBookFileManager, AddressBookFileManager>();
        services.AddSingleton<ISitesConfiguration, SitesConfiguration>();
        services.AddSingleton<IOpenVpnFileManager, OpenVpnFileManager>();
        // Scoped registration builds a new address book service for each request.
        services.AddScoped<IAddressBookService, AddressBookService>();
        services.AddSingleton<ISessionsRepository, SessionsRepository>();
        services.AddScoped<ISessionsService, SessionsService>();

        // Gateway and VPN
        services.AddSingleton<OpenvpnSettings>();
        services.AddSingleton<IHostCheck, HostCheckService>();
        services.AddSingleton<IBrivavikVpnConfiguration, BrivavikVpnConfiguration>();
        services.AddSingleton<IBrivavikService, BrivavikService>();
        services.AddSingleton<IVpnService, VpnService>();
        services.AddSingleton<IVpnKeepAliveService, VpnKeepAliveService>();
        services.AddSingleton<WatchdogService>();
        // IWatchdogService and IWatchdog both resolve to this one WatchdogService, so the
        // InitWatchdog and ResetWatchdog calls from VpnApi act on the instance that start-up
        // creates.
        services.AddSingleton<IWatchdogService>(provider => provider.GetRequiredService<WatchdogService>());
        services.AddSingleton<IWatchdog>(provider => provider.GetRequiredService<WatchdogService>());

        // On Windows no ISessionMonitor is registered, so the start-up check below finds none and
        // hooks no handler.
        if (OperatingSystem.IsLinux())
            services.AddSingleton<ISessionMonitor, LinuxSessionMonitor>();

        if (OperatingSystem.IsMacOS())
        {
            // As with the watchdog, a single MacOSSessionMonitor sits behind both of its
            // interfaces.
            services.AddSingleton<MacOSSessionMonitor>();
            services.AddSingleton<IMacOSSessionMonitor>(provider => provider.GetRequiredService<MacOSSessionMonitor>());
            services.AddSingleton<ISessionMonitor>(provider => provider.GetRequiredService<MacOSSessionMonitor>());
            services.AddSingleton<IMacOSProcessWatchDog, MacOSProcessWatchdog>();
        }

        return services;
    }

    /// <summary>
    /// At start: the saved settings, the socket opened to local users, the watchdog and the
    /// session monitor (a change of active user stops the tunnel of the user who left). At stop:
    /// the tunnel is closed and the socket removed.
    /// </summary>
    public static WebApplication ConfigureLifetime(this WebApplication app)
    {
        // These are resolved once, up front, so the start and stop callbacks below share the same
        // singletons.
        var logger = app.Services.GetRequiredService<INamedLoggerProvider>().GetLogger("Lifetime");
        var keepAlive = app.Services.GetRequiredService<IVpnKeepAliveService>();
        var vpnService = app.Services.GetRequiredService<IVpnService>();

        // Any request to /Error gets a 500 problem-details answer with a fixed title.
        app.Map("/Error", (HttpContext context) =>
            Results.Problem(statusCode: StatusCodes.Status500InternalServerError, title: "Internal error of the service."));

        // ApplicationStarted fires after the server is listening, so the socket file already
        // exists when its mode is set.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (!OperatingSystem.IsWindows())
            {
                // The folder gets mode 0755 and the socket gets 0666, so every local user can
                // connect; who the caller is comes from the connection's peer data, not from these
                // modes.
                File.SetUnixFileMode(Path.GetDirectoryName(ClientConfiguration.GetSocketPath())!,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                File.SetUnixFileMode(ClientConfiguration.GetSocketPath(),
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
            }

            // The start callback blocks until the saved settings have been applied.
            app.Services.GetRequiredService<ISettingsService>().ApplySavedSettingsAsync().GetAwaiter().GetResult();
            // The service is resolved only so that the watchdog singleton gets constructed; the
            // returned value is discarded.
            app.Services.GetRequiredService<IWatchdogService>();
            if (app.Services.GetService<ISessionMonitor>() is { } sessionMonitor)
            {
                // Example: if the tunnel owner is "alice" and the new active user is "bob", the
                // tunnel is stopped; if the new user is "alice", or there is no owner at all,
                // nothing happens.
                sessionMonitor.ActiveUserChanged += async (_, e) =>
                {
                    var owner = vpnService.GetVpnOwner();
                    if (owner is null || owner == e.NewUserName)
                        return;
                    logger.LogDump(ELogSeverity.Info, "Active user changed, stopping the VPN.", "Owner", owner, "NewUser", e.NewUserName);
                    await keepAlive.StopVpnKeepalive();
                };
            }

            logger.LogDebugDump("Service started.", "Socket", ClientConfiguration.GetSocketPath());
        });

        // The keepalive is stopped synchronously first, and only then is the VPN service disposed,
        // so the tunnel is closed before its resources are released.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            keepAlive.StopVpnKeepalive().GetAwaiter().GetResult();
            vpnService.Dispose();
        });

        // This runs after the server has closed; on Windows the pipe needs no removal.
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            if (!OperatingSystem.IsWindows())
                File.Delete(ClientConfiguration.GetSocketPath());
        });

        return app;
    }
}
