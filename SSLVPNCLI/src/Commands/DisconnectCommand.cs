/*
 * Defines a hidden `disconnect` command that asks the VPN service to drop the current tunnel. It
 * runs the fetched VPN script when the service answers with a success status, then reports the
 * result through ProcessResponse with the message Disconnected.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Utils;
using SSLVPNCommon.Utils.Scripts;
using SharedLogging.Abstractions;

namespace SSLVPNCLI.Commands;

internal sealed class DisconnectCommand : ICliCommand
{
    private readonly IVpnApiService vpnApiService;
    private readonly IConsoleInteraction console;
    private readonly INamedLoggerProvider loggerProvider;

    public DisconnectCommand(IVpnApiService vpnApiService, IConsoleInteraction console, INamedLoggerProvider loggerProvider)
    {
        this.vpnApiService = vpnApiService;
        this.console = console;
        this.loggerProvider = loggerProvider;
    }

    public async Task Execute()
    {
        using var response = await vpnApiService.DisconnectAsync();

        if (response.IsSuccessStatusCode)
        {
            await VpnScripts.RetrieveAndExecuteScript(
                vpnApiService,
                loggerProvider.GetLogger(nameof(DisconnectCommand)));
        }

        // The value Process returns is not used, so the console output from ProcessResponse is all
        // the user gets about a failure.
        await ProcessResponse.Process(response, console, "Disconnected");
    }

    public Command CreateCommandForParsing()
    {
        var command = new Command("disconnect", "Disconnect from the current VPN tunnel");
        command.Hidden = true;

        command.SetAction(_ => Execute());

        return command;
    }
}
