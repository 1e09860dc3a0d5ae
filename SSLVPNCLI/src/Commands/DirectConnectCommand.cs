/*
 * Defines a hidden `directconnect` command that connects to a VPN gateway from an address, user,
 * password and optional port typed on the command line, with no saved entry. Execute makes one
 * attempt through DirectConnectAndProcessResponse. If that attempt ends with the error asking for
 * certificate validation, it takes the certificate hash from that error. When the trust flag is
 * set or the user accepts at the prompt, it repeats the attempt with that hash. Every attempt with
 * a success status runs the VPN script fetched from the service before ProcessResponse reports the
 * outcome on the console.
 */
using System.CommandLine;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Utils;
using SSLVPNCommon.Utils.Scripts;
using SharedLogging.Abstractions;

namespace SSLVPNCLI.Commands;

internal sealed class DirectConnectCommand : ICliCommand
{
    private readonly IVpnApiService vpnApiService;
    private readonly IConsoleInteraction console;
    private readonly INamedLoggerProvider loggerProvider;

    public DirectConnectCommand(IVpnApiService vpnApiService, IConsoleInteraction console, INamedLoggerProvider loggerProvider)
    {
        this.vpnApiService = vpnApiService;
        this.console = console;
        this.loggerProvider = loggerProvider;
    }

    public async Task Execute(string address, string user, string password, ushort? port, string otpCode, bool trustCertificate)
    {
        var res = await DirectConnectAndProcessResponse(address, user, password, port, otpCode, null);

        // The first attempt sends no certificate hash, so a gateway whose certificate needs
        // validation answers with this error; success or any other error ends the command after
        // one attempt.
        if (res?.Error == Error.BrivavikCertificateVerificationNeedValidation)
        {
            var certHash = ProcessResponse.ExtractCertificateHashFromException(res);
            // The trust flag skips the prompt entirely; if neither the flag nor the user accepts,
            // no second attempt is made and the first error stands.
            if (trustCertificate || CommonInteraction.PromptUserForCertificateTrust(this.console, certHash))
            {
                res = await DirectConnectAndProcessResponse(address, user, password, port, otpCode, certHash);
            }
        }
    }

    /// <summary>
    /// Returns whatever ProcessResponse.Process yields for the response; Execute inspects its Error
    /// to decide on a retry.
    /// </summary>
    private async Task<MeshTechnicalException?> DirectConnectAndProcessResponse(string address, string user, string password, ushort? port, string otpCode, string? certHash)
    {
        // A missing port falls back to 443, so leaving out the port argument connects on 443; the
        // response is disposed when the method returns, after Process has read it.
        using var response = await vpnApiService.ConnectBrivavikAsync(address, port ?? 443, user, password, otpCode, null, certHash, null);

        if (response.IsSuccessStatusCode)
        {
            await VpnScripts.RetrieveAndExecuteScript(
                vpnApiService,
                loggerProvider.GetLogger(nameof(DirectConnectCommand)));
        }

        return await ProcessResponse.Process(response, console, "Connected");
    }

    public Command CreateCommandForParsing()
    {
        var argumentAddress = new Argument<string>("address")
        {
            Description = "The address of the vpn server."
        };
        var argumentUser = new Argument<string?>("user")
        {
            Description = "The login of the user for this connection"
        };
        var argumentPassword = new Argument<string>("password")
        {
            Description = "The password of the user for this connection"
        };
        var argumentPort = new Argument<ushort?>("port")
        {
            Description = "The optional port to connect to. If empty, the default one will be used."
        };

        var optionOtpCode = OptionsFactory.OtpCode();
        var optionTrustCertificate = OptionsFactory.TrustCertificate();

        var command = new Command("directconnect", "Connect with provided args without entry")
        {
            argumentAddress,
            argumentUser,
            argumentPassword,
            argumentPort,
            optionOtpCode,
            optionTrustCertificate
        };
        command.Hidden = true;

        // Address, user and password that parse to null raise an exception naming the argument;
        // port and options pass through unchanged, so a null port reaches the 443 fallback.
        command.SetAction(parseResult => Execute(
            parseResult.GetValue(argumentAddress) ?? throw new Exception("Missing argument " + argumentAddress.Name),
            parseResult.GetValue(argumentUser) ?? throw new Exception("Missing argument " + argumentUser.Name),
            parseResult.GetValue(argumentPassword) ?? throw new Exception("Missing argument " + argumentPassword.Name),
            parseResult.GetValue(argumentPort),
            parseResult.GetValue(optionOtpCode),
            parseResult.GetValue(optionTrustCertificate)
            ));

        return command;
    }
}
