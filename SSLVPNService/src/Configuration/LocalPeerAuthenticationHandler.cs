/*
 * Turns the peer recorded on the request's connection into the request's user. When no peer is
 * recorded, authentication fails. Otherwise a principal is issued whose only claim is the peer's
 * user name, under the LocalPeer scheme, so [Authorize] controllers accept only callers whose
 * local account is known.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SSLVPNService.Models.IPCPeer;

namespace SSLVPNService.Configuration;

/// <summary>
/// Authenticates a request as the local user whose process opened the connection.
/// </summary>
internal sealed class LocalPeerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// The name under which ProgramExtensions registers this handler and makes it the default
    /// scheme.
    /// </summary>
    public const string SchemeName = "LocalPeer";

    public LocalPeerAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // PeerIdentity.Record stores the peer on each connection, and this reads it back, so a
        // missing value means no identity was recorded for the connection.
        if (PeerIdentity.Get(Context) is not { } peer)
            return Task.FromResult(AuthenticateResult.Fail("The local caller is not known."));

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, peer.UserName)], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
