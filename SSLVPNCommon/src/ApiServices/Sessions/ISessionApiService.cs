/*
 * Session cookie operations: updating from a request while taking a callback for certificate
 * errors, listing and deleting stored cookies, and fetching a manual cookie.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models;
using SSLVPNCommon.Models.Session;

namespace SSLVPNCommon.ApiServices.Sessions
{
    public interface ISessionApiService
    {
        Task<SafeSessionCookie> UpdateSessionCookie(SessionUpdateRequest request, Action<CertificateError> onCertificateValidationNeeded);
        Task<IEnumerable<SafeSessionCookie>> GetSessionCookies();
        Task<bool> DeleteSessionCookie(SafeSessionCookie sessionCookie);
        Task<SafeSessionCookie> GetManualSessionCookie();
    }
}
