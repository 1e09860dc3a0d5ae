/*
 * Lets an HttpClient speak HTTP over a named pipe on the local machine. The handler's connect
 * callback opens a new pipe client stream for each connection instead of a TCP socket. The base
 * URL then only supplies the request's address text, not where the bytes go.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SharedWebTransport
{
    public class NamedPipesConnectionFactory
    {
        private string _pipeName;

        public NamedPipesConnectionFactory(string pipeName)
        {
            _pipeName = pipeName;
        }

        public static HttpClient CreateNamedPipeHttpClient(string namedPipeName, string baseUrl)
        {
            var namedPipesConnectionFactory = new NamedPipesConnectionFactory(namedPipeName);
            var handler = new SocketsHttpHandler()
            {
                ConnectCallback = namedPipesConnectionFactory.ConnectAsync,
                UseProxy = false
            };
            return new HttpClient(handler)
            {
                BaseAddress = new Uri(baseUrl)
            };
        }

        public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken = default)
        {
            // Server "." means the local machine; Identification lets the pipe server learn the
            // caller's identity but not act as the caller.
            var clientStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);

            try
            {
                await clientStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
                return clientStream;
            }
            catch
            {
                // The stream is disposed if connecting fails or is cancelled, because the handler
                // never receives it.
                clientStream.Dispose();
                throw;
            }
        }
    }
}
