using System.Runtime.InteropServices;

namespace SharedFilesLocation;

/// <summary>
/// Adapts file and folder names to the platform's habits: on Linux, lower case with dashes
/// instead of spaces ("SSL VPN Client" gives "ssl-vpn-client"); elsewhere names stay as written.
/// </summary>
public static class PlatformConventionHelper
{
    public static string ConvertFileSystemObjectName(string name)
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? name.Trim().Replace(' ', '-').ToLowerInvariant()
            : name;
    }
}
