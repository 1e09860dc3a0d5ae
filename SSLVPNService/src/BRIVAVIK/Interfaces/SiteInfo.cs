using SSLVPNCommon.Models.Session;

namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// A gateway to talk to: its address, port, pinned certificate hash and SSO session, if any.
/// </summary>
public sealed class SiteInfo
{
    public string Address { get; init; }

    public ushort? Port { get; init; }

    public string CertHash { get; init; }

    public SessionCookie? SessionCookie { get; init; }
}
