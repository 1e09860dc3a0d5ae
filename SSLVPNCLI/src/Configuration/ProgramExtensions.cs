/*
 * Registers the services that the CLI needs in the dependency injection container. A single
 * HttpClient talks to the local daemon, over a named pipe on Windows or a Unix domain socket on
 * Linux and macOS. The API services and CLI classes are scoped, and the two command factories are
 * singletons.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCLI.Cli.AddressBook;
using SSLVPNCLI.Cli.Vpn;
using SSLVPNCLI.Commands;

namespace SSLVPNCLI.Configuration;

using Configuration = SSLVPNCommon.Configuration.Configuration;

public static class ProgramExtensions
{
    public static IServiceCollection ConfigureServices(this IServiceCollection services)
    {
        // The factory lambda runs the first time the HttpClient is resolved. So the
        // unsupported-operating-system exception is thrown at that point, not while services are
        // being registered.
        services.AddSingleton(_ => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? NamedPipesConnectionFactory.GetNamedPipeHttpClient(Configuration.GetPipeName(), Configuration.GetBaseUrl())
                : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? UnixDomainSocketsConnectionFactory.GetUDSHttpClient(Configuration.GetSocketPath(), Configuration.GetBaseUrl())
                    : throw new InvalidOperationException("Operating system not supported.")
        );
        services.AddScoped<IHttpClientHelper, HttpClientHelper>();
        services.AddScoped<IAddressBookApiService, AddressBookApiService>();
        services.AddScoped<IAddressBookCli, AddressBookCli>();
        services.AddScoped<IVpnApiService, VpnApiService>();
        services.AddScoped<IVpnCli, VpnCli>();
        // As singletons, both factories keep the CLI service instances they received when first
        // built for the whole run.
        services.AddSingleton<HandlerFactory>();
        services.AddSingleton<CommandsFactory>();

        return services;
    }
}
