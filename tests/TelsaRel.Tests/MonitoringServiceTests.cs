using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.Service;
using TelsaRel.Stubs.Messaging;

namespace TelsaRel.Tests;

// The service's start in a data folder of its own (no licence there), and its Telegram poller against the stand-in
// with an engine built directly behind the licence check.
[CollectionDefinition(nameof(MonitoringServiceTests), DisableParallelization = true)]
[Collection(nameof(MonitoringServiceTests))]
public sealed class MonitoringServiceTests : IDisposable
{
    /// <summary>
    /// Keeps the caller's value so Dispose can restore it. The variable is process-wide, which is
    /// why this collection turns off parallel runs.
    /// </summary>
    private readonly string? _dataDirectory = Environment.GetEnvironmentVariable("TELSAREL_DATA_DIR");

    /// <summary>
    /// Each test gets a fresh data folder, so no licence file exists until a test writes one.
    /// </summary>
    public MonitoringServiceTests() => Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", TestData.NewDirectory());

    public void Dispose() => Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", _dataDirectory);

    [Theory]
    [InlineData(null, "Программа не активирована.")]
    [InlineData("это не лицензия", "")]
    public async Task Start_WithoutAValidLicence_RunsNoEngineAndSaysWhy(string? licence, string reason)
    {
        // A null licence means no file at all. Otherwise the text written is not a valid licence.
        if (licence is not null)
        {
            AppPaths.Ensure();
            await File.WriteAllTextAsync(AppPaths.LicensePath, licence);
        }

        using var worker = new MonitoringWorker();
        await worker.InitializeAsync();
        await worker.TickAsync();

        Assert.Null(worker.Engine);
        Assert.False(worker.LicenseState.IsValid);
        // An empty reason matches any message, so the next assert is what requires the
        // garbage-licence case to explain itself.
        Assert.Contains(reason, worker.LicenseState.Message);
        Assert.NotEmpty(worker.LicenseState.Message);
        Assert.NotNull(await new SqliteStorage(AppPaths.DatabasePath).LoadConfigAsync()); // the normalised config is saved
    }

    [Fact]
    public async Task Start_WhileTheDatabaseCannotBeRead_KeepsTheServiceUpAndStartsOnceItCan()
    {
        AppPaths.Ensure();
        // 4096 bytes of 'x' are not a SQLite file, so every open of the database fails.
        await File.WriteAllTextAsync(AppPaths.DatabasePath, new string('x', 4096));
        using var worker = new MonitoringWorker();
        await worker.StartAsync(CancellationToken.None);
        await Task.Delay(1000);
        // After a second of failures, the background loop must still be running rather than having
        // ended.
        Assert.False(worker.ExecuteTask!.IsCompleted);

        File.Delete(AppPaths.DatabasePath);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); // the pooled connections still hold the unreadable file
        // Waits up to 200 × 100 ms = 20 s for the licence state to leave its initial message.
        for (var waited = 0; waited < 200 && worker.LicenseState.Message == "Лицензия ещё не проверена."; waited++)
        {
            await Task.Delay(100);
        }

        await worker.StopAsync(CancellationToken.None);
        Assert.Contains("Программа не активирована.", worker.LicenseState.Message);
    }

    [Fact]
    public async Task Poller_AnswersTheConfiguredChat_RunsButtons_AndHandlesEachUpdateOnce()
    {
        using var bed = await NotificationTestBed.CreateAsync();
        await using var stub = MessagingStub.Start($"http://127.0.0.1:{NetworkCheckRunnerTests.FreeTcpPort()}/", NetworkCheckRunnerTests.FreeTcpPort());
        var settings = bed.Config.Notifications;
        (settings.TelegramEnabled, settings.TelegramChatId, settings.TelegramApiUrl) = (true, "42", stub.TelegramApiUrl);
        settings.TelegramBotTokenProtected = SecretProtector.Protect("123:token");

        stub.Telegram.PostUserMessage(42, "/status");
        // Chat 7 is not the configured chat, so its message must get no reply.
        stub.Telegram.PostUserMessage(7, "/status");
        stub.Telegram.PressButton(42, "ack:" + bed.IncidentId);
        stub.Telegram.PressButton(42, "mute:pc");
        using (var poller = new TelegramCommandPoller())
        {
            await poller.PollAsync(bed.Config, bed.Engine, bed.Storage, CancellationToken.None);
        }

        var sent = stub.Telegram.SentTo(42);
        // The three replies are /status and one for each button. Chat 7's /status adds nothing.
        Assert.Equal(3, sent.Count);
        Assert.Contains("Devices: 2", sent[0]);
        Assert.Empty(stub.Telegram.SentTo(7));
        Assert.Equal(IncidentState.Acknowledged, (await bed.StoredIncidentAsync())!.State);
        Assert.True(bed.Pc.IsMuted);
        // Each button press is answered exactly once.
        Assert.Equal(2, stub.Telegram.Calls.Count(call => call is { Method: "answerCallbackQuery", Status: 200 }));

        using (var restarted = new TelegramCommandPoller()) // reads the saved offset
        {
            // The four old updates must not be handled again, so only the new /status adds a
            // fourth reply.
            await restarted.PollAsync(bed.Config, bed.Engine, bed.Storage, CancellationToken.None);
            stub.Telegram.PostUserMessage(42, "/status");
            await restarted.PollAsync(bed.Config, bed.Engine, bed.Storage, CancellationToken.None);
        }

        Assert.Equal(4, stub.Telegram.SentTo(42).Count);
    }
}
