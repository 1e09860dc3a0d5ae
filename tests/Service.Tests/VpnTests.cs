/*
 * Drives real OpenVPN tunnels through the service against a test openvpn server. Tests share the
 * RunningService fixture and check results three ways: through the API status, by looking for the
 * client process in /proc, and by asking as another local user over the service's unix socket.
 * Each test starts from a disconnected state because the constructor disconnects first. The
 * watchdog test stops polling status and waits for the service to end the tunnel on its own.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Vpn;

namespace Service.Tests;

[Collection(nameof(RunningService))]
public class VpnTests
{
    private readonly RunningService _service;
    private readonly OpenvpnServer _server;
    private readonly VpnApiService _vpn;
    private readonly AddressBookApiService _addressBook;

    public VpnTests(RunningService service, OpenvpnServer server)
    {
        _service = service;
        _server = server;
        _vpn = new VpnApiService(service.Client);
        _addressBook = new AddressBookApiService(service.Client);
        // xunit builds a new instance for every test, so this blocking disconnect clears any
        // tunnel a previous test left behind.
        _vpn.DisconnectAsync().GetAwaiter().GetResult().Dispose();
    }

    /// <summary>The openvpn client the service started, if it runs.</summary>
    internal static bool OpenvpnClientRuns() => Directory.GetDirectories("/proc")
        .Select(dir => Path.Combine(dir, "cmdline"))
        .Any(cmdline => File.Exists(cmdline) && Try(() => File.ReadAllText(cmdline)).Contains("openvpn_client.ovpn"));

    /// <summary>
    /// Reading a /proc cmdline can throw IOException if the process exits after the File.Exists
    /// check; "" never contains the profile name, so such a process counts as not running.
    /// </summary>
    private static string Try(Func<string> read)
    {
        try { return read(); } catch (IOException) { return ""; }
    }

    /// <summary>
    /// Always disposes the response. A success status yields null, so Assert.Null on the result
    /// asserts the call succeeded. Otherwise the body is read as a MeshTechnicalException with
    /// case-insensitive property names.
    /// </summary>
    private static async Task<MeshTechnicalException?> Error(HttpResponseMessage answer)
    {
        using (answer)
            return answer.IsSuccessStatusCode ? null : JsonSerializer.Deserialize<MeshTechnicalException>(await answer.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>GET /vpn/status as another local user, through curl run as nobody.</summary>
    private static string StatusOfAnotherUser()
    {
        // runuser runs curl as the nobody user against the service's unix socket, so the service
        // sees a different caller than the test.
        using var curl = Process.Start(new ProcessStartInfo("runuser", ["-u", "nobody", "--", "curl", "-s", "--unix-socket",
            SSLVPNCommon.Configuration.Configuration.GetSocketPath(), SSLVPNCommon.Configuration.Configuration.GetBaseUrl() + "/vpn/status"])
            { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit so that a full pipe cannot block
        // curl while the test waits for it to exit.
        var output = curl.StandardOutput.ReadToEnd();
        curl.WaitForExit();
        return output;
    }

    [Fact]
    public async Task SavedOpenVpnEntryConnectsForItsOwnerAndDisconnects()
    {
        // The book is emptied, then a gateway entry goes in before the OpenVPN entry, so the
        // OpenVPN entry is not the only one in the book.
        AddressBookTests.ResetBook();
        await _addressBook.AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        var entry = AddressBookTests.OpenVpn("lab", await File.ReadAllTextAsync(_server.ClientProfile)).Result;
        var saved = await _addressBook.AddAddressBookEntry(entry, null);

        Assert.Null(await Error(await _vpn.ConnectOpenVpnEntryAsync(OpenvpnServer.User, OpenvpnServer.Password, null, null, saved.Id)));

        var status = await _vpn.GetStatusAsync(CancellationToken.None);
        // Comparing tuples checks the state and the connected entry id in one assertion.
        Assert.Equal((OpenvpnState.Connected, saved.Id), (status!.OpenvpnState, status.Id));
        Assert.True(OpenvpnClientRuns());
        // While the owner's tunnel is up, another user must still see the state None.
        Assert.Contains("\"OpenvpnState\":\"None\"", StatusOfAnotherUser());

        Assert.Null(await Error(await _vpn.DisconnectAsync()));
        Assert.False(OpenvpnClientRuns());
        Assert.NotEqual(OpenvpnState.Connected, (await _vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
        // After the disconnect, the service answers /vpn/script with 404.
        using var script = await _service.Client.Get("/vpn/script");
        Assert.Equal(HttpStatusCode.NotFound, script.StatusCode);
    }

    [Fact]
    public async Task DirectOvpnFileConnectsAndAWrongPasswordFails()
    {
        // A wrong password must come back as OpenVpnAuthenticationFailed. The following disconnect
        // clears that attempt before the correct password is tried.
        var error = await Error(await _vpn.DirectConnectOpenVpnAsync(_server.ClientProfile, OpenvpnServer.User, "wrong", null));
        Assert.Equal(SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnAuthenticationFailed, error!.Error);
        await _vpn.DisconnectAsync();

        Assert.Null(await Error(await _vpn.DirectConnectOpenVpnAsync(_server.ClientProfile, OpenvpnServer.User, OpenvpnServer.Password, null)));
        Assert.Equal(OpenvpnState.Connected, (await _vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
        await _vpn.DisconnectAsync();
    }

    [Fact]
    public async Task WatchdogClosesATunnelWhoseStatusIsNoLongerAskedFor()
    {
        Assert.Null(await Error(await _vpn.DirectConnectOpenVpnAsync(_server.ClientProfile, OpenvpnServer.User, OpenvpnServer.Password, null)));
        Assert.True(OpenvpnClientRuns());

        // The clients ask for a status at least every 15 s; none comes now.
        var deadline = DateTime.UtcNow.AddSeconds(40);
        // Polls every 500 ms, at most about 80 times, and stops as soon as the client process is
        // gone. The assertion fails only if it still runs at the 40 s deadline.
        while (OpenvpnClientRuns() && DateTime.UtcNow < deadline)
            await Task.Delay(500);

        Assert.False(OpenvpnClientRuns());
    }
}
