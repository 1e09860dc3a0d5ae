using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Models.Vpn.Configuration;

/// <summary>
/// What a tunnel is opened with.
/// </summary>
public interface IVpnConfiguration
{
    string ConfigPath { get; set; }
    VpnCredentials Credentials { get; set; }
    TimeSpan? WatchdogDuration { get; set; }
    int? Id { get; set; }
    ConnectionType? ConnectionType { get; set; }
    string AddressBookPassword { get; set; }
    IVpnConfiguration Clone();
    bool IsEqual(IVpnConfiguration configuration);

    /// <summary>
    /// True when the .ovpn file at ConfigPath runs commands or plugins of its own (up and down
    /// scripts and the like), which the service does not accept from a profile.
    /// </summary>
    bool ContainsForbiddenOptions() => File.Exists(ConfigPath) && File.ReadLines(ConfigPath)
        .Select(line => line.Trim().Split(' ', '\t')[0].TrimStart('-'))
        .Any(ForbiddenOptions.Contains);

    private static readonly string[] ForbiddenOptions =
    [
        "up", "down", "route-up", "route-pre-down", "ipchange", "tls-verify", "learn-address",
        "client-connect", "client-disconnect", "auth-user-pass-verify", "plugin", "script-security",
    ];
}
