/*
 * Checks that the HttpClient built for unix domain sockets sends its request over the socket file.
 * A raw socket listener on a temporary path plays the server. It collects the request headers,
 * answers with a fixed JSON body and returns what it received. The test then checks both the body
 * the client got and the request line the listener saw.
 */
using System.Net.Sockets;
using System.Text;
using SharedWebTransport;

namespace Shared.Tests;

public class UnixSocketTransportTests
{
    [Fact]
    public async Task RequestGoesOverTheUnixSocketToTheListener()
    {
        // A unique file name keeps this socket apart from other runs.
        var socketPath = Path.Combine(Path.GetTempPath(), $"transport-{Guid.NewGuid():N}.sock");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen();

        var server = Task.Run(async () =>
        {
            using var connection = await listener.AcceptAsync();
            var buffer = new byte[4096];
            var request = new StringBuilder();
            // Receives until the blank line that ends the HTTP headers; a GET carries no body, so
            // the request is complete there.
            while (!request.ToString().Contains("\r\n\r\n"))
                request.Append(Encoding.ASCII.GetString(buffer, 0, await connection.ReceiveAsync(buffer)));
            const string body = "{\"state\":\"up\"}";
            await connection.SendAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            return request.ToString();
        });

        // The trailing slash in the base address makes the relative "status" resolve to
        // "/v1.0.0/status".
        using var client = UnixDomainSocketsConnectionFactory.CreateUDSHttpClient(socketPath, "http://localhost/v1.0.0/");
        var answer = await client.GetStringAsync("status");

        Assert.Equal("{\"state\":\"up\"}", answer);
        // The listener must have received the request line with the full versioned path.
        Assert.StartsWith("GET /v1.0.0/status HTTP/1.1", await server);
        File.Delete(socketPath);
    }
}
