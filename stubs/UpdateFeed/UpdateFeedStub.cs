// Stand-in for the vendor's update feed of RENVETRA NetWatch, which UpdateCheckService reads. It listens on a loopback
// URL and keeps whatever an operator publishes: a POST or PUT to any path stores its body as the feed
// (e.g. { "version": "1.2.0", "url": "http://127.0.0.1:8791/NetWatchSetup-1.2.0.exe" }), a GET of that path serves it
// back as JSON (404 while nothing is published there). Every request is recorded.
using System.Collections.Concurrent;
using System.Net;

namespace TelsaRel.Stubs.UpdateFeed;

public sealed record UpdateFeedRequest(DateTimeOffset ReceivedUtc, string Method, string Path, string Body, int Status);

public sealed class UpdateFeedStub : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, string> _feeds = new();
    private readonly ConcurrentQueue<UpdateFeedRequest> _received = new();
    private readonly LoopbackHttpStub _http;

    private UpdateFeedStub(string url, TextWriter? log) => _http = new LoopbackHttpStub(url, (request, body) => Answer(request, body, log));

    public string Url => _http.Url;
    public IReadOnlyList<UpdateFeedRequest> Received => [.. _received];

    /// <summary>Starts listening on <paramref name="url"/> (a loopback prefix ending in '/'); each request is also written to <paramref name="log"/>.</summary>
    public static UpdateFeedStub Start(string url, TextWriter? log = null) => new(url, log);

    private (int, string) Answer(HttpListenerRequest request, string body, TextWriter? log)
    {
        var method = request.HttpMethod;
        var path = request.Url?.AbsolutePath ?? "/";
        var (status, reply) = method switch
        {
            "POST" or "PUT" => (200, _feeds[path] = body),
            "GET" when _feeds.TryGetValue(path, out var feed) => (200, feed),
            "GET" => (404, $"{{\"message\": \"По адресу {path} лента обновлений не опубликована.\"}}"),
            _ => (405, $"{{\"message\": \"Метод {method} не поддерживается: GET читает ленту, POST или PUT публикует.\"}}")
        };
        _received.Enqueue(new UpdateFeedRequest(DateTimeOffset.UtcNow, method, path, body, status));
        log?.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {method} {path} -> {status} {body}");
        return (status, reply);
    }

    public ValueTask DisposeAsync() => _http.DisposeAsync();
}
