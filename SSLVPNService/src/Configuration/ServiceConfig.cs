namespace SSLVPNService.Configuration;

/// <summary>
/// Timings of the tunnel start and of the openvpn management interface.
/// </summary>
public static class ServiceConfig
{
    /// <summary>How long a new tunnel has to reach CONNECTED.</summary>
    public static TimeSpan InitTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>How often a new tunnel's state is polled meanwhile.</summary>
    public static TimeSpan InitStatusCheckDelay { get; } = TimeSpan.FromSeconds(1);

    /// <summary>The time openvpn gets to report a restart after the credentials are sent.</summary>
    public static TimeSpan ReconnectChanceDelay { get; } = TimeSpan.FromSeconds(1);

    /// <summary>How long a management command may take to answer.</summary>
    public static TimeSpan ManagementStatusTimeout { get; } = TimeSpan.FromSeconds(5);
}
