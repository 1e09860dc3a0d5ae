/*
 * Tests VpnApiService, SettingsApiService and the VpnScripts loop against FakeService. Each test
 * checks the routes and JSON bodies sent in call order, and the values read back from the queued
 * replies.
 */
using System.IO.Compression;
using System.Text.Json;
using SharedLogging;
using SSLVPNCommon.ApiServices.SettingsApi;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils.Scripts;

namespace Common.Tests;

public class VpnApiTests
{
    [Fact]
    public async Task DirectOvpnConnectionUploadsTheWholeFile()
    {
        // Five hundred numbered lines, about 12 KB, so the comparison covers a sizable profile and
        // not just a few bytes.
        var ovpn = Path.GetTempFileName();
        var profile = string.Join("\n", Enumerable.Range(0, 500).Select(i => $"# line {i} of the profile"));
        await File.WriteAllTextAsync(ovpn, profile);
        await using var service = new FakeService().Reply(200, "{}");

        // With no OTP passed, the body is expected to carry type 0, the login, useOtpCode false,
        // and the file gzipped then base64-encoded in ovpnFile.
        await new VpnApiService(service.Client).DirectConnectOpenVpnAsync(ovpn, "alice", "pw", null);

        var body = JsonDocument.Parse(service.Requests[0].Body).RootElement;
        Assert.Equal(0, body.GetProperty("type").GetInt32());
        Assert.Equal("alice", body.GetProperty("credentials").GetProperty("login").GetString());
        Assert.False(body.GetProperty("credentials").GetProperty("useOtpCode").GetBoolean());
        using var unzip = new StreamReader(new GZipStream(new MemoryStream(Convert.FromBase64String(body.GetProperty("ovpnFile").GetString()!)), CompressionMode.Decompress));
        Assert.Equal(profile, await unzip.ReadToEndAsync());
        File.Delete(ovpn);
    }

    [Fact]
    public async Task EntryConnectionStatusAndDisconnectUseTheVpnRoutes()
    {
        // Three replies, in order: for connect, for status, and an empty 200 for disconnect.
        await using var service = new FakeService()
            .Reply(200, "{}")
            .Reply(200, """{"Id":4,"OpenvpnState":"Connected","HaveScriptToExecute":true}""")
            .Reply(200);
        var api = new VpnApiService(service.Client);
        // The entry's Id and CertHash, plus the OTP code and address book password passed to
        // ConnectAsync, must all appear in the POST body, with type 1.
        var entry = new BrivavikEntry { Id = 4, Name = "office", Login = "alice", Password = "pw", Address = "gw.example", CertHash = "AB12" };

        await api.ConnectAsync(entry, "bookPw", "123456");
        var status = await api.GetStatusAsync(CancellationToken.None);
        await api.DisconnectAsync();

        var connect = JsonDocument.Parse(service.Requests[0].Body).RootElement;
        Assert.Equal(1, connect.GetProperty("type").GetInt32());
        Assert.Equal(4, connect.GetProperty("entryId").GetInt32());
        Assert.Equal("AB12", connect.GetProperty("certHash").GetString());
        Assert.Equal("123456", connect.GetProperty("credentials").GetProperty("otpCode").GetString());
        Assert.Equal("bookPw", connect.GetProperty("addressBookPassword").GetString());
        Assert.Equal(OpenvpnState.Connected, status!.OpenvpnState);
        Assert.True(status.HaveScriptToExecute);
        // The three calls must use POST, GET /status, and DELETE on the same /v1.0.0/vpn route, in
        // that order.
        Assert.Equal(["POST /v1.0.0/vpn", "GET /v1.0.0/vpn/status", "DELETE /v1.0.0/vpn"], service.Requests.Select(r => $"{r.Method} {r.Path}"));
    }

    [Fact]
    public async Task QueuedScriptsRunWithTheLoginAndAddressUntilNoneIsLeft()
    {
        var output = Path.GetTempFileName();
        // Each script appends a word and the two environment variables to the output file. The
        // expected lines show them filled from the reply's Username and LocalIp.
        string Script(string word) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"echo {word} $NS_USERNAME $NS_ADDRESS >> {output}\n"));
        // Two script replies are queued. The third request gets the empty queue's 404, which ends
        // the loop, giving three requests in all.
        await using var service = new FakeService()
            .Reply(200, $$"""{"Username":"alice","LocalIp":"10.8.0.6","ScriptBase64":"{{Script("up")}}","Type":0}""")
            .Reply(200, $$"""{"Username":"alice","LocalIp":"10.8.0.6","ScriptBase64":"{{Script("again")}}","Type":0}""");

        await VpnScripts.RetrieveAndExecuteScript(new VpnApiService(service.Client), new LogManager().GetLogger("test"));

        Assert.Equal(["up alice 10.8.0.6", "again alice 10.8.0.6"], await File.ReadAllLinesAsync(output));
        Assert.Equal(3, service.Requests.Count);
        File.Delete(output);
    }

    [Fact]
    public async Task SettingsClientSetsTheLevelAndReadsTheSettings()
    {
        // The setter's 200 is expected to return true. In the settings reply, LogLevel 1 is read
        // as Serilog's Debug.
        await using var service = new FakeService().Reply(200).Reply(200, """{"LogLevel":1}""");
        var api = new SettingsApiService(service.Client);

        Assert.True(await api.SetBackendLogLevelAsync(Serilog.Events.LogEventLevel.Debug));
        Assert.Equal(Serilog.Events.LogEventLevel.Debug, (await api.GetSettingsAsync()).LogLevel);
        // The level is sent in the query string by its enum name, not its number.
        Assert.Equal("/v1.0.0/settings/loglevel?level=Debug", service.Requests[0].Path);
    }
}
