/*
 * Builds an HttpClient whose connections go to a Unix domain socket at a given path rather than a
 * TCP host. Each new connection the SocketsHttpHandler requests opens a fresh stream socket to the
 * stored endpoint, whatever the request URL says.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNCommon.ApiServices.HttpClientHelper;

public class UnixDomainSocketsConnectionFactory
{
    private readonly EndPoint endPoint;

    public UnixDomainSocketsConnectionFactory(EndPoint endPoint)
    {
        this.endPoint = endPoint;
    }

    public static HttpClient GetUDSHttpClient(string socketPath, string baseUrl)
    {
        var unixDomainSocketEndPoint = new UnixDomainSocketEndPoint(socketPath);
        var socketsFactory = new UnixDomainSocketsConnectionFactory(unixDomainSocketEndPoint);
        var httpMessageHandler = new SocketsHttpHandler { ConnectCallback = socketsFactory.ConnectAsync };
        var httpClient = new HttpClient(httpMessageHandler);
        httpClient.BaseAddress = new Uri(baseUrl);
        return httpClient;
    }

    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext _,
        CancellationToken cancellationToken = default)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            await socket.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
            // ownsSocket is true, so disposing the returned stream also closes the socket.
            return new NetworkStream(socket, true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
