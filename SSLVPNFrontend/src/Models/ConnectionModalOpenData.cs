/*
 * A data holder for the details a connection dialog shows: status, connection type, certificate
 * errors, error info, credentials and OTP state. Code outside this assembly can only read most
 * properties; `Address` and `CertHashSetterHandler` are the ones any creator must supply in the
 * object initializer.
 */
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils.Certificate;
using System;
using System.Collections.Generic;

namespace SSLVPNFrontend.Models;

public class ConnectionModalOpenData
{
    public ConnectionStatus Status { get; internal set; }
    public OpenvpnStatus OpenVpnStatus { get; internal set; }

    public ConnectionType Type { get; internal set; }

    public string Name { get; internal set; }

    /// <summary>
    /// Set manually
    /// </summary>
    public required string Address { get; set; }

    public List<CertificateDetails> CertificateErrorChain { get; internal set; }

    public string CertificateErrors { get; internal set; }
    public Error? ErrorCode { get; internal set; }
    public string ErrorMessage { get; internal set; }
    public string KeyExpiration { get; internal set; }

    public string Login { get; internal set; }
    public string Password { get; internal set; }
    public string OtpCode { get; internal set; }

    public bool IsOtpEnabled { get; internal set; }

    /// <summary>
    /// Being `required`, this must be given at construction, so it is never left unassigned by a
    /// compiling initializer.
    /// </summary>
    public required Action CertHashSetterHandler { get; set; }
}
