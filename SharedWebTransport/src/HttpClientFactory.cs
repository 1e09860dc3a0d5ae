/*
 * Builds an HttpClient on a SocketsHttpHandler, optionally wrapped by caller-supplied delegating
 * handlers, with a fixed base address and no client-level timeout. If any step of the setup
 * throws, it disposes whatever was already built and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace SharedWebTransport
{
    public static class HttpClientFactory
    {
        public static HttpClient CreateHttpClient(
            string baseAddress,
            IReadOnlyCollection<DelegatingHandler> handlerChain = null)
        {
            HttpClient client = null;
            HttpMessageHandler rootHandler = null;
            try
            {
                // Pooled connections are retired after one minute of age or idleness; redirects
                // are not followed and cookies are not stored.
                rootHandler = new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(1),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
                    AllowAutoRedirect = false,
                    UseCookies = false
                };
                if (handlerChain != null)
                {
                    // Walking in reverse makes the first handler in the collection the outermost:
                    // for [A, B], B wraps the socket handler and then A wraps B, so requests pass
                    // A, then B, then the socket. Each handler's InnerHandler is overwritten.
                    foreach (var handler in handlerChain.Reverse())
                    {
                        handler.InnerHandler = rootHandler;
                        rootHandler = handler;
                    }
                }
                client = new HttpClient(rootHandler, disposeHandler: true)
                {
                    BaseAddress = new Uri(baseAddress)
                };
                client.DefaultRequestHeaders.ConnectionClose = false;
                // With an infinite timeout, a request ends only when it completes or its
                // cancellation token fires.
                client.Timeout = Timeout.InfiniteTimeSpan;
                return client;
            }
            catch
            {
                client?.Dispose();
                rootHandler?.Dispose();
                throw;
            }
        }
    }
}
