/*
 * Lets an HttpClient speak HTTP over a Unix domain socket at a given path. The handler's connect
 * callback opens a new socket to the stored endpoint for each connection and ignores the requested
 * host and port. The base URL only shapes the request text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SharedWebTransport
{
    public class UnixDomainSocketsConnectionFactory
    {
        private readonly EndPoint _endPoint;

        public UnixDomainSocketsConnectionFactory(EndPoint endPoint)
        {
            _endPoint = endPoint;
        }

        public static HttpClient CreateUDSHttpClient(string socketPath, string baseUrl)
        {
            var udsEndPoint = new UnixDomainSocketEndPoint(socketPath);
            var connectionFactory = new UnixDomainSocketsConnectionFactory(udsEndPoint);
            var handler = new SocketsHttpHandler()
            {
                ConnectCallback = connectionFactory.ConnectAsync
            };
            return new HttpClient(handler)
            {
                BaseAddress = new Uri(baseUrl)
            };
        }
        
        /// <summary>
        /// The context parameter is unused: every connection targets the same endpoint.
        /// </summary>
        private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext _,
            CancellationToken cancellationToken = default)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

            try
            {
                await socket.ConnectAsync(_endPoint, cancellationToken).ConfigureAwait(false);
                // Because the stream owns the socket, disposing the stream closes the socket when
                // the handler drops the connection.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // If connecting fails or is cancelled, the socket is closed here because no stream
                // exists to own it.
                socket.Dispose();
                throw;
            }
        }
    }
}
