namespace SSLVPNService.Models.Vpn;

/// <summary>
/// The reason openvpn gives beside a state (e.g. "auth-failure" with EXITING).
/// </summary>
public enum OpenvpnStatusDescription
{
    None,
    PingRestart,
    AuthenticationFailed,
}
