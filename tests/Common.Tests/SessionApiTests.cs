/*
 * Checks how SessionApiService.UpdateSessionCookie turns backend replies into either a session
 * cookie or a certificate callback. A success reply yields the cookie. A 422 reply with error 4003
 * hands the certificate error to the callback and yields null. Error replies with an empty body or
 * the JSON null also yield null. Callbacks that throw mark the cases where the callback must not
 * be called.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models;
using SSLVPNCommon.Utils.Certificate;

namespace Common.Tests;

public class SessionApiTests
{
    /// <summary>
    /// Every test sends this same request. The first test checks that its CodeVerifier is copied
    /// into the JSON body.
    /// </summary>
    private static SessionUpdateRequest Request() => new()
    {
        Login = "alice", Port = 443, FirewallAddress = "gw.example", AuthorizationCode = "code", CodeVerifier = "verifier", EntryId = 2,
    };

    [Fact]
    public async Task ExchangedCodeGivesTheSessionCookie()
    {
        await using var service = new FakeService().Reply(200, """{"Address":"gw.example","Login":"alice","EntryId":2,"Expires":"2030-01-01T00:00:00Z"}""");

        // The throwing callback makes the test fail if a successful exchange reaches the
        // certificate path.
        var cookie = await new SessionApiService(service.Client).UpdateSessionCookie(Request(), _ => throw new InvalidOperationException());

        Assert.Equal(("gw.example", "alice", 2), (cookie!.Address, cookie.Login, cookie.EntryId));
        Assert.Equal("POST /v1.0.0/sessions", $"{service.Requests[0].Method} {service.Requests[0].Path}");
        Assert.Equal("verifier", JsonDocument.Parse(service.Requests[0].Body).RootElement.GetProperty("CodeVerifier").GetString());
    }

    [Fact]
    public async Task UntrustedCertificateErrorHandsTheChainToTheCallback()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=gw.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate error is itself JSON placed in the outer error's Message string, so it
        // is serialized twice, once on each line.
        var certificateError = JsonSerializer.Serialize(new CertificateError { Message = "untrusted", CertificateChain = [certificate.RawData] });
        await using var service = new FakeService()
            .Reply(422, JsonSerializer.Serialize(new { Error = 4003, Message = certificateError, StatusCode = 422 }));

        CertificateError? received = null;
        var cookie = await new SessionApiService(service.Client).UpdateSessionCookie(Request(), error => received = error);

        Assert.Null(cookie);
        // The DER bytes handed to the callback must load back into the same certificate, with a
        // matching SHA-256 fingerprint and subject.
        var details = new CertificateDetails(X509CertificateLoader.LoadCertificate(Assert.Single(received!.CertificateChain)));
        Assert.Equal(certificate.GetCertHashString(HashAlgorithmName.SHA256), details.Fingerprint.Sha256);
        Assert.Equal("CN=gw.example", details.Subject);
    }

    [Fact]
    public async Task AnErrorWithoutAJsonBodyGivesNoCookie()
    {
        // First a 500 with an empty body, then a 502 whose body is the JSON literal null. Neither
        // may call the callback, and both must give null.
        await using var service = new FakeService().Reply(500).Reply(502, "null");
        var api = new SessionApiService(service.Client);

        Assert.Null(await api.UpdateSessionCookie(Request(), _ => throw new InvalidOperationException()));
        Assert.Null(await api.UpdateSessionCookie(Request(), _ => throw new InvalidOperationException()));
    }
}
