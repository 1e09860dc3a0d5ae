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
        /// Reads the password up to the end of the line, without echoing it on a terminal.
        /// </summary>
        public string? ReadPassword()
        {
          if (Console.IsInputRedirected)
            return Console.ReadLine();

          var password = new System.Text.StringBuilder();
          for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
          {
            if (key.Key == ConsoleKey.Backspace && password.Length > 0)
              password.Length--;
            else if (!char.IsControl(key.KeyChar))
              password.Append(key.KeyChar);
          }
          Console.WriteLine();
          return password.ToString();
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
                _ => SharedWebTransport.UnixDomainSocketsConnectionFactory.CreateUDSHttpClient(Configuration.GetSocketPath(),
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

    /// <summary>
    /// Error codes returned by the CLI executable when an error occurs.
    /// </summary>
    internal enum EErrorCodes
    {
        /// <summary>
        /// The address book file is not present anymore
        /// </summary>
        FileNotFound = 1,

        /// <summary>
        /// The address book is in an invalid state and unable to process it.
        /// </summary>
        InvalidAddressBook = 2,

        /// <summary>
        /// The address book is encrypted and no password have been provided
        /// </summary>
        EncryptedAddressBook = 3,

        /// <summary>
        /// Code returned when an unknown / unmanaged exception is thrown somewhere
        /// </summary>
        UnknownError = 999
    }

    /// <summary>
    /// The interface to use to list the available commands
    /// </summary>
    internal interface ICliCommand
    {
        /// <summary>
        /// Create a command which can be used for parsing
        /// </summary>
        System.CommandLine.Command CreateCommandForParsing();
    }

    /// <summary>
    /// Interface used to interact with the console in a unit testable way
    /// </summary>
    internal interface IConsoleInteraction
    {
        /// <summary>
        /// Writes an empty line to output
        /// </summary>
        void WriteEmptyLine();

        /// <summary>
        /// Writes some text to console
        /// </summary>
        void WriteLine(string line);

        /// <summary>
        /// Read a text line from input
        /// </summary>
        string ReadLine();

        /// <summary>
        /// Read a password from input
        /// </summary>
        string ReadPassword();
    }
}
