// Stand-in for the vendor's licence server of RENVETRA NetWatch. The real server issues licences signed with the
// vendor's key and re-checks them; that key is not in these sources, so this one never issues anything. It
// listens on a loopback URL, records every request it is sent (passwords masked), and refuses both the account login
// (POST api/v1/license/login) and the online check (POST api/v1/license/check) in the JSON form that
// TelsaRel.Licensing.LicenseService reads: { "success": false, "message": "..." }.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelsaRel.Stubs.LicenseServer;

public sealed record LicenseServerRequest(DateTimeOffset ReceivedUtc, string Method, string Path, string Body, int Status, string Reply);

public sealed class LicenseServerStub : IAsyncDisposable
{
    private const string Unavailable = "сервер лицензий недоступен в этой установке.";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly ConcurrentQueue<LicenseServerRequest> _received = new();
    private readonly LoopbackHttpStub _http;

    private LicenseServerStub(string url, TextWriter? log) => _http = new LoopbackHttpStub(url, (request, body) => Handle(request, body, log));

    public string Url => _http.Url;
    public IReadOnlyList<LicenseServerRequest> Received => [.. _received];

    /// <summary>Starts listening on <paramref name="url"/> (a loopback prefix ending in '/'); each request is also written to <paramref name="log"/>.</summary>
    public static LicenseServerStub Start(string url, TextWriter? log = null) => new(url, log);

    private (int, string) Handle(HttpListenerRequest request, string body, TextWriter? log)
    {
        var path = request.Url?.AbsolutePath.Trim('/') ?? "";
        var (status, message) = Answer(request.HttpMethod, path, body);
        var recorded = Regex.Replace(body, "(\"password\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"", "$1\"***\"", RegexOptions.IgnoreCase);
        var received = new LicenseServerRequest(DateTimeOffset.UtcNow, request.HttpMethod, path, recorded, status, message);
        _received.Enqueue(received);
        log?.WriteLine(JsonSerializer.Serialize(received, JsonOptions));
        return (status, JsonSerializer.Serialize(new { Success = false, Message = message }, JsonOptions));
    }

    // Always a refusal; what it names comes from the request.
    private static (int Status, string Message) Answer(string method, string path, string body)
    {
        if (method != "POST" || path is not ("api/v1/license/login" or "api/v1/license/check"))
        {
            return (404, $"Нет такого адреса: {method} /{path}.");
        }

        JsonElement root;
        try
        {
            root = JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            return (400, "Запрос не разобран: ожидался JSON.");
        }

        return path.EndsWith("login", StringComparison.Ordinal)
            ? (200, $"Лицензия для {Text(root, "email")} не выдана: {Unavailable}")
            : (200, $"Лицензия клуба «{Text(root, "activation", "clubName")}» не подтверждена: {Unavailable}");
    }

    private static string Text(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
            {
                return "?";
            }
        }

        return element.ValueKind == JsonValueKind.String ? element.GetString()! : "?";
    }

    public ValueTask DisposeAsync() => _http.DisposeAsync();
}
