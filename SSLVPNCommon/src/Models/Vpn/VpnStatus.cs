using SSLVPNCommon.Extensions.Exceptions;

namespace SSLVPNCommon.Models.Vpn;

/// <summary>
/// The state of the tunnel as GET /vpn/status answers it.
/// </summary>
public class VpnStatus
{
    /// <summary>The address book entry the tunnel was opened from, if any.</summary>
    public int? Id { get; set; }

    public OpenvpnState? OpenvpnState { get; set; }

    public bool HaveScriptToExecute { get; set; }

    public bool ConfigurationUpdated { get; set; }

    public bool TotpNeeded { get; set; }

    public Error? LastError { get; set; }

    public string? LastErrorMessage { get; set; }

    /// <summary>When the tunnel's keys expire, in local short time.</summary>
    public string? ExpirationTime { get; set; }
}
