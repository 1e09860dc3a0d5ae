/*
 * Maps backend error codes to one of four localized, user-facing messages, so many distinct
 * failures share a few broad texts.
 */
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.Utils.Controls;

public static class ErrorExtensions
{
    /// <summary>
    /// Groups errors into authentication, untrusted certificate and invalid configuration; any
    /// other value, including ones added later, falls back to GatewayUnreachable, e.g.
    /// Error.NoDefaultGateway gives InvalidConfiguration.
    /// </summary>
    public static string GetLocalizedErrorMessage(this Error error) => error switch
    {
        Error.BrivavikMissingCredentials or Error.BrivavikAuthenticationFailed or Error.OpenVpnAuthenticationFailed =>
            TranslationsStatic.AuthenticationError,
        Error.BrivavikCertificateVerificationFailed or Error.BrivavikCertificateHashMismatch =>
            TranslationsStatic.UntrustedCertificate,
        Error.SetCdbFailed or Error.OpenVpnBadConfig or Error.NoDefaultGateway or
        Error.UnknowProfIP or Error.NoFingerPrints or Error.BrivavikBadConfig =>
            TranslationsStatic.InvalidConfiguration,
        _ => TranslationsStatic.GatewayUnreachable
    };
}
