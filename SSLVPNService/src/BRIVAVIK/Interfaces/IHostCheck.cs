using SSLVPNService.Services.BRIVAVIK.Result;

namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// Describes this machine to the gateway and sends it the host check.
/// </summary>
internal interface IHostCheck
{
    HostCheckResult MakeHostCheck(string hostUsername, bool userCanBeAdministrator);

    Task<BrivavikHostCheckResult> SendHostCheck(string username, string password, IHostBrivavikInfos brivavikInfos, SiteInfo siteInfo, CancellationToken token);
}
