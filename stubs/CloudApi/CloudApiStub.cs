// Stand-in for the vendor's cloud API of RENVETRA NetWatch (api/v5), which TelsaRel.App.Services.CloudSyncService
// talks to. It listens on a loopback URL and keeps what installations send it: registrations (one club per licence
// text), heartbeats with their status counts, and uploaded config packages. It answers from that: the club id, the
// heartbeat's receipt, and the package assigned to an installation. Assigning is this stand-in's own call,
// POST api/v5/config/assign { "installationId": "...", "checksum": "<checksum of an uploaded package>" }.
// An installation that is unknown, or known with another token, is refused with HTTP 403.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelsaRel.Stubs.CloudApi;

public sealed record CloudInstallation(string ClubId, string InstallationId, string InstallationName, string InstallationMode, string InstallationToken, string AppVersion);

public sealed record CloudHeartbeat(
    DateTimeOffset ReceivedUtc, string InstallationId, int TotalDevices, int OnlineDevices, int WarningDevices,
    int CriticalDevices, int OfflineDevices, int ActiveIncidents, string SummaryJson);

public sealed record CloudPackage(DateTimeOffset ReceivedUtc, string InstallationId, string ConfigId, int RevisionNumber, string Checksum, string Comment, string PackageJson);

public sealed class CloudApiStub : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly ConcurrentDictionary<string, string> _clubsByLicence = new();
    private readonly ConcurrentDictionary<string, CloudInstallation> _installations = new();
    private readonly ConcurrentQueue<CloudHeartbeat> _heartbeats = new();
    private readonly ConcurrentQueue<CloudPackage> _packages = new();
    private readonly ConcurrentDictionary<string, string> _assignments = new();
    private readonly LoopbackHttpStub _http;

    private CloudApiStub(string url, TextWriter? log) => _http = new LoopbackHttpStub(url, (request, body) => Handle(request, body, log));

    public string Url => _http.Url;
    public IReadOnlyDictionary<string, CloudInstallation> Installations => _installations;
    public IReadOnlyList<CloudHeartbeat> Heartbeats => [.. _heartbeats];
    public IReadOnlyList<CloudPackage> Packages => [.. _packages];

    /// <summary>Starts listening on <paramref name="url"/> (a loopback prefix ending in '/'); each call is also written to <paramref name="log"/>.</summary>
    public static CloudApiStub Start(string url, TextWriter? log = null) => new(url, log);

    private (int, string) Handle(HttpListenerRequest request, string body, TextWriter? log)
    {
        var path = request.Url?.AbsolutePath.Trim('/') ?? "";
        var (status, reply) = Answer(request.HttpMethod, path, body);
        log?.WriteLine($"{DateTimeOffset.UtcNow:O} {request.HttpMethod} /{path} → {status}: {reply["message"]}");
        return (status, JsonSerializer.Serialize(reply, JsonOptions));
    }

    private (int Status, Dictionary<string, object?> Reply) Answer(string method, string path, string body)
    {
        if (method != "POST" || !path.StartsWith("api/v5/", StringComparison.Ordinal))
        {
            return Refuse(404, $"Нет такого адреса: {method} /{path}.");
        }

        Request request;
        try
        {
            request = JsonSerializer.Deserialize<Request>(body, JsonOptions) ?? new Request();
        }
        catch (JsonException)
        {
            return Refuse(400, "Запрос не разобран: ожидался JSON.");
        }

        if (path == "api/v5/installations/register")
        {
            return Register(request);
        }

        if (path == "api/v5/config/assign")
        {
            return Assign(request);
        }

        if (!_installations.TryGetValue(request.InstallationId, out var installation) || installation.InstallationToken != request.InstallationToken)
        {
            return Refuse(403, $"Установка «{request.InstallationId}» не зарегистрирована или её токен не совпадает.");
        }

        return path switch
        {
            "api/v5/heartbeat" => Heartbeat(request),
            "api/v5/config/upload" => Upload(request),
            "api/v5/config/sync" => Sync(request),
            _ => Refuse(404, $"Нет такого адреса: {method} /{path}.")
        };
    }

    private (int, Dictionary<string, object?>) Register(Request request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseText) || string.IsNullOrWhiteSpace(request.InstallationId) || string.IsNullOrWhiteSpace(request.InstallationToken))
        {
            return Refuse(400, "Для регистрации нужны текст лицензии, id установки и её токен.");
        }

        if (_installations.TryGetValue(request.InstallationId, out var known) && known.InstallationToken != request.InstallationToken)
        {
            return Refuse(403, $"Установка «{request.InstallationId}» уже зарегистрирована с другим токеном.");
        }

        var clubId = _clubsByLicence.GetOrAdd(request.LicenseText, _ => string.IsNullOrWhiteSpace(request.ClubId) ? $"club_{Guid.NewGuid():N}" : request.ClubId);
        _installations[request.InstallationId] = new CloudInstallation(
            clubId, request.InstallationId, request.InstallationName, request.InstallationMode, request.InstallationToken, request.AppVersion);
        return Ok($"Установка «{request.InstallationName}» зарегистрирована в клубе {clubId}.", ("clubId", clubId));
    }

    private (int, Dictionary<string, object?>) Heartbeat(Request request)
    {
        var now = DateTimeOffset.UtcNow;
        _heartbeats.Enqueue(new CloudHeartbeat(
            now, request.InstallationId, request.TotalDevices, request.OnlineDevices, request.WarningDevices,
            request.CriticalDevices, request.OfflineDevices, request.ActiveIncidents, request.SummaryJson));
        return Ok($"Heartbeat принят: устройств {request.TotalDevices}, в сети {request.OnlineDevices}, активных инцидентов {request.ActiveIncidents}.", ("serverUtc", now));
    }

    private (int, Dictionary<string, object?>) Upload(Request request)
    {
        if (string.IsNullOrWhiteSpace(request.Checksum) || string.IsNullOrWhiteSpace(request.PackageJson))
        {
            return Refuse(400, "Пакет конфигурации пуст или без контрольной суммы.");
        }

        _packages.Enqueue(new CloudPackage(
            DateTimeOffset.UtcNow, request.InstallationId, request.ConfigId, request.RevisionNumber, request.Checksum, request.Comment, request.PackageJson));
        return Ok($"Конфигурация {request.ConfigId} ред. {request.RevisionNumber} сохранена.");
    }

    // An assigned package goes back until the installation reports its checksum as its own.
    private (int, Dictionary<string, object?>) Sync(Request request) =>
        _assignments.TryGetValue(request.InstallationId, out var checksum)
        && !checksum.Equals(request.ConfigChecksum, StringComparison.OrdinalIgnoreCase)
        && FindPackage(checksum) is { } package
            ? Ok($"Назначена конфигурация {package.ConfigId} ред. {package.RevisionNumber}.", ("hasAssignment", true), ("packageJson", package.PackageJson))
            : Ok("Новых назначений нет.", ("hasAssignment", false), ("packageJson", ""));

    private (int, Dictionary<string, object?>) Assign(Request request)
    {
        if (!_installations.ContainsKey(request.InstallationId))
        {
            return Refuse(404, $"Установка «{request.InstallationId}» не зарегистрирована.");
        }

        if (FindPackage(request.Checksum) is not { } package)
        {
            return Refuse(404, $"Пакет с контрольной суммой «{request.Checksum}» не загружался.");
        }

        _assignments[request.InstallationId] = package.Checksum;
        return Ok($"Установке «{request.InstallationId}» назначена конфигурация {package.ConfigId} ред. {package.RevisionNumber}.");
    }

    private CloudPackage? FindPackage(string checksum) =>
        _packages.LastOrDefault(package => package.Checksum.Equals(checksum, StringComparison.OrdinalIgnoreCase));

    private static (int, Dictionary<string, object?>) Ok(string message, params (string Name, object? Value)[] fields)
    {
        var reply = new Dictionary<string, object?> { ["success"] = true, ["message"] = message };
        foreach (var (name, value) in fields)
        {
            reply[name] = value;
        }

        return (200, reply);
    }

    private static (int, Dictionary<string, object?>) Refuse(int status, string message) =>
        (status, new Dictionary<string, object?> { ["success"] = false, ["message"] = message });

    // The fields of the four calls (and of assign) that this stand-in keeps or checks.
    private sealed class Request
    {
        public string LicenseText { get; set; } = "";
        public string ClubId { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string InstallationName { get; set; } = "";
        public string InstallationMode { get; set; } = "";
        public string InstallationToken { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string ConfigId { get; set; } = "";
        public string ConfigChecksum { get; set; } = "";
        public int RevisionNumber { get; set; }
        public string Checksum { get; set; } = "";
        public string Comment { get; set; } = "";
        public string PackageJson { get; set; } = "";
        public int TotalDevices { get; set; }
        public int OnlineDevices { get; set; }
        public int WarningDevices { get; set; }
        public int CriticalDevices { get; set; }
        public int OfflineDevices { get; set; }
        public int ActiveIncidents { get; set; }
        public string SummaryJson { get; set; } = "";
    }

    public ValueTask DisposeAsync() => _http.DisposeAsync();
}
