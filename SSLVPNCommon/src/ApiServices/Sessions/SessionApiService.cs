/*
 * Talks to the /sessions endpoint through the shared HTTP helper to create, list and delete
 * session cookies. A failed POST yields null. When the error body names the certificate-validation
 * case, the certificate details embedded in its message are first handed to the caller's callback,
 * so it can ask the user. Listing turns any error status into an empty list. The manual session is
 * found by filtering that list for a cookie without an entry id.
 */
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models.Session;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Net.Http.Json;
using SSLVPNCommon.ApiServices.Converters;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Extensions.Exceptions;

namespace SSLVPNCommon.ApiServices.Sessions
{
    public class SessionApiService : ISessionApiService
    {
        /// <summary>
        /// Shared by all instances; here the case-insensitive matching is used only for the error
        /// body.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        private readonly IHttpClientHelper _httpClientHelper;

        public SessionApiService(IHttpClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
        }

        public async Task<SafeSessionCookie?> UpdateSessionCookie(SessionUpdateRequest request, Action<CertificateError> onCertificateValidationNeeded)
        {
            using HttpResponseMessage result = await _httpClientHelper.Post("/sessions", request);
            if (!result.IsSuccessStatusCode)
            {
                var content = await result.Content.ReadAsStringAsync();
                // An error body that is not JSON, or JSON null, is a failure like any other.
                MeshTechnicalException? ex;
                try
                {
                    ex = JsonSerializer.Deserialize<MeshTechnicalException>(content, JsonSerializerOptions);
                }
                catch (JsonException)
                {
                    return null;
                }
                // ex is null when the body is the JSON literal null, so that case falls through to
                // the final return null.
                if (ex?.Error == Error.BrivavikCertificateVerificationNeedValidation)
                {
                    try
                    {
                        // The message text is itself JSON and is read with default, case-sensitive
                        // options; the callback runs synchronously, and the method still returns
                        // null afterwards.
                        CertificateError? certificateError = JsonSerializer.Deserialize<CertificateError>(ex.Message);
                        if (certificateError is not null)
                            onCertificateValidationNeeded(certificateError);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                }

                return null;
            }
            // Without explicit options this reads with the web defaults, so property names match
            // regardless of case.
            SafeSessionCookie? sessionCookie = await result.Content.ReadFromJsonAsync<SafeSessionCookie>();

            return sessionCookie;
        }

        public async Task<IEnumerable<SafeSessionCookie>> GetSessionCookies()
        {
            using HttpResponseMessage result = await _httpClientHelper.Get("/sessions");
            if (!result.IsSuccessStatusCode)
            {
                // To callers, an error status looks the same as an empty session list.
                return new List<SafeSessionCookie>();
            }
            IEnumerable<SafeSessionCookie>? sessionCookies = await result.Content.ReadFromJsonAsync<IEnumerable<SafeSessionCookie>>();
            return sessionCookies ?? new List<SafeSessionCookie>();
        }

        public async Task<bool> DeleteSessionCookie(SafeSessionCookie sessionCookie)
        {
            using HttpResponseMessage response = await _httpClientHelper.DeleteWithContent("/sessions", sessionCookie);
            return response.IsSuccessStatusCode;
        }

        public async Task<SafeSessionCookie?> GetManualSessionCookie()
        {
            IEnumerable<SafeSessionCookie> cookies = await GetSessionCookies();
            // Returns null when no cookie lacks an entry id, including when the listing request
            // failed.
            return cookies.FirstOrDefault(cookie => !cookie.EntryId.HasValue);
        }
    }
}
