using SharedLogging.Abstractions;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Utils.Scripts;
using System.CommandLine;

namespace SSLVPNCLI.Commands;

/// <summary>
/// Command used to print the VPN connection status
/// </summary>
internal sealed class StatusCommand : ICliCommand
{
    /// <summary>
    /// The interface used to interact with the VPN
    /// </summary>
    private readonly IVpnApiService _vpnApiService;

    /// <summary>
    /// The interface used to interact with the console
    /// </summary>
    private readonly IConsoleInteraction _console;

    /// <summary>
    /// The logger service to use
    /// </summary>
    private readonly INamedLoggerProvider _loggerProvider;

    /// <summary>
    /// Initialises a new instance of the <see cref="StatusCommand"/> class
    /// </summary>
    public StatusCommand(IVpnApiService vpnApiService, IConsoleInteraction console, INamedLoggerProvider loggerProvider)
    {
        _vpnApiService = vpnApiService;
        _console = console;
        _loggerProvider = loggerProvider;
    }

    /// <summary>
    /// Execute command
    /// </summary>
    public async Task Execute()
    {
        // The status request is cancelled after two seconds, so the command cannot block
        // indefinitely when the service does not answer.
        using var cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var vpnStatus = await _vpnApiService.GetStatusAsync(cancelSource.Token);

        // A null status, such as when the service cannot be reached, skips running a script.
        if (vpnStatus?.HaveScriptToExecute == true)
        {
            // Any waiting script is run before the state is printed, so the printed line comes
            // after the script finishes.
            await VpnScripts.RetrieveAndExecuteScript(_vpnApiService, _loggerProvider.GetLogger("StatusCommand"));
        }

        // A null status prints an empty line instead of throwing.
        _console.WriteLine(vpnStatus?.OpenvpnState.ToString() ?? string.Empty);
    }

    /// <inheritdoc />
    public Command CreateCommandForParsing()
    {
        var command = new Command("status", "Display the VPN connection status");
        command.Hidden = true;

        command.SetAction(parseResult =>
        {
            return Execute();
        });

        return command;
    }
}
