/*
 * Delegating handler that adds an x-auth-key header with the key given at construction to each
 * outgoing request. Responses pass through unchanged. It fits the handler chain that
 * HttpClientFactory accepts.
 */
using System.Net.Http;
using System.Threading;

namespace SharedWebTransport
{
    public sealed class XAuthKeyHandler : MessageProcessingHandler
    {
        private string _authKey;

        public XAuthKeyHandler(string authKey)
        {
            _authKey = authKey;
        }

        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // If the request already carries x-auth-key, Add appends a second value rather than
            // replacing the existing one.
            request.Headers.Add("x-auth-key", _authKey);
            return request;
        }

        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            return response;
        }
    }
}
