using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SSLVPNService.Controllers.Requests;
using SSLVPNService.Extensions;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.Watchdog.Interfaces;

namespace SSLVPNService.Controllers;

/// <summary>
/// The tunnel: connect (the caller becomes its owner), status, queued scripts and disconnect.
/// </summary>
[ApiController]
[Authorize]
[Route("/vpn")]
public sealed class VpnApi : ControllerBase
{
    private readonly IVpnKeepAliveService _vpnKeepAliveService;
    private readonly IWatchdog _watchdog;

    public VpnApi(IVpnKeepAliveService vpnKeepAliveService, IWatchdog watchdog)
    {
        _vpnKeepAliveService = vpnKeepAliveService;
        _watchdog = watchdog;
    }

    private PeerData Peer => PeerIdentity.Get(HttpContext)!;

    [HttpPost]
    public async Task<ActionResult> Connect(VpnConnectRequest request)
    {
        var configuration = request.ToConfiguration();
        // The tunnel is closed when its status is no longer asked for within this time.
        if (configuration.WatchdogDuration is { } duration && duration > TimeSpan.Zero)
            _watchdog.InitWatchdog(duration);

        return (await _vpnKeepAliveService.StartVpnKeepalive(configuration, Peer)).Match(status => Ok(status));
    }

    [HttpGet("status")]
    public ActionResult GetStatus()
    {
        _watchdog.ResetWatchdog();
        return Ok(_vpnKeepAliveService.GetVpnStatus(Peer.UserName));
    }

    /// <summary>The next script queued for the caller; 404 when none is left.</summary>
    [HttpGet("script")]
    public ActionResult GetScript()
    {
        return _vpnKeepAliveService.GetUserScriptToExecute(Peer.UserName).Match(script => Ok(script));
    }

    [HttpDelete]
    public async Task<ActionResult> Disconnect()
    {
        return (await _vpnKeepAliveService.StopVpnKeepalive()).Match(_ => Ok());
    }
}
