using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Services.BRIVAVIK.Result;

namespace SSLVPNService.Services.BRIVAVIK.Interfaces;

/// <summary>
/// What a gateway tunnel needs from the gateway: joinability, configuration and host check.
/// </summary>
internal interface IBrivavikService
{
    void CheckBrivavikConfig(IVpnConfiguration config);

    Task CheckBrivavikIsJoinable(IVpnConfiguration vpnConfiguration, string hostUsername, CancellationToken token);

    Task<BrivavikRetrieveConfigResult> SetupBrivavik(IVpnConfiguration vpnConfiguration, string hostUsername, CancellationToken token);

    Task<BrivavikHostCheckResult> DoHostCheck(IVpnConfiguration vpn, string hostUsername, bool userCanBeAdministrator, CancellationToken token);
}
