/*
 * Declares storage of session cookies, looked up by firewall address, optional entry id and
 * session user, or listed per session user.
 */
using SSLVPNCommon.Models.Session;

namespace SSLVPNService.Storage.Sessions.Interfaces;

/// <summary>
/// Session cookies stored per user and entry.
/// </summary>
public interface ISessionsRepository
{
    Task SaveSessionCookie(SessionCookie sessionCookie);
    Task<SessionCookie?> GetSessionCookie(string firewallAddress, int? entryId, string sessionUser);
    Task<IEnumerable<SessionCookie>> GetSessionCookies(string sessionUser);
    /// <summary>
    /// One overload deletes by SafeSessionCookie alone, the other by an ISessionCookie with the
    /// session user given separately.
    /// </summary>
    Task<bool> DeleteSessionCookie(SafeSessionCookie sessionCookie);
    Task<bool> DeleteSessionCookie(ISessionCookie sessionCookie, string sessionUser);
}
