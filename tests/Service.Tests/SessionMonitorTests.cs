using System.Net;
using SharedFilesLocation;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Models.Vpn;

namespace Service.Tests;

[Collection(nameof(RunningService))]
public class SessionMonitorTests
{
    private readonly RunningService _service;
    private readonly OpenvpnServer _server;

    public SessionMonitorTests(RunningService service, OpenvpnServer server)
    {
        _service = service;
        _server = server;
    }

    [Fact]
    public async Task AnotherUsersSessionStopsTheTunnelTheSameUsersDoesNot()
    {
        // An empty settings file keeps neither the service nor its session monitor from starting.
        var settings = Path.Combine(FilesLocation.GetCommonStorageDirPath(), "ssl-vpn-settings.json");
        var saved = File.Exists(settings) ? await File.ReadAllTextAsync(settings) : "";
        // The saved text goes back only after Start has returned, so the service starts with the
        // empty file and the file still ends up as it was.
        _service.Stop();
        await File.WriteAllTextAsync(settings, "");
        _service.Start();
        await File.WriteAllTextAsync(settings, saved);

        var vpn = new VpnApiService(_service.Client);
        _service.ActivateSession("c1");
        using (var connect = await vpn.DirectConnectOpenVpnAsync(_server.ClientProfile, OpenvpnServer.User, OpenvpnServer.Password, null))
            Assert.True(connect.IsSuccessStatusCode);

        // c3 belongs to root, like c1, so after two seconds the tunnel must still be connected.
        _service.ActivateSession("c3");
        await Task.Delay(2000);
        Assert.Equal(OpenvpnState.Connected, (await vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);

        _service.ActivateSession("c2");
        // c2 belongs to nobody, so the openvpn client should end; this waits up to 40 × 250 ms =
        // 10 s for that before asserting.
        for (var i = 0; i < 40 && VpnTests.OpenvpnClientRuns(); i++)
            await Task.Delay(250);
        Assert.False(VpnTests.OpenvpnClientRuns());
        Assert.NotEqual(OpenvpnState.Connected, (await vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
        // Leaves c1 active again for the other tests that share this service.
        _service.ActivateSession("c1");
    }

    [Fact]
    public async Task SessionEventsArePostedToTheStatus()
    {
        // The test expects a known event name to be accepted and an unknown one, such as Reboot,
        // to get 400.
        using (var answer = await _service.Client.PostWithoutContent("/status?sessionEvent=LogOut"))
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        using (var answer = await _service.Client.PostWithoutContent("/status?sessionEvent=Reboot"))
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
    }
}
