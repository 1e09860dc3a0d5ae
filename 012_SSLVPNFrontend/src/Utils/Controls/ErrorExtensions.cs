using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.Utils.Controls;

public static class ErrorExtensions
{
    /// <summary>
    /// Folds many error codes into four user messages. Any code not listed here, including new
    /// ones, shows the gateway-unreachable text.
    /// </summary>
    public static string GetLocalizedErrorMessage(this Error error) => error switch
    {
        Error.GetCredentialsFailed or Error.GetLoginPasswordFailed or Error.ConnectionKeyLoginAlert =>
            TranslationsStatic.AuthenticationError,
        Error.GetServerCertFailed or Error.GetSSLContextFailure =>
            TranslationsStatic.UntrustedCertificate,
        Error.SetCdbFailed or Error.NotCorrectConfig or Error.NoDefaultGateway or
        Error.UnknowProfIP or Error.NoFingerPrints or Error.InvalidProfile =>
            TranslationsStatic.InvalidConfiguration,
        _ => TranslationsStatic.GatewayUnreachable
    };
}
