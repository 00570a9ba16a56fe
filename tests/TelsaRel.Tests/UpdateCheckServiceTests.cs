/*
 * Tests the update check against a local feed stub that each test can fill with its own JSON. Each
 * test publishes a feed by POSTing it to the stub, calls CheckAsync on the stub's URL, then checks
 * the result or the exception message. The stub listens on a free local port and, with the
 * service, is disposed after every test.
 */
using System.Text;
using TelsaRel.App.Services;
using TelsaRel.Stubs.UpdateFeed;

namespace TelsaRel.Tests;

public sealed class UpdateCheckServiceTests : IAsyncDisposable
{
    /// <summary>
    /// NetworkCheckRunnerTests.FreeTcpPort supplies the port, so a stub can start without clashing
    /// with other listeners.
    /// </summary>
    private readonly UpdateFeedStub _feed = UpdateFeedStub.Start($"http://127.0.0.1:{NetworkCheckRunnerTests.FreeTcpPort()}/");
    private readonly UpdateCheckService _service = new();

    // The library's assembly version is 1.0.0.0.
    [Theory]
    [InlineData("1.0.0.1", true)]
    [InlineData("1.0", false)]
    public async Task SaysWhetherTheFeedVersionIsNewer(string version, bool newer)
    {
        // The doubled braces in the interpolated string come out as single braces, so the stub
        // gets a plain JSON object with version and url.
        await PublishAsync($"{{\"version\": \"{version}\", \"url\": \"http://127.0.0.1/NetWatchSetup-{version}.exe\"}}");

        var result = await _service.CheckAsync(_feed.Url + "feed.json");

        Assert.Equal(newer, result.IsUpdateAvailable);
        // When no newer version is reported, Url is expected to be empty rather than the feed's
        // url.
        Assert.Equal(newer ? $"http://127.0.0.1/NetWatchSetup-{version}.exe" : "", result.Url);
        Assert.StartsWith(newer ? $"Доступна новая версия {version}" : "Установлена последняя версия 1.0.0", result.Message);
    }

    /// <summary>
    /// Covers four cases: nothing published, text that is not JSON, a version that is not a number,
    /// and a feed with no url.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("это не JSON")]
    [InlineData("{\"version\": \"скоро\", \"url\": \"http://127.0.0.1/setup.exe\"}")]
    [InlineData("{\"version\": \"2.0\"}")]
    public async Task UnpublishedOrMalformedFeed_FailsWithAMessage(string? feed)
    {
        // A null case publishes nothing, so the stub has no feed to return.
        if (feed is not null)
        {
            await PublishAsync(feed);
        }

        // Whatever the failure, the service is expected to throw InvalidOperationException naming
        // the feed URL.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CheckAsync(_feed.Url + "feed.json"));

        Assert.Contains(_feed.Url + "feed.json", error.Message);
    }

    [Fact]
    public async Task UnreachableFeed_FailsWithAMessage()
    {
        // A newly found free port has no listener, so the request cannot connect.
        var url = $"http://127.0.0.1:{NetworkCheckRunnerTests.FreeTcpPort()}/feed.json";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CheckAsync(url));

        Assert.StartsWith($"Не удалось прочитать ленту обновлений {url}", error.Message);
    }

    private async Task PublishAsync(string feed)
    {
        // EnsureSuccessStatusCode makes the test stop here if the stub refuses the feed.
        using var http = new HttpClient();
        (await http.PostAsync(_feed.Url + "feed.json", new StringContent(feed, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        _service.Dispose();
        await _feed.DisposeAsync();
    }
}
