/*
 * Declares updating, listing per user and deleting of gateway SSO session cookies, each returning
 * a LanguageExt Result and exposing cookies as SafeSessionCookie.
 */
using LanguageExt.Common;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models.Session;

namespace SSLVPNService.Services.Sessions.Interfaces;

/// <summary>
/// Gateway single sign-on session cookies.
/// </summary>
public interface ISessionsService
{
    Task<Result<SafeSessionCookie>> UpdateSessionCookie(SessionUpdateRequest request);
    Task<Result<IEnumerable<SafeSessionCookie>>> GetSessionCookies(string user);
    Task<Result<bool>> DeleteSessionCookie(SafeSessionCookie sessionCookie);
}
