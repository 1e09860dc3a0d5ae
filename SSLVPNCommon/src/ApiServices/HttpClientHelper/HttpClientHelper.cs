/*
 * Sends HTTP requests to paths under a configured base URL and hands the raw responses back for
 * callers to inspect. Each public verb method forwards to Send, which builds the message through
 * CreateRequest, sends it on the shared HttpClient and disposes the request afterwards. Bodies are
 * serialized as UTF-8 JSON with one set of options that includes the address book converter.
 * Failures are logged at debug level. Cancellations are rethrown, socket failures surface as the
 * socket exception, and other send errors become a 500 response.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SharedLogging.Abstractions;
using SSLVPNCommon.ApiServices.Converters;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Models;
using Version = System.Version;

namespace SSLVPNCommon.ApiServices.HttpClientHelper
{
    /// <summary>
    /// Builds HTTP/1.1-only requests against the configured base URL, serializing bodies with the
    /// address book converter.
    /// </summary>
    public class HttpClientHelper : IHttpClientHelper
    {
        private readonly HttpClient _httpClient;
        private readonly ILog _logger;
        /// <summary>
        /// Built once per instance and reused for every serialized body, with property names
        /// matched case-insensitively.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public HttpClientHelper(HttpClient client, INamedLoggerProvider namedLoggerProvider)
        {
            _httpClient = client;
            _logger = namedLoggerProvider.GetLogger("HttpClientHelper");
            
            _jsonSerializerOptions = new JsonSerializerOptions
            {
                Converters = { new AddressBookEntryConverter() },
                PropertyNameCaseInsensitive = true
            };
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string subUrl, object? content = null)
        {
            HttpRequestMessage? request = null;
            try
            {
                // Exact version policy means the request fails rather than being upgraded or
                // downgraded from HTTP/1.1.
                request = new HttpRequestMessage(method, Configuration.Configuration.GetBaseUrl() + subUrl)
                {
                    Version = new Version(1, 1),
                    VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                };

                // Null content means no body, so Get, Delete and PostWithoutContent send no JSON
                // content at all.
                if (content is not null)
                {
                    var json = JsonSerializer.Serialize(content, _jsonSerializerOptions);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                return request;
            }
            catch (Exception)
            {
                // The request is disposed only on failure; on success the caller owns it.
                request?.Dispose();
                throw;
            }
        }
        
        public Task<HttpResponseMessage> Get(string subUrl, CancellationToken token = default)
        {
            // The object type argument only satisfies the class constraint; the null content makes
            // CreateRequest skip the body.
            return Send<object>(HttpMethod.Get, subUrl, null, token);
        }

        public Task<HttpResponseMessage> Post<T>(string subUrl, T content, CancellationToken token = default) where T : class
        {
            return Send(HttpMethod.Post, subUrl, content, token);
        }

        public Task<HttpResponseMessage> PostWithoutContent(string subUrl, CancellationToken token = default)
        {
            return Send<object>(HttpMethod.Post, subUrl, null, token);
        }

        public Task<HttpResponseMessage> Put<T>(string subUrl, T content, CancellationToken token = default) where T : class
        {
            return Send(HttpMethod.Put, subUrl, content, token);
        }

        public Task<HttpResponseMessage> Delete(string subUrl, CancellationToken token = default)
        {
            return Send<object>(HttpMethod.Delete, subUrl, null, token);
        }

        public Task<HttpResponseMessage> DeleteWithContent<T>(string subUrl, T content, CancellationToken token = default) where T : class
        {
            return Send(HttpMethod.Delete, subUrl, content, token);
        }
        
        /// <summary>
        /// CreateRequest runs before the try, so a serialization or URL error reaches the caller as
        /// an exception rather than as a 500 response. The returned response is not disposed here,
        /// so the caller owns it.
        /// </summary>
        private async Task<HttpResponseMessage> Send<T>(HttpMethod method, string subUrl, T? content, CancellationToken token) where T : class
        {
            using HttpRequestMessage request = CreateRequest(method, subUrl, content);
            
            try
            {
                var response = await _httpClient.SendAsync(request, token);
                return response;
            }
            catch (OperationCanceledException e) when (e.CancellationToken == token)
            {
                // The filtered catch must stay ahead of the unfiltered one. It matches only
                // cancellations raised through the caller's own token.
                _logger.LogFormat(ELogSeverity.Debug, e, "Http request cancelled by custom cancellation token (manual or timeout)", 
                    "Method", method, "Route", subUrl);
                throw;
            }
            catch (OperationCanceledException e)
            {
                // This catch is reached by cancellations whose token is not the caller's, such as
                // the HttpClient's own Timeout expiring. They are still rethrown.
                _logger.LogFormat(ELogSeverity.Debug, e, "Http request cancelled", 
                    "Method", method, "Route", subUrl);
                throw;
            }
            catch(HttpRequestException e) when (e.InnerException is SocketException se)
            {
                _logger.LogFormat(ELogSeverity.Debug, e, "Http request failed", 
                    "Method", method, "Route", subUrl);
                // Socket failures, such as the service not listening, are rethrown as the bare
                // socket exception so callers can tell the service is unreachable.
                throw se;
            }
            catch (Exception e)
            {
                // Any other failure, such as an HttpRequestException with no socket cause, is
                // swallowed here. Callers then see an unsuccessful status instead of an exception.
                _logger.LogFormat(ELogSeverity.Debug, e, "Http request failed",
                    "Method", method, "Route", subUrl);
                // This response is created locally and carries nothing from the server, so callers
                // cannot tell it from a real 500 by status alone.
                return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }
        }
    }
}
