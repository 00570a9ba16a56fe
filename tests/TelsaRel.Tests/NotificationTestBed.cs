/*
 * Gives the notification tests a MonitoringEngine on a new SQLite file, with its own
 * NetworkCheckRunner and an AlertRaised handler that keeps the latest alert. CreateAsync forces
 * checks on router until an alert must exist and asserts that it does, so every test starts with
 * an active incident. RunAsync sends commands as a named Telegram user, and Dispose stops the
 * engine before the runner it uses.
 */
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;

namespace TelsaRel.Tests;

// A real engine and storage on temporary files with two TCP-checked devices on 127.0.0.1: "router", whose port is
// closed, is forced down into one active incident with its alert; "pc" is left unchecked.
internal sealed class NotificationTestBed : IDisposable
{
    private readonly NetworkCheckRunner _runner = new();

    private NotificationTestBed(AppConfig config, SqliteStorage storage)
    {
        Config = config;
        Storage = storage;
        // The last argument invokes each posted action directly on the calling thread.
        Engine = new MonitoringEngine(config, storage, _runner, [], action => action());
        // Each raised alert overwrites the previous one, so Alert holds the latest.
        Engine.AlertRaised += alert => Alert = alert;
    }

    public AppConfig Config { get; }
    public SqliteStorage Storage { get; }
    public MonitoringEngine Engine { get; }
    public AlertNotification Alert { get; private set; } = null!;
    public string IncidentId => Alert.Incident.Id;
    public DeviceConfig Pc => Config.Devices[1];

    public static async Task<NotificationTestBed> CreateAsync()
    {
        var storage = new SqliteStorage(Path.Combine(TestData.NewDirectory(), "telsarel.db"));
        await storage.InitializeAsync();
        var config = new AppConfig { Devices = [Device("router"), Device("pc")] };
        var bed = new NotificationTestBed(config, storage);
        // Two forced checks on router; the assertion after them requires an alert by the end of
        // the second.
        await bed.Engine.ForceCheckAsync(bed.Engine.DeviceStates[0]);
        await bed.Engine.ForceCheckAsync(bed.Engine.DeviceStates[0]);
        Assert.NotNull(bed.Alert);
        return bed;
    }

    public Task<NotificationCommandResult> RunAsync(string command) =>
        NotificationCommandProcessor.ExecuteAsync(new NotificationCommandRequest { Channel = "Telegram", Actor = "Иван", Command = command }, Engine, Storage);

    public async Task<IncidentRecord?> StoredIncidentAsync() => (await Storage.LoadActiveIncidentsAsync()).SingleOrDefault(incident => incident.Id == IncidentId);

    private static DeviceConfig Device(string id) => new()
    {
        Id = id,
        Name = "Устройство " + id,
        Host = "127.0.0.1",
        Checks = [new CheckConfig { Id = id + "-tcp", Type = CheckType.Tcp, Port = NetworkCheckRunnerTests.FreeTcpPort(), TimeoutMs = 500, IntervalSec = 1, WarningAfter = 1, FailThreshold = 1, RecoveryThreshold = 1 }]
    };

    public void Dispose()
    {
        Engine.Dispose();
        _runner.Dispose();
    }
}
