using LanguageExt;
using LanguageExt.Common;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Models.Vpn.Configuration;

namespace SSLVPNService.Services.Keepalive.Interfaces;

/// <summary>
/// Keeps the requested tunnel up until it is stopped.
/// </summary>
public interface IVpnKeepAliveService
{
    Task<Result<VpnStatus>> StartVpnKeepalive(IVpnConfiguration config, PeerData peer);
    VpnStatus GetVpnStatus(string hostUser);
    Result<VpnScriptContent> GetUserScriptToExecute(string hostUser);
    Task<Result<Unit>> StopVpnKeepalive();
}
