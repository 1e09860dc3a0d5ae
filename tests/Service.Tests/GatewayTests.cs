/*
 * Connects to the test gateways through the service's VPN API and checks the results in the
 * service's answers, its site files and running OpenVPN processes. Each test starts disconnected.
 * An untrusted certificate is first reported with its chain, and its pinned hash then lets a
 * direct connection and an address book entry through. The tests also cover the connect and
 * disconnect scripts, renewal of the tunnel when its keys expire without a new configuration
 * download, and refusal of a wrong password or OTP code.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SharedFilesLocation;
using SharedLogging;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils.Scripts;

namespace Service.Tests;

[Collection(nameof(RunningService))]
public class GatewayTests
{
    private readonly RunningService _service;
    private readonly Gateways _gateways;
    private readonly VpnApiService _vpn;

    public GatewayTests(RunningService service, Gateways gateways)
    {
        _service = service;
        _gateways = gateways;
        _vpn = new VpnApiService(service.Client);
        // The constructor cannot await, so it blocks on the disconnect and disposes the response.
        _vpn.DisconnectAsync().GetAwaiter().GetResult().Dispose();
    }

    /// <summary>
    /// Returns null for a successful answer, otherwise the error body read without regard to
    /// property name case, and disposes the answer either way.
    /// </summary>
    private static async Task<MeshTechnicalException?> Error(HttpResponseMessage answer)
    {
        using (answer)
            return answer.IsSuccessStatusCode ? null : JsonSerializer.Deserialize<MeshTechnicalException>(await answer.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    private Task<HttpResponseMessage> Connect(Gateways.Gateway gateway, string password, string? otp, string? certHash) =>
        _vpn.ConnectBrivavikAsync("127.0.0.1", (ushort)gateway.Port, OpenvpnServer.User, password, otp, null, certHash, null);

    [Fact]
    public async Task UntrustedCertificateIsShownThenPinnedEntryConnectsAndQueuesItsScripts()
    {
        var error = await Error(await Connect(_gateways.Plain, OpenvpnServer.Password, null, null));
        Assert.Equal(SSLVPNCommon.Extensions.Exceptions.Error.BrivavikCertificateVerificationNeedValidation, error!.Error);
        // The error's message is itself JSON holding the certificate chain, leaf first.
        var chain = JsonSerializer.Deserialize<CertificateError>(error.Message)!.CertificateChain;
        var pinned = X509CertificateLoader.LoadCertificate(chain[0]).GetCertHashString(HashAlgorithmName.SHA256);
        Assert.Equal(_gateways.Plain.CertificateHash, pinned);
        // With the pinned hash the certificate passes, so a wrong password now fails
        // authentication instead.
        Assert.Equal(SSLVPNCommon.Extensions.Exceptions.Error.BrivavikAuthenticationFailed, (await Error(await Connect(_gateways.Plain, "wrong", null, pinned)))!.Error);

        AddressBookTests.ResetBook();
        var addressBook = new AddressBookApiService(_service.Client);
        var entry = (BrivavikEntry)await addressBook.AddAddressBookEntry(new BrivavikEntry
        {
            Name = "gateway", Description = "", Address = "127.0.0.1", Port = (ushort)_gateways.Plain.Port,
            Login = OpenvpnServer.User, Password = OpenvpnServer.Password, FallbackAddress = "", CertHash = pinned,
        }, null);
        Assert.Null(await Error(await _vpn.ConnectAsync(entry, null, null)));

        var status = await _vpn.GetStatusAsync(CancellationToken.None);
        // After connecting, status reports the entry's id and pending scripts to run.
        Assert.Equal((OpenvpnState.Connected, entry.Id, true), (status!.OpenvpnState, status.Id, status.HaveScriptToExecute));
        var site = FilesLocation.GetSiteDirPath("root", $"127.0.0.1_{_gateways.Plain.Port}");
        Assert.True(File.Exists(Path.Combine(site, "openvpn_client.ovpn")));
        Assert.True(File.Exists(Path.Combine(site, "config.ini")));

        // Running the pending script appends a line to the gateway's script log, checked through
        // its last line.
        await VpnScripts.RetrieveAndExecuteScript(_vpn, new LogManager().GetLogger("test"));
        Assert.Matches(@"^connected alice 10\.213\.\d+\.\d+$", (await File.ReadAllLinesAsync(_gateways.ScriptLog))[^1]);
        await _vpn.DisconnectAsync();
        await VpnScripts.RetrieveAndExecuteScript(_vpn, new LogManager().GetLogger("test"));
        Assert.StartsWith("disconnected alice", (await File.ReadAllLinesAsync(_gateways.ScriptLog))[^1]);
    }

    [Fact]
    public async Task KeyLifetimeRenewsTheTunnelWithoutDownloadingTheSameConfigurationAgain()
    {
        var hash = _gateways.Plain.CertificateHash;
        Assert.Null(await Error(await Connect(_gateways.Plain, OpenvpnServer.Password, null, hash)));
        var site = Path.Combine(FilesLocation.GetSiteDirPath("root", $"127.0.0.1_{_gateways.Plain.Port}"), "openvpn_client.ovpn");
        var downloaded = File.GetLastWriteTimeUtc(site);
        var firstClient = OpenvpnClientPid();

        // The keys live 20 s (config.ini): the tunnel is opened again with a new host check.
        var deadline = DateTime.UtcNow.AddSeconds(40);
        // Polls for up to 40 s until an OpenVPN client process other than the first one is
        // running.
        while (OpenvpnClientPid() is var pid && (pid == firstClient || pid is null) && DateTime.UtcNow < deadline)
        {
            await _vpn.GetStatusAsync(CancellationToken.None);
            await Task.Delay(500);
        }

        Assert.NotEqual(firstClient, OpenvpnClientPid());
        // An unchanged write time shows the profile was not downloaded again.
        Assert.Equal(downloaded, File.GetLastWriteTimeUtc(site));
        // Allows up to 20 polls of 500 ms, 10 s in all, for the renewed tunnel to report
        // Connected.
        for (var i = 0; i < 20 && (await _vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState != OpenvpnState.Connected; i++)
            await Task.Delay(500);
        Assert.Equal(OpenvpnState.Connected, (await _vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
    }

    /// <summary>
    /// Returns the first /proc entry whose command line names the site profile, as a path like
    /// /proc/1234 that is compared whole; entries without a readable cmdline, including processes
    /// that exit during the scan, count as no match.
    /// </summary>
    private static string? OpenvpnClientPid() => Directory.GetDirectories("/proc")
        .FirstOrDefault(dir => { try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("openvpn_client.ovpn"); } catch (IOException) { return false; } });

    [Fact]
    public async Task GatewayChecksThePasswordAndTheOtpCode()
    {
        var hash = _gateways.WithOtp.CertificateHash;
        Assert.Equal(SSLVPNCommon.Extensions.Exceptions.Error.BrivavikAuthenticationFailed, (await Error(await Connect(_gateways.WithOtp, "wrong", "654321", hash)))!.Error);
        // Disconnecting clears the failed attempt so the next one starts afresh.
        await _vpn.DisconnectAsync();
        // The right password with a wrong code fails the same way as a wrong password.
        Assert.Equal(SSLVPNCommon.Extensions.Exceptions.Error.BrivavikAuthenticationFailed, (await Error(await Connect(_gateways.WithOtp, OpenvpnServer.Password, "000000", hash)))!.Error);
        await _vpn.DisconnectAsync();

        Assert.Null(await Error(await Connect(_gateways.WithOtp, OpenvpnServer.Password, Gateways.Otp, hash)));
        Assert.Equal(OpenvpnState.Connected, (await _vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
        await _vpn.DisconnectAsync();
    }
}
