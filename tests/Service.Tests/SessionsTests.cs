using System.Net;
using System.Security.Cryptography;
using System.Text;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.Vpn;

namespace Service.Tests;

[Collection(nameof(RunningService))]
public class SessionsTests
{
    private readonly RunningService _service;
    private readonly Gateways.Gateway _gateway;
    private readonly SessionApiService _sessions;

    public SessionsTests(RunningService service, Gateways gateways)
    {
        _service = service;
        _gateway = gateways.Plain;
        _sessions = new SessionApiService(service.Client);
    }

    /// <summary>Logs in on the gateway's portal as a browser would, and reads the code it sends back.</summary>
    private async Task<string> CodeFromThePortal(string verifier)
    {
        // This is the PKCE S256 challenge: the SHA-256 of the verifier in base64url without
        // padding. The 32-byte hash gives 44 base64 characters ending in one '=', so 43 remain.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Redirects are not followed, so the 302 and its Location header can be read. Whatever
        // certificate the gateway presents is accepted.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var portal = $"https://127.0.0.1:{_gateway.Port}/auth/sslvpn.html";
        Assert.Contains("code_challenge", await browser.GetStringAsync($"{portal}?code_challenge={challenge}"));
        using var login = await browser.PostAsync(portal, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user"] = OpenvpnServer.User, ["pass"] = OpenvpnServer.Password, ["code_challenge"] = challenge,
        }));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        var callback = login.Headers.Location!;
        Assert.Equal(("velrabex", "sslvpn"), (callback.Scheme, callback.Host));
        return System.Web.HttpUtility.ParseQueryString(callback.Query)["code"]!;
    }

    /// <summary>
    /// Login, port, address and certificate hash stay those of the plain gateway; only the code,
    /// verifier and entry change between calls.
    /// </summary>
    private SessionUpdateRequest Exchange(string code, string verifier, int? entryId) => new()
    {
        Login = OpenvpnServer.User, Port = (ushort)_gateway.Port, FirewallAddress = "127.0.0.1", AuthorizationCode = code,
        CodeVerifier = verifier, EntryId = entryId, CertHash = _gateway.CertificateHash,
    };

    [Fact]
    public async Task CodeFromThePortalGivesTheCookieThatConnectsAnSsoEntry()
    {
        // Starts from a reset address book with no tunnel up, so the entry added next and the
        // connection made later belong to this test.
        AddressBookTests.ResetBook();
        var vpn = new VpnApiService(_service.Client);
        await vpn.DisconnectAsync();
        var entry = (BrivavikSsoEntry)await new AddressBookApiService(_service.Client).AddAddressBookEntry(new BrivavikSsoEntry
        {
            Name = "portal", Description = "", Address = "127.0.0.1", Port = (ushort)_gateway.Port, CertHash = _gateway.CertificateHash,
        }, null);

        const string verifier = "a-verifier-of-the-test-0123456789-abcdefghij";
        var cookie = await _sessions.UpdateSessionCookie(Exchange(await CodeFromThePortal(verifier), verifier, entry.Id), _ => { });
        Assert.Equal((OpenvpnServer.User, entry.Id), (cookie!.Login, cookie.EntryId));
        Assert.True(cookie.Expires > DateTime.Now.AddMinutes(30));
        // Exactly one cookie must be stored, tied to the entry; this holds only if the other test
        // has deleted its own cookie.
        Assert.Equal(entry.Id, Assert.Single(await _sessions.GetSessionCookies()).EntryId);

        // The response body is the assertion message, so a refused connect shows why it failed.
        using (var connect = await vpn.ConnectAsync(entry, null, null))
            Assert.True(connect.IsSuccessStatusCode, await connect.Content.ReadAsStringAsync());
        Assert.Equal(OpenvpnState.Connected, (await vpn.GetStatusAsync(CancellationToken.None))!.OpenvpnState);
        await vpn.DisconnectAsync();

        Assert.True(await _sessions.DeleteSessionCookie(cookie));
        Assert.Empty(await _sessions.GetSessionCookies());
    }

    [Fact]
    public async Task ReusedCodeOrWrongVerifierIsRefused()
    {
        const string verifier = "another-verifier-of-the-test-0123456789-abcd";
        // A fresh code sent with a verifier other than the one its challenge came from must give
        // no cookie.
        Assert.Null(await _sessions.UpdateSessionCookie(Exchange(await CodeFromThePortal(verifier), "not-the-verifier", null), _ => { }));

        var code = await CodeFromThePortal(verifier);
        var cookie = await _sessions.UpdateSessionCookie(Exchange(code, verifier, null), _ => { });
        Assert.NotNull(cookie);
        // A code that has already been exchanged is refused, even with the right verifier.
        Assert.Null(await _sessions.UpdateSessionCookie(Exchange(code, verifier, null), _ => { }));
        Assert.True(await _sessions.DeleteSessionCookie(cookie!));
    }
}
