/*
 * Checks an HTTP update feed. CheckAsync first validates the feed address, then downloads the feed
 * and deserializes it. It then checks the feed's version and download address and compares that
 * version with the version of the assembly holding this class. A cancellation requested by the
 * caller escapes unwrapped. One HttpClient serves every call for the instance's lifetime and is
 * released by Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Serilog;

namespace TelsaRel.App.Services;

/// <summary>
/// Url is the feed's download address only when IsUpdateAvailable is true, and empty otherwise.
/// </summary>
public sealed record UpdateCheckResult(bool IsUpdateAvailable, string Message, string Url);

/// <summary>
/// Reads the update feed, a JSON object { "version": "1.2.0", "url": "download address" }, and compares its version
/// with this assembly's. An unreachable or malformed feed throws an InvalidOperationException with a Russian message.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so the feed's "version" and "url" bind
    /// to Version and Url.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new();

    public async Task<UpdateCheckResult> CheckAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("Укажите адрес проверки обновлений (http или https).");
        }

        UpdateFeed? feed;
        try
        {
            feed = JsonSerializer.Deserialize<UpdateFeed>(await _http.GetStringAsync(uri, cancellationToken), JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // An HttpClient timeout arrives as a TaskCanceledException while the caller's token is
            // still uncancelled, so the filter reports it like a network failure.
            Log.Warning(ex, "Update feed {Url} could not be read", url);
            throw new InvalidOperationException($"Не удалось прочитать ленту обновлений {url}: {ex.Message}", ex);
        }

        // feed?.Version covers a body of JSON null, and feed.Url is read only after the version
        // parsed, so feed is non-null there; "v1.2" fails to parse, "1.2" succeeds.
        if (!Version.TryParse(feed?.Version, out var latest) || !Uri.TryCreate(feed.Url, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException($"Лента обновлений {url} не содержит версии и адреса загрузки.");
        }

        var current = typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        // Both sides are padded because Version ranks 1.2 (Build -1) below 1.2.0, so a feed
        // "1.2.0" against an unpadded 1.2 would otherwise look newer.
        return Full(latest) > Full(current)
            ? new UpdateCheckResult(true, $"Доступна новая версия {latest} (установлена {current.ToString(3)}).", feed.Url)
            : new UpdateCheckResult(false, $"Установлена последняя версия {current.ToString(3)}.", "");
    }

    public void Dispose() => _http.Dispose();

    // "1.2" and "1.2.0.0" are the same version.
    private static Version Full(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private sealed record UpdateFeed(string? Version, string? Url);
}
