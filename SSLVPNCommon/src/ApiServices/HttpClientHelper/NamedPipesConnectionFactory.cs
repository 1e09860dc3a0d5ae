/*
 * Builds an HttpClient that carries HTTP over a local named pipe instead of TCP. The static
 * factory method wraps a factory instance's ConnectAsync as the SocketsHttpHandler connect
 * callback. Each time the handler needs a new connection, it gets a freshly connected pipe stream
 * to the configured pipe name on the local machine. The connection context is ignored, so the
 * request host never chooses the endpoint.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNCommon.ApiServices.HttpClientHelper;

/// <summary>
/// Provides creation of HttpClient which uses Named Pipe for communication channel.
/// <para>
/// For more details about using Named Pipe for .NET Http communication, please reference:
/// <para>https://docs.microsoft.com/en-us/dotnet/core/compatibility/core-libraries/5.0/socketshttphandler-uses-named-pipes#override-namedpipeclientstream</para>
/// <para>https://github.com/dotnet/runtime/blob/main/src/libraries/System.Net.Http/tests/FunctionalTests/SocketsHttpHandlerTest.Connect.cs</para>
/// </para>
/// </summary>
public class NamedPipesConnectionFactory
{
    private readonly string pipeName;

    public NamedPipesConnectionFactory(string pipeName)
    {
        this.pipeName = pipeName;
    }

    public static HttpClient GetNamedPipeHttpClient(string namedPipeName, string baseUrl)
    {
        var namedPipesFactory = new NamedPipesConnectionFactory(namedPipeName);
        // UseProxy is turned off so the handler does not hand a proxy endpoint to the callback,
        // which would ignore it anyway.
        var httpMessageHandler = new SocketsHttpHandler
        {
            ConnectCallback = namedPipesFactory.ConnectAsync,
            UseProxy = false
        };
        var httpClient = new HttpClient(httpMessageHandler);
        // The base URL only shapes request URIs and the Host header; the transport always goes to
        // the pipe.
        httpClient.BaseAddress = new Uri(baseUrl);
        return httpClient;
    }

    public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext _,
        CancellationToken cancellationToken = default)
    {
        // Server name "." means the local machine. Identification lets the server learn the client
        // identity without impersonating it. Asynchronous makes the awaited connect and I/O truly
        // asynchronous.
        var clientStream = new NamedPipeClientStream(
            serverName: ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.WriteThrough | PipeOptions.Asynchronous,
            impersonationLevel: TokenImpersonationLevel.Identification);
        // On success the stream is handed to the handler, which owns it from then on. On failure
        // or cancellation it is disposed here so the pipe handle is not leaked, and the original
        // exception is rethrown.
        try
        {
            await clientStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return clientStream;
        }
        catch
        {
            clientStream.Dispose();
            throw;
        }
    }
}
