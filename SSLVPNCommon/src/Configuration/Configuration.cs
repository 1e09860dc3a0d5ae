namespace SSLVPNCommon.Configuration;

/// <summary>
/// Where the clients find the local service: its Unix socket (Linux, macOS) or named pipe
/// (Windows), and the base URL of its routes. The service serves its routes under
/// "/v&lt;major.minor.build&gt;" of its own assembly version, which this assembly shares.
/// </summary>
public static class Configuration
{
    /// <summary>The largest .ovpn file the forms take (28 MB, as their message says).</summary>
    public const long MaxImportFileSize = 28 * 1024 * 1024;

    public static string GetSocketPath()
    {
        return OperatingSystem.IsMacOS()
            ? "/var/run/velrabex-ssl-vpn/service.sock"
            : "/run/velrabex-ssl-vpn/service.sock";
    }

    public static string GetPipeName()
    {
        return "VelrabexSslVpnService";
    }

    public static string GetBaseUrl()
    {
        return "http://localhost/v" + typeof(Configuration).Assembly.GetName().Version!.ToString(3);
    }
}
