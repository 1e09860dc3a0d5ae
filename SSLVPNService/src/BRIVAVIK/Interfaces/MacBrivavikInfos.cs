/*
 * Supplies the macOS host details, an operating-system tag and the SSL VPN version, as URL query
 * arguments.
 */
namespace SSLVPNService.BRIVAVIK.Interfaces;

public sealed class MacBrivavikInfos : IHostBrivavikInfos
{
    public required string SSLVPNVersion { get; set; }
    public Dictionary<string, string> ToUrlQueryArguments()
    {
        return new Dictionary<string, string>
        {
            { "os_type", "MacOS" },
            { "sslvpn_version", SSLVPNVersion }
        };
    }
}
