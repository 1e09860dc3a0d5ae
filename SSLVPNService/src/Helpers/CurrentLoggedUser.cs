/*
 * Gets the caller's user name from the peer recorded on the current request's connection. It
 * reaches that request through IHttpContextAccessor, which is why one singleton instance can serve
 * every request.
 */
using LanguageExt.Common;
using Microsoft.AspNetCore.Http;
using Error = SSLVPNCommon.Extensions.Exceptions.Error;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Models.IPCPeer;

namespace SSLVPNService.Helpers;

/// <summary>
/// The local user of the request being served, from its connection's peer credentials.
/// </summary>
public sealed class CurrentLoggedUser : ICurrentLoggedUser
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentLoggedUser(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Result<string> GetCurrentUser()
    {
        // Outside a request, or when no peer was recorded, this returns a ForbiddenException
        // failure (403 through ResultExtensions) instead of throwing.
        return _httpContextAccessor.HttpContext is { } context && PeerIdentity.Get(context) is { } peer
            ? peer.UserName
            : new Result<string>(new ForbiddenException(Error.UserNotFound, "The local caller is not known."));
    }

    /// <summary>
    /// This returns the same user name, which therefore also serves as the storage identifier.
    /// </summary>
    public Result<string> GetCurrentUserFull() => GetCurrentUser();
}
