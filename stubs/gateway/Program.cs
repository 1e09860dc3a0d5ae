// Stand-in for the VPN gateway ("Brivavik"), a network device that is not rebuilt here: one small
// HTTPS server on 127.0.0.1 only, with a self-signed certificate made at start (its SHA-256 is
// printed), serving what the service calls:
//   GET  /auth/v1/sslvpn/joinable        the gateway can be joined
//   POST /auth/v1/sslvpn/hostchecking    host check (form: os_type, sslvpn_version, user, pass)
//   POST /auth/v1/sslvpn/config/hash     SHA-256 of the user's VPN configuration (form: user, pass)
//   POST /auth/v1/sslvpn/config          the configuration zip (form: user, pass)
//   GET  /auth/sslvpn.html               the single sign-on portal: a login form that sends the
//                                        browser back to the app's callback URI with the user and
//                                        a one-time code bound to the PKCE code_challenge
//   POST /auth/v1/sslvpn/cookie          exchanges that code (form: login, code_verifier,
//                                        authorization_code) for a BRIVAVIK_USER session cookie
// A request carrying a session cookie it issued is logged in as that session's user; the host
// check of such a session issues a token that the stand-in VPN server accepts as the password
// (written to its tokens file).
// The configuration is built from the stand-in VPN server of stubs/openvpn-server: its address,
// CA, a client certificate and key, config.ini (key lifetime) and the Linux connect/disconnect
// scripts. Logins are checked against the user, password and OTP code it was started with (the
// OTP code on the host check).
//
//   dotnet run --project stubs/gateway -- --port 8443 --user alice --password secret
//       --openvpn <openvpn-server folder> [--otp 123456] [--timeout 3600] [--script-log <file>]
//       [--callback velrabex://sslvpn/]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var options = args.Chunk(2).ToDictionary(pair => pair[0].TrimStart('-'), pair => pair[1]);
var port = int.Parse(options["port"]);
var user = options["user"];
var password = options["password"];
var otp = options.GetValueOrDefault("otp", "");
var openvpnFolder = options["openvpn"];
var keyLifetime = options.GetValueOrDefault("timeout", "3600");
var scriptLog = options.GetValueOrDefault("script-log", Path.Combine(Path.GetTempPath(), "gateway-scripts.log"));
var callback = options.GetValueOrDefault("callback", "velrabex://sslvpn/");
var codes = new Dictionary<string, (string User, string Challenge)>();
var sessions = new Dictionary<string, string>();

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
Console.WriteLine($"Certificate SHA-256: {certificate.GetCertHashString(HashAlgorithmName.SHA256)}");

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/auth/v1/sslvpn/joinable", () => Results.Ok());

app.MapPost("/auth/v1/sslvpn/hostchecking", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    if (!form.ContainsKey("os_type") || !form.ContainsKey("sslvpn_version"))
        return Results.Json(new { code = "6", msg = "The host check lacks the host's system or version.", status = -1 });
    return LoginRefusal(form, withOtp: true, http) is { } refusal
        ? Results.Json(new { code = ((int)refusal).ToString(), msg = refusal.ToString(), status = -1 })
        : Results.Json(new { action = (string?)null, hostchecking_token = HostCheckToken(http), status = 0 });
});

app.MapGet("/auth/sslvpn.html", (string code_challenge) => Results.Content($$"""
    <html><body><form method="post" action="/auth/sslvpn.html">
    <input type="hidden" name="code_challenge" value="{{SecurityElement(code_challenge)}}"/>
    <input name="user"/> <input name="pass" type="password"/> <button type="submit">Log in</button>
    </form></body></html>
    """, "text/html"));

app.MapPost("/auth/sslvpn.html", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    if (LoginRefusal(form, withOtp: true) is not null || string.IsNullOrEmpty(form["code_challenge"]))
        return Results.Content("<html><body>Wrong user or password.</body></html>", "text/html", Encoding.UTF8, StatusCodes.Status403Forbidden);
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    lock (codes)
        codes[code] = (user, form["code_challenge"]!);
    return Results.Redirect($"{callback}?user={Uri.EscapeDataString(user)}&code={code}");
});

app.MapPost("/auth/v1/sslvpn/cookie", async (HttpRequest http, HttpResponse response) =>
{
    var form = await http.ReadFormAsync();
    (string User, string Challenge) issued;
    lock (codes)
    {
        // A code serves once.
        if (!codes.Remove(form["authorization_code"].ToString(), out issued))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(form["code_verifier"].ToString())))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    if (issued.User != form["login"] || issued.Challenge != challenge)
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    lock (sessions)
        sessions[session] = issued.User;
    response.Headers.SetCookie = $"BRIVAVIK_USER={session}; Max-Age=3600; Path=/; Secure; HttpOnly";
    return Results.Ok();
});

app.MapPost("/auth/v1/sslvpn/config/hash", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    return LoginRefusal(form, http: http) is { } refusal
        ? Nws(form, refusal)
        : Results.Text(Convert.ToHexString(SHA256.HashData(ConfigurationFiles().SelectMany(file => file.Content).ToArray())).ToLowerInvariant());
});

app.MapPost("/auth/v1/sslvpn/config", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    if (LoginRefusal(form, http: http) is { } refusal)
        return Nws(form, refusal);
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var (name, content) in ConfigurationFiles())
        {
            await using var entry = archive.CreateEntry(name).Open();
            await entry.WriteAsync(content);
        }
    }
    return Results.File(zip.ToArray(), "application/zip", "config.zip");
});

app.Run();

// The refusal code of a login (FirewallErrorCode numbering), or null when it is accepted. The
// host check takes the password followed by the OTP code, when one is expected; the
// configuration routes take the password alone.
Refusal? LoginRefusal(IFormCollection form, bool withOtp = false, HttpRequest? http = null)
{
    if (SessionUser(http) is { } sessionUser)
        return string.IsNullOrEmpty(form["user"]) || form["user"] == sessionUser ? null : Refusal.NotAllowed;
    if (string.IsNullOrEmpty(form["user"]))
        return Refusal.NoUser;
    if (string.IsNullOrEmpty(form["pass"]))
        return Refusal.NoPass;
    return form["user"] == user && form["pass"] == password + (withOtp ? otp : "") ? null : Refusal.BadLoginOrPassword;
}

// The user of the session cookie a request carries, if this gateway issued it.
string? SessionUser(HttpRequest? http)
{
    lock (sessions)
        return http?.Cookies["BRIVAVIK_USER"] is { } session && sessions.TryGetValue(session, out var sessionUser) ? sessionUser : null;
}

// A host check token; the one of a session is also the password of its VPN login.
string HostCheckToken(HttpRequest http)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    if (SessionUser(http) is not null)
        File.AppendAllText(Path.Combine(openvpnFolder, "tokens"), token + "\n");
    return token;
}

// A refusal as the gateway's "nws" XML reply.
IResult Nws(IFormCollection form, Refusal refusal) => Results.Text(
    $"<nws version=\"1\"><config user=\"{SecurityElement(form["user"])}\" type=\"sslvpn\"/><ret code=\"{(int)refusal}\" msg=\"{refusal}\"/></nws>",
    "text/xml", Encoding.UTF8);

static string SecurityElement(string? text) => System.Security.SecurityElement.Escape(text ?? "");

// The files of the configuration, in the order the client hashes them.
List<(string Name, byte[] Content)> ConfigurationFiles()
{
    var remote = File.ReadLines(Path.Combine(openvpnFolder, "client.ovpn")).First(line => line.StartsWith("remote "));
    var profile = string.Join("\n", "client", "dev tun", "proto udp", remote, "nobind", "remote-cert-tls server", "auth-user-pass",
        "ca CA.cert.pem", "cert openvpnclient.cert.pem", "key openvpnclient.pkey.pem", "");
    string Script(string what) => $"#!/bin/sh\necho \"{what} $NS_USERNAME $NS_ADDRESS\" >> \"{scriptLog}\"\n";
    return
    [
        ("openvpn_client.ovpn", Encoding.UTF8.GetBytes(profile)),
        ("config.ini", Encoding.UTF8.GetBytes($"timeout={keyLifetime}\n")),
        ("CA.cert.pem", File.ReadAllBytes(Path.Combine(openvpnFolder, "ca.crt"))),
        ("openvpnclient.cert.pem", File.ReadAllBytes(Path.Combine(openvpnFolder, "client.crt"))),
        ("openvpnclient.pkey.pem", File.ReadAllBytes(Path.Combine(openvpnFolder, "client.key"))),
        ("linux_sslvpn_connect.sh", Encoding.UTF8.GetBytes(Script("connected"))),
        ("linux_sslvpn_disconnect.sh", Encoding.UTF8.GetBytes(Script("disconnected"))),
    ];
}

enum Refusal
{
    BadLoginOrPassword = 1,
    NotAllowed = 3,
    NoUser = 4,
    NoPass = 5,
}
