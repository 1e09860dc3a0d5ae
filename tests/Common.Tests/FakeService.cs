/*
 * Hosts a minimal Kestrel app on a new Unix socket in the temp folder and builds an
 * HttpClientHelper that reaches it. The constructor starts the server before creating the client.
 * Tests then chain Reply calls to queue answers, call the service under test, and read Requests.
 * DisposeAsync stops the app.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SharedLogging;
using SSLVPNCommon.ApiServices.HttpClientHelper;

namespace Common.Tests;

/// <summary>
/// A listener on a Unix socket that records each request and answers with the next queued reply,
/// and 404 once the queue is empty.
/// </summary>
public sealed class FakeService : IAsyncDisposable
{
    public record Request(string Method, string Path, string Body);

    private readonly WebApplication _app;
    private readonly Queue<(int Status, string Body)> _replies = new();
    public List<Request> Requests { get; } = [];
    public HttpClientHelper Client { get; }

    public FakeService()
    {
        // A fresh GUID per instance keeps tests that run at once from sharing a socket file.
        var socketPath = Path.Combine(Path.GetTempPath(), $"fake-service-{Guid.NewGuid():N}.sock");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(options => options.ListenUnixSocket(socketPath));
        _app = builder.Build();
        _app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
            lock (Requests)
                Requests.Add(new Request(context.Request.Method, context.Request.Path + context.Request.QueryString, body));
            // Replies are dequeued in arrival order. Once none are left, each request gets 404
            // with an empty body.
            var (status, reply) = _replies.TryDequeue(out var next) ? next : (404, "");
            context.Response.StatusCode = status;
            await context.Response.WriteAsync(reply);
        });
        // The server start blocks so the socket is listening before any test sends a request.
        _app.StartAsync().GetAwaiter().GetResult();
        Client = new HttpClientHelper(
            UnixDomainSocketsConnectionFactory.GetUDSHttpClient(socketPath, SSLVPNCommon.Configuration.Configuration.GetBaseUrl()),
            new LogManager());
    }

    /// <summary>
    /// Returns this so replies can be chained in the order they will be served.
    /// </summary>
    public FakeService Reply(int status, string body = "")
    {
        _replies.Enqueue((status, body));
        return this;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
