using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedWebTransport;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Configuration;
using SSLVPNCommon.Extensions;

namespace SSLVPNCLI
{
    internal sealed class StaticConsoleInteraction : IConsoleInteraction
    {
        public void WriteEmptyLine()
        {
           Console.WriteLine();
        }

        public void WriteLine(string line)
        {
            Console.WriteLine(line);
        }

        public string? ReadLine()
        {
          return Console.ReadLine(); 
        }

        /// <summary>
        /// Reads the password as a plain line, so it is echoed and ends at the first newline.
        /// </summary>
        public string? ReadPassword()
        {
          return Console.ReadLine(); 
        }
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Every concrete ICliCommand in this assembly is picked up, so adding a command class
            // needs no registration here.
            var allCommandTypes = typeof(Program).Assembly.GetTypes()
                .Where(t => !t.IsInterface && !t.IsAbstract && typeof(ICliCommand).IsAssignableFrom(t))
                .ToList();

            var provider = BuildServiceProvider(allCommandTypes);

            // Commands are resolved from the root provider, so scoped services are shared for the
            // whole run.
            var commands = allCommandTypes
                .Select(type => (ICliCommand)provider.GetRequiredService(type))
                .Select(c => c.CreateCommandForParsing())
                .ToList();

            return await ParseCommandLineAndExecute(args, commands);
        }

        private static Task<int> ParseCommandLineAndExecute(string[] args, IEnumerable<Command> commands)
        {
            var command = new RootCommand("CLI for the Velrabex SSL VPN service");
            foreach (var cmd in commands) command.Add(cmd);
            return command.Parse(args).InvokeAsync();
        }

        private static IServiceProvider BuildServiceProvider(IEnumerable<Type> allCommandTypes)
        {
            var services = new ServiceCollection();
            services.AddSingleton<INamedLoggerProvider>(new LogManager([new SharedLogging.Targets.ConsoleTarget()] ));
            
            // A single HTTP client over a Unix domain socket is created lazily on first resolve
            // and reused by all API services.
            services.AddSingleton(
                _ => UnixDomainSocketsConnectionFactory.CreateUDSHttpClient(Configuration.GetSocketPath(),
                    Configuration.GetBaseUrl())
            );

            services.AddScoped<IHttpClientHelper, HttpClientHelper>();
            services.AddScoped<IAddressBookApiService, AddressBookApiService>();
            services.AddScoped<IVpnApiService, VpnApiService>();
            
            services.AddSingleton<IConsoleInteraction,StaticConsoleInteraction>();

            // Commands are registered by their concrete type so Main can resolve them by the type
            // found through reflection.
            foreach (var type in allCommandTypes)
                services.AddScoped(type);

            return services.BuildServiceProvider();
        }
    }
}
