/*
 * Looks up user-facing text for a VPN status in the frontend's localized resources.
 */
using System.Resources;
using SSLVPNCommon.Models.Vpn;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.Models;

public static class OpenvpnStatusExtensions
{
    private static readonly ResourceManager ResourceManager = Resources.ResourceManager;

    public static string GetLocalizedString(this OpenvpnStatus status)
    {
        // The resource key is "ConnectingStatus" followed by the enum member's name.
        return ResourceManager.GetString($"ConnectingStatus{status}")!;
    }
}
