using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace JaldeNo.Tests;

/// <summary>
/// A web server on 127.0.0.1 and a free port that serves Files by path (any other path is 404) and
/// records each request's Referer. A path containing "truncated" announces more bytes than it sends,
/// so the connection closes in the middle of the body.
/// </summary>
public sealed class TestWebServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public TestWebServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Run(HandleAsync);
        _app.StartAsync().GetAwaiter().GetResult();
        Port = new Uri(_app.Urls.First()).Port;
    }

    public int Port { get; }

    public Dictionary<string, string> Files { get; } = [];

    public ConcurrentDictionary<string, string> Referers { get; } = new();

    /// <summary>
    /// The URL of a path under a host name; the client of CreateClient sends it to this server.
    /// </summary>
    public string Url(string path, string host = "127.0.0.1") => $"http://{host}:{Port}{path}";

    /// <summary>
    /// A client that connects every host name to 127.0.0.1, so site pages are served locally.
    /// </summary>
    public HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        UseProxy = false,
        ConnectCallback = async (context, token) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            await socket.ConnectAsync(IPAddress.Loopback, context.DnsEndPoint.Port, token);
            return new NetworkStream(socket, ownsSocket: true);
        }
    });

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value!;
        Referers[path] = context.Request.Headers.Referer.ToString();
        if (!Files.TryGetValue(path, out var content))
        {
            context.Response.StatusCode = 404;
            return;
        }

        var body = Encoding.UTF8.GetBytes(content);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength = body.Length + (path.Contains("truncated") ? 100 : 0);
        await context.Response.Body.WriteAsync(body);
    }
}
