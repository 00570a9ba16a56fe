// Stand-in for the vendor's update feed of RENVETRA NetWatch, which UpdateCheckService reads. It listens on a loopback
// URL and keeps whatever an operator publishes: a POST or PUT to any path stores its body as the feed
// (e.g. { "version": "1.2.0", "url": "http://127.0.0.1:8791/NetWatchSetup-1.2.0.exe" }), a GET of that path serves it
// back as JSON (404 while nothing is published there). Every request is recorded.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace TelsaRel.Stubs.UpdateFeed;

public sealed record UpdateFeedRequest(DateTimeOffset ReceivedUtc, string Method, string Path, string Body, int Status);

public sealed class UpdateFeedStub : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _feeds = new();
    private readonly ConcurrentQueue<UpdateFeedRequest> _received = new();
    private readonly TextWriter? _log;
    private readonly Task _loop;

    private UpdateFeedStub(string url, TextWriter? log)
    {
        Url = url;
        _log = log;
        _listener.Prefixes.Add(url);
        _listener.Start();
        _loop = ListenAsync();
    }

    public string Url { get; }
    public IReadOnlyList<UpdateFeedRequest> Received => [.. _received];

    /// <summary>Starts listening on <paramref name="url"/> (a loopback prefix ending in '/'); each request is also written to <paramref name="log"/>.</summary>
    public static UpdateFeedStub Start(string url, TextWriter? log = null) => new(url, log);

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            await HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        var method = context.Request.HttpMethod;
        var path = context.Request.Url?.AbsolutePath ?? "/";
        var (status, reply) = method switch
        {
            "POST" or "PUT" => (200, _feeds[path] = body),
            "GET" when _feeds.TryGetValue(path, out var feed) => (200, feed),
            "GET" => (404, $"{{\"message\": \"По адресу {path} лента обновлений не опубликована.\"}}"),
            _ => (405, $"{{\"message\": \"Метод {method} не поддерживается: GET читает ленту, POST или PUT публикует.\"}}")
        };
        _received.Enqueue(new UpdateFeedRequest(DateTimeOffset.UtcNow, method, path, body, status));
        _log?.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {method} {path} -> {status} {body}");

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        context.Response.Close();
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop;
    }
}
