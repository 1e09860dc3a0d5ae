using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Services.BRIVAVIK.Result;

namespace SSLVPNService.Services.BRIVAVIK.Interfaces;

/// <summary>
/// The gateway's VPN configuration: is the gateway there, and its configuration for the user.
/// </summary>
internal interface IBrivavikVpnConfiguration
{
    Task CheckBrivavikIsJoinable(string hostUsername, SiteInfo siteInfo, CancellationToken token);

    Task<BrivavikRetrieveConfigResult> RetrieveConfig(string hostUsername, string user, string password, SiteInfo siteInfo, CancellationToken token);
}
