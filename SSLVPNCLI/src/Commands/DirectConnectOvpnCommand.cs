/*
 * Defines a hidden `directconnectovpn` command that connects with an OpenVPN profile path plus
 * login, password and OTP code, with no saved entry. Execute makes a single attempt through
 * DirectConnectOvpnAndProcessResponse. That method calls the service and runs the fetched VPN
 * script only when the response has a success status. It then lets ProcessResponse report the
 * outcome on the console.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Utils;
using SSLVPNCommon.Utils.Scripts;
using SharedLogging.Abstractions;

namespace SSLVPNCLI.Commands;

internal sealed class DirectConnectOvpnCommand : ICliCommand
{
    private readonly IVpnApiService vpnApiService;
    private readonly IConsoleInteraction console;
    private readonly INamedLoggerProvider loggerProvider;

    public DirectConnectOvpnCommand(IVpnApiService vpnApiService, IConsoleInteraction console, INamedLoggerProvider loggerProvider)
    {
        this.vpnApiService = vpnApiService;
        this.console = console;
        this.loggerProvider = loggerProvider;
    }

    public async Task Execute(
        string ovpnFilePath, string user, string password, string otpCode,
        bool trustCertificate)
    {
        // An OpenVPN profile carries its own CA: no gateway certificate is asked about, so there is
        // nothing to trust and no second attempt.
        await DirectConnectOvpnAndProcessResponse(ovpnFilePath, user, password, otpCode);
    }

    private async Task<MeshTechnicalException?> DirectConnectOvpnAndProcessResponse(string ovpnFilePath, string login, string password, string otpCode)
    {
        // The profile path goes to the service as given; this code neither checks that the file
        // exists nor reads it.
        using var response = await vpnApiService.DirectConnectOpenVpnAsync(ovpnFilePath, login, password, otpCode);

        // The script runs before ProcessResponse prints, so its effects happen before the
        // Connected message appears.
        if (response.IsSuccessStatusCode)
        {
            await VpnScripts.RetrieveAndExecuteScript(
                vpnApiService,
                loggerProvider.GetLogger(nameof(DirectConnectOvpnCommand)));
        }

        return await ProcessResponse.Process(response, console, "Connected");
    }

    public Command CreateCommandForParsing()
    {
        var argumentOvpnFilePath = new Argument<string>("ovpnFilePath")
        {
            Description = "The full path of the OpenVPN file to use."
        };
        var argumentUser = new Argument<string>("user")
        {
            Description = "The login of the user for this connection"
        };
        var argumentPassword = new Argument<string>("password")
        {
            Description = "Password of the user for this connection"
        };

        var optionOtpCode = OptionsFactory.OtpCode();
        var optionTrustCertificate = OptionsFactory.TrustCertificate();

        var command = new Command("directconnectovpn", "Connect with provided OpenVPN file and args without entry")
        {
            argumentOvpnFilePath,
            argumentUser,
            argumentPassword,
            optionOtpCode,
            optionTrustCertificate
        };
        command.Hidden = true;

        // Only the profile path is checked for null here; user, password and OTP values reach
        // Execute exactly as the parser returns them.
        command.SetAction(parseResult => Execute(
            parseResult.GetValue(argumentOvpnFilePath) ?? throw new Exception("Missing argument " + argumentOvpnFilePath.Name),
            parseResult.GetValue(argumentUser),
            parseResult.GetValue(argumentPassword),
            parseResult.GetValue(optionOtpCode),
            parseResult.GetValue(optionTrustCertificate)));

        return command;
    }
}
