using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.ViewModels;

namespace TelsaRel.Tests;

// Devices are TCP checks on 127.0.0.1: a port with a listener the test opens is up, a closed one is down.
// Thresholds of 1 make every run count, so the tests drive the engine with ForceCheckAsync.
public sealed class MonitoringEngineTests : IDisposable
{
    private readonly NetworkCheckRunner _runner = new();
    private readonly List<TcpListener> _listeners = [];
    private readonly ConcurrentQueue<AlertNotification> _alerts = new();
    private readonly ConcurrentQueue<EventLogEntry> _events = new();
    private SqliteStorage _storage = null!;
    private AppConfig _config = null!;

    public void Dispose()
    {
        _listeners.ForEach(listener => listener.Stop());
        _runner.Dispose();
    }

    [Fact]
    public async Task DeviceGoingDown_OpensOneIncidentWithOneAlert_AndRecoveryResolvesIt()
    {
        var port = NetworkCheckRunnerTests.FreeTcpPort();
        var engine = await CreateEngineAsync(Device("router", port));
        var router = engine.DeviceStates[0];

        await engine.ForceCheckAsync(router);
        await engine.ForceCheckAsync(router);

        Assert.Equal(DeviceStatus.Critical, router.Status); // a failed critical check with no ping is Critical
        var alert = Assert.Single(_alerts);
        Assert.False(alert.IsReminder);
        Assert.Matches("^INC-[0-9A-F]{8}$", alert.Incident.Id);
        Assert.Equal(router.ActiveIncidentId, alert.Incident.Id);
        Assert.Equal(alert.Incident.Id, Assert.Single(await _storage.LoadActiveIncidentsAsync()).Id);

        Open(port);
        await engine.ForceCheckAsync(router);

        Assert.Equal(DeviceStatus.Online, router.Status);
        Assert.Equal(IncidentState.Resolved, alert.Incident.State);
        Assert.NotNull(alert.Incident.RestoredAtUtc);
        Assert.Empty(router.ActiveIncidentId);
        Assert.Empty(await _storage.LoadActiveIncidentsAsync());
        Assert.Contains(_events, entry => entry.Level == EventLevel.Recovery && entry.DeviceName == router.Name && entry.DeviceId == router.Id);
        Assert.Single(_alerts);
        Assert.Equal(3, (await _storage.LoadUptimeAsync(DateTimeOffset.UtcNow.AddMinutes(-1)))["router"].TotalSamples);
    }

    [Fact]
    public async Task ChildOfADownParent_IsSuppressed_AndTheParentsIncidentNamesRootCauseAndAffectedDevices()
    {
        var engine = await CreateEngineAsync(
            Device("router", NetworkCheckRunnerTests.FreeTcpPort()),
            Device("server", NetworkCheckRunnerTests.FreeTcpPort(), "router"),
            Device("pc", NetworkCheckRunnerTests.FreeTcpPort(), "server"));
        var (router, server, pc) = (engine.DeviceStates[0], engine.DeviceStates[1], engine.DeviceStates[2]);

        await engine.ForceCheckAsync(pc); // checked before its parents: an incident of its own at first
        await engine.ForceCheckAsync(router);
        await engine.ForceCheckAsync(server);

        Assert.Equal(DeviceStatus.Critical, router.Status); // a failed critical check with no ping is Critical
        Assert.All(new[] { server, pc }, state =>
        {
            Assert.Equal(DeviceStatus.Suppressed, state.Status);
            Assert.True(state.DependencySuppressed);
            Assert.Contains(router.Name, state.StatusMessage);
        });
        var rootIncident = _alerts.Single(alert => alert.Device.Id == "router").Incident;
        Assert.Equal("router", rootIncident.RootCauseDeviceId);
        Assert.Equal(["pc", "server"], rootIncident.AffectedDeviceIds.Order());
        var pcIncident = _alerts.Single(alert => alert.Device.Id == "pc").Incident;
        Assert.Equal(IncidentState.Suppressed, pcIncident.State);
        Assert.True(pcIncident.SuppressedByDependency);
        Assert.Equal(router.Name, pcIncident.RootCauseDeviceName);
        Assert.Equal(2, _alerts.Count);
    }

    [Fact]
    public async Task Mute_IsPersistedLoggedAndLifted()
    {
        var port = Open(NetworkCheckRunnerTests.FreeTcpPort());
        var engine = await CreateEngineAsync(Device("router", port));
        var router = engine.DeviceStates[0];
        var changes = 0;
        engine.DeviceChanged += _ => changes++;
        await engine.ForceCheckAsync(router);

        await engine.SetMutedAsync(router, true, "Админ");
        Assert.Equal(DeviceStatus.Muted, router.Status);
        Assert.True((await StoredDeviceAsync()).IsMuted);
        Assert.Contains(_events, entry => entry.Message == "Устройство заглушено" && entry.Details.Contains("Админ"));

        await engine.SetMutedAsync(router, false, "Админ");
        Assert.Equal(DeviceStatus.Online, router.Status);
        Assert.False((await StoredDeviceAsync()).IsMuted);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task Maintenance_TimedManualAndOff()
    {
        var engine = await CreateEngineAsync(Device("router", Open(NetworkCheckRunnerTests.FreeTcpPort())));
        var router = engine.DeviceStates[0];
        await engine.ForceCheckAsync(router);

        await engine.SetMaintenanceAsync(router, TimeSpan.FromMinutes(15), "Админ");
        Assert.Equal(DeviceStatus.Maintenance, router.Status);
        var stored = await StoredDeviceAsync();
        Assert.False(stored.ManualMaintenance);
        Assert.InRange(stored.MaintenanceUntilUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        Assert.Equal("Админ", stored.MaintenanceBy);

        await engine.SetMaintenanceAsync(router, null, "Админ");
        stored = await StoredDeviceAsync();
        Assert.True(stored.ManualMaintenance);
        Assert.Null(stored.MaintenanceUntilUtc);
        Assert.Equal(DeviceStatus.Maintenance, router.Status);

        await engine.SetMaintenanceAsync(router, TimeSpan.Zero, "Админ");
        stored = await StoredDeviceAsync();
        Assert.False(stored.ManualMaintenance || stored.MaintenanceUntilUtc.HasValue);
        Assert.Equal(DeviceStatus.Online, router.Status);
        Assert.Equal(3, _events.Count(entry => entry.Message.StartsWith("Обслуживание")));
    }

    [Fact]
    public async Task RunningEngine_RemindsUntilAcknowledged_AndAcknowledgeMatchesAStoredCopyById()
    {
        var engine = await CreateEngineAsync(Device("router", NetworkCheckRunnerTests.FreeTcpPort()));
        _config.App.RepeatAlertMinutes = [1, 5];
        await engine.StartAsync();
        Assert.True(engine.IsRunning);

        await WaitForAsync(() => _alerts.Count == 1);
        var incident = _alerts.Single().Incident;
        incident.StartedAtUtc -= TimeSpan.FromMinutes(2);
        await WaitForAsync(() => _alerts.Count == 2);
        Assert.True(_alerts.Last().IsReminder);

        var copy = Assert.Single(await _storage.LoadActiveIncidentsAsync());
        await engine.AcknowledgeIncidentAsync(copy, "Оператор", "Еду в серверную");
        Assert.Equal(IncidentState.Acknowledged, incident.State);
        Assert.Equal("Еду в серверную", incident.AdminComment);
        Assert.Equal("Оператор", Assert.Single(await _storage.LoadActiveIncidentsAsync()).AcknowledgedBy);

        incident.StartedAtUtc -= TimeSpan.FromMinutes(10);
        await Task.Delay(600);
        await engine.StopAsync();
        Assert.False(engine.IsRunning);
        Assert.Equal(2, _alerts.Count);
    }

    [Fact]
    public async Task AssignmentWrittenToStorage_SurvivesTheEnginesNextSave()
    {
        var port = NetworkCheckRunnerTests.FreeTcpPort();
        var engine = await CreateEngineAsync(Device("router", port));
        await engine.ForceCheckAsync(engine.DeviceStates[0]);
        var copy = Assert.Single(await _storage.LoadActiveIncidentsAsync()); // as the incidents grid holds it after a refresh
        (copy.AcknowledgedBy, copy.AdminComment) = ("Иван", "Заменить кабель");
        copy.EventHistory.Add($"{DateTimeOffset.Now:g}: назначено (Иван)");
        await _storage.InsertOrUpdateIncidentAsync(copy);

        Open(port);
        await engine.ForceCheckAsync(engine.DeviceStates[0]);

        var resolved = Assert.Single(await _storage.LoadRecentIncidentsAsync(5));
        Assert.Equal(IncidentState.Resolved, resolved.State);
        Assert.Equal(("Иван", "Заменить кабель"), (resolved.AcknowledgedBy, resolved.AdminComment));
        Assert.Contains(copy.EventHistory.Last(), resolved.EventHistory);
    }

    [Fact]
    public async Task AcknowledgementWrittenToStorage_StopsTheReminders()
    {
        var engine = await CreateEngineAsync(Device("router", NetworkCheckRunnerTests.FreeTcpPort()));
        _config.App.RepeatAlertMinutes = [1];
        await engine.StartAsync();
        await WaitForAsync(() => _alerts.Count == 1);

        // the desktop's engine, built but not started while the service runs, accepts the incident
        var desktop = new MonitoringEngine(_config, _storage, _runner, await _storage.LoadActiveIncidentsAsync(), action => action());
        await desktop.AcknowledgeIncidentAsync(Assert.Single(await _storage.LoadActiveIncidentsAsync()), "Оператор", "");
        var incident = _alerts.Single().Incident;
        incident.StartedAtUtc -= TimeSpan.FromMinutes(2); // the reminder is due: the engine reads the acknowledgement instead
        await WaitForAsync(() => incident.State == IncidentState.Acknowledged);
        await engine.StopAsync();

        Assert.Single(_alerts);
        Assert.Equal("Оператор", incident.AcknowledgedBy);
    }

    [Fact]
    public async Task StoppedEngine_OpensNoIncidentOnRestore()
    {
        var engine = await CreateEngineAsync(Device("router", NetworkCheckRunnerTests.FreeTcpPort()));
        var router = engine.DeviceStates[0];
        await engine.SetMutedAsync(router, true, "Админ");
        await engine.ForceCheckAsync(router); // a failed result while muted: the samples the window restores on

        await engine.SetMutedAsync(router, false, "Админ");

        Assert.Equal(DeviceStatus.Critical, router.Status);
        Assert.False((await StoredDeviceAsync()).IsMuted);
        Assert.Contains(_events, entry => entry.Message == "Заглушение снято");
        Assert.Empty(await _storage.LoadActiveIncidentsAsync());
        Assert.Empty(_alerts);
    }

    [Fact]
    public async Task DeviceLeftOutOfTheConfig_HasItsIncidentResolved()
    {
        var engine = await CreateEngineAsync(Device("router", NetworkCheckRunnerTests.FreeTcpPort()));
        await engine.ForceCheckAsync(engine.DeviceStates[0]);
        _config.Devices.Clear(); // the device is deleted and the engine built anew

        var active = await _storage.LoadActiveIncidentsAsync();
        using var rebuilt = new MonitoringEngine(_config, _storage, _runner, active, action => action());

        await WaitForAsync(() => active[0].State == IncidentState.Resolved);
        Assert.Empty(await _storage.LoadActiveIncidentsAsync());
        Assert.Contains(await _storage.LoadRecentEventsAsync(5), entry => entry.Level == EventLevel.Recovery && entry.DeviceId == "router");
    }

    private async Task<MonitoringEngine> CreateEngineAsync(params DeviceConfig[] devices)
    {
        _storage = new SqliteStorage(Path.Combine(TestData.NewDirectory(), "telsarel.db"));
        await _storage.InitializeAsync();
        _config = new AppConfig { Devices = [.. devices] };
        var engine = new MonitoringEngine(_config, _storage, _runner, [], action => action());
        engine.AlertRaised += _alerts.Enqueue;
        engine.EventAdded += _events.Enqueue;
        return engine;
    }

    private static DeviceConfig Device(string id, int port, params string[] dependsOn) => new()
    {
        Id = id,
        Name = "Устройство " + id,
        Host = "127.0.0.1",
        DependsOn = [.. dependsOn],
        Checks = [new CheckConfig { Id = id + "-tcp", Type = CheckType.Tcp, Port = port, TimeoutMs = 3000, IntervalSec = 1, WarningAfter = 1, FailThreshold = 1, RecoveryThreshold = 1 }]
    };

    private int Open(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listeners.Add(listener);
        return port;
    }

    private async Task<DeviceConfig> StoredDeviceAsync() => (await _storage.LoadConfigAsync())!.Devices.Single();

    private static async Task WaitForAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "the engine did not get there in 5 s");
            await Task.Delay(50);
        }
    }
}
