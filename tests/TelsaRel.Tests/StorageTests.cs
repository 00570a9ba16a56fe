/*
 * Runs SqliteStorage against a new database file per test and checks that each kind of record
 * survives a write and a read. This covers config and its versions, incidents, events,
 * notification deliveries, check samples with their uptime, latest results and latency series,
 * retention cleanup, and discovery data. Recent-item reads return newest first, limited by a
 * count. The discovery test inserts scan and device rows with raw SQL through a SqliteConnection,
 * serializing with the storage's JSON options, then reads them back through the storage.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;

namespace TelsaRel.Tests;

public sealed class StorageTests
{
    /// <summary>
    /// Captured once, so every timestamp is an offset from the same instant and equality checks are
    /// exact.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task Config_IsNullAtFirstThenRoundTrips_AndVersionsComeNewestFirst()
    {
        var storage = await NewStorageAsync();
        // With no config saved yet, the result is null rather than a default config.
        Assert.Null(await storage.LoadConfigAsync());

        var config = DefaultConfigFactory.Create();
        config.App.ClubName = "Клуб на Ленина";
        await storage.SaveConfigAsync(config);
        // Saving twice overwrites the same config, and the round trip is compared as serialized
        // JSON.
        await storage.SaveConfigAsync(config);
        Assert.Equal(JsonConfigSerializer.Serialize(config), JsonConfigSerializer.Serialize((await storage.LoadConfigAsync())!));

        foreach (var revision in new[] { 1, 2, 3 })
        {
            // Versions are stored apart from the current config. Reading two of the three
            // revisions returns 3 then 2.
            await storage.SaveConfigVersionAsync(new ConfigPackage { RevisionNumber = revision, Config = config });
        }

        var versions = await storage.LoadRecentConfigVersionsAsync(2);
        Assert.Equal([3, 2], versions.Select(version => version.RevisionNumber));
        Assert.Equal("Клуб на Ленина", versions[0].Config.App.ClubName);
    }

    [Fact]
    public async Task Incidents_KeepTheirLists_AndOnlyUnresolvedOnesAreActive()
    {
        var storage = await NewStorageAsync();
        var active = new IncidentRecord
        {
            Id = "inc-router",
            DeviceName = "Основной роутер",
            State = IncidentState.Active,
            StartedAtUtc = Now.AddMinutes(-5),
            AffectedDeviceIds = ["router", "pc-01"],
            EventHistory = ["упал"]
        };
        var resolved = new IncidentRecord { Id = "inc-cam", State = IncidentState.Resolved, StartedAtUtc = Now.AddHours(-1), RestoredAtUtc = Now };
        await storage.InsertOrUpdateIncidentAsync(active);
        await storage.InsertOrUpdateIncidentAsync(resolved);
        // The same Id is written again after a change, so it updates the row instead of adding
        // one.
        active.State = IncidentState.Acknowledged;
        active.EventHistory.Add("принят");
        await storage.InsertOrUpdateIncidentAsync(active);

        // The resolved incident is left out, while Acknowledged still counts as active.
        var loaded = Assert.Single(await storage.LoadActiveIncidentsAsync());
        Assert.Equal(IncidentState.Acknowledged, loaded.State);
        Assert.Equal(["router", "pc-01"], loaded.AffectedDeviceIds);
        Assert.Equal(["упал", "принят"], loaded.EventHistory);
        Assert.Equal(active.StartedAtUtc, loaded.StartedAtUtc);
        // Recent incidents include resolved ones. The router incident, started 5 minutes ago,
        // comes before the one started an hour ago.
        Assert.Equal(["inc-router", "inc-cam"], (await storage.LoadRecentIncidentsAsync(10)).Select(incident => incident.Id));
    }

    [Fact]
    public async Task EventsAndDeliveries_AreReadNewestFirst_AndAnEventWithoutTimeIsStampedNow()
    {
        var storage = await NewStorageAsync();
        await storage.AddEventAsync(new EventLogEntry { TimestampUtc = Now.AddHours(-1), Level = EventLevel.Critical, Message = "Роутер недоступен" });
        // With no timestamp this entry is stamped at write time, so it sorts ahead of the hour-old
        // event.
        await storage.AddEventAsync(new EventLogEntry { Level = EventLevel.Recovery, Message = "Роутер снова в сети" });
        await storage.AddNotificationDeliveryAsync(new NotificationDeliveryRecord { TimestampUtc = Now.AddMinutes(-2), Channel = "Telegram", Success = true });
        // Success is left false here, and limit 1 returns this newer delivery.
        await storage.AddNotificationDeliveryAsync(new NotificationDeliveryRecord { TimestampUtc = Now.AddMinutes(-1), Channel = "Email", Message = "SMTP отказал" });

        var events = await storage.LoadRecentEventsAsync(int.MaxValue);
        Assert.Equal(["Роутер снова в сети", "Роутер недоступен"], events.Select(entry => entry.Message));
        Assert.InRange(events[0].TimestampUtc, Now, DateTimeOffset.UtcNow);
        Assert.Equal(EventLevel.Critical, events[1].Level);

        var delivery = Assert.Single(await storage.LoadRecentNotificationDeliveriesAsync(1));
        Assert.Equal(("Email", false, "SMTP отказал"), (delivery.Channel, delivery.Success, delivery.Message));
    }

    [Fact]
    public async Task Samples_GiveUptimePerDevice_LatestResultPerCheck_AndALatencySeries()
    {
        var storage = await NewStorageAsync();
        await storage.AddCheckSampleAsync("router", "router-ping", Now.AddMinutes(-20), CheckResult.Failure("нет ответа"));
        await storage.AddCheckSampleAsync("router", "router-ping", Now.AddMinutes(-9), CheckResult.Success(10));
        await storage.AddCheckSampleAsync("router", "router-ping", Now.AddMinutes(-8), CheckResult.Warning(20, "медленно"));
        await storage.AddCheckSampleAsync("router", "router-ping", Now.AddMinutes(-1), CheckResult.Success(40));
        await storage.AddCheckSampleAsync("router", "router-http", Now.AddSeconds(-30), CheckResult.Failure("таймаут"));
        await storage.AddCheckSampleAsync("switch", "switch-ping", Now.AddMinutes(-2), CheckResult.Success(3));
        // The window starts 10 minutes ago, so the 20-minute-old failure is excluded.
        var from = Now.AddMinutes(-10);

        var uptime = await storage.LoadUptimeAsync(from);
        // In the window router has 4 samples: success, warning, success and failure. The warning
        // counts as up, giving 3/4 = 75%. Switch has 1/1 = 100%.
        Assert.Equal(new UptimeSummary(4, 3), uptime["router"]);
        Assert.Equal(75, uptime["router"].UptimePercent);
        Assert.Equal(100, uptime["switch"].UptimePercent);

        var latest = await storage.LoadLatestSamplesAsync(from);
        Assert.Equal(new CheckSample(Now.AddMinutes(-1), true, "Online", 40, "Проверка успешна"), latest["router-ping"]);
        // A failed sample stores no latency, status Offline and the failure text; a success keeps
        // its default message.
        Assert.Equal(new CheckSample(Now.AddSeconds(-30), false, "Offline", null, "таймаут"), latest["router-http"]);
        // Keyed by check id: router-ping, router-http and switch-ping.
        Assert.Equal(3, latest.Count);

        var series = await storage.LoadLatencySeriesAsync("router", from, maxPoints: 2);
        // maxPoints 2 folds the three ping samples into two points. The first takes the -9 min
        // time with latencies 10 and 20 averaged to 15, and its flag is true because it holds the
        // warning sample. The second is the 40 ms sample at -1 min, with the flag false.
        Assert.Equal([new LatencyPoint(Now.AddMinutes(-9), 15, true), new LatencyPoint(Now.AddMinutes(-1), 40, false)], series);
    }

    [Fact]
    public async Task Cleanup_KeepsSamplesEventsAndDeliveriesNewerThanTheRetention()
    {
        var storage = await NewStorageAsync();
        foreach (var time in new[] { Now.AddDays(-40), Now.AddDays(-1) })
        {
            await storage.AddCheckSampleAsync("router", "router-ping", time, CheckResult.Success(5));
            await storage.AddEventAsync(new EventLogEntry { TimestampUtc = time, Message = "событие" });
            await storage.AddNotificationDeliveryAsync(new NotificationDeliveryRecord { TimestampUtc = time, Channel = "Telegram" });
        }

        // A 30-day retention drops the 40-day-old rows and keeps the 1-day-old ones for samples,
        // events and deliveries.
        await storage.CleanupAsync(30);

        // A MinValue window counts every remaining sample.
        Assert.Equal(1, (await storage.LoadUptimeAsync(DateTimeOffset.MinValue))["router"].TotalSamples);
        Assert.Equal(Now.AddDays(-1), Assert.Single(await storage.LoadRecentEventsAsync(int.MaxValue)).TimestampUtc);
        Assert.Equal(Now.AddDays(-1), Assert.Single(await storage.LoadRecentNotificationDeliveriesAsync(10)).TimestampUtc);
    }

    [Fact]
    public async Task Discovery_ScansDevicesKnownDevicesIgnoreRulesAndEventsRoundTrip()
    {
        var path = Path.Combine(TestData.NewDirectory(), "netwatch.db");
        var storage = new SqliteStorage(path);
        await storage.InitializeAsync();
        // The scanner that writes scans and found devices comes with the discovery issue; here they are written directly.
        await using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            await connection.OpenAsync();
            // The time column holds UtcTicks, so scan-2, stamped now, is the newer scan.
            await ExecuteAsync(connection, "INSERT INTO discovery_scans VALUES ($id, $time, $data)", ("$id", "scan-1"), ("$time", Now.AddHours(-1).UtcTicks),
                ("$data", ToJson(new DiscoveryScanResult { ScanId = "scan-1", FoundDeviceCount = 1 })));
            await ExecuteAsync(connection, "INSERT INTO discovery_scans VALUES ($id, $time, $data)", ("$id", "scan-2"), ("$time", Now.UtcTicks),
                ("$data", ToJson(new DiscoveryScanResult { ScanId = "scan-2", CompletedAtUtc = Now, FoundDeviceCount = 2, NewDeviceCount = 1 })));
            await ExecuteAsync(connection, "INSERT INTO discovered_devices VALUES ($id, $scan, $data)", ("$id", "dev-1"), ("$scan", "scan-2"),
                ("$data", ToJson(new DiscoveredDevice { Id = "dev-1", IpAddress = "192.168.1.20", OpenPorts = [80, 554] })));
        }

        // Limit 1 returns only the newest scan, scan-2.
        var scan = Assert.Single(await storage.LoadRecentDiscoveryScanResultsAsync(1));
        Assert.Equal(("scan-2", 2, 1), (scan.ScanId, scan.FoundDeviceCount, scan.NewDeviceCount));
        // The status change is written to the stored device and seen when devices are read by scan
        // id.
        await storage.UpdateDiscoveredDeviceStatusAsync("dev-1", DiscoveryMonitoringStatus.Ignored);
        var device = Assert.Single(await storage.LoadDiscoveredDevicesAsync("scan-2"));
        Assert.Equal(("192.168.1.20", DiscoveryMonitoringStatus.Ignored), (device.IpAddress, device.StatusInMonitoring));
        Assert.Equal([80, 554], device.OpenPorts);

        var known = new KnownNetworkDevice { Id = "mac_AABBCC", CurrentIpAddress = "192.168.1.20", IpHistory = ["192.168.1.20"] };
        await storage.UpsertKnownNetworkDeviceAsync(known);
        known.LastIpAddress = known.CurrentIpAddress;
        known.CurrentIpAddress = "192.168.1.21";
        known.IpHistory.Add("192.168.1.21");
        // An upsert with the same Id replaces the row, leaving one device with both addresses in
        // its history.
        await storage.UpsertKnownNetworkDeviceAsync(known);
        var loadedKnown = Assert.Single(await storage.LoadKnownNetworkDevicesAsync());
        Assert.Equal(("192.168.1.21", "192.168.1.20"), (loadedKnown.CurrentIpAddress, loadedKnown.LastIpAddress));
        Assert.Equal(["192.168.1.20", "192.168.1.21"], loadedKnown.IpHistory);

        await storage.SaveIgnoredDiscoveryDeviceAsync(new IgnoredDiscoveryDevice { Id = "rule-1", IpAddress = "192.168.1.20", IgnoreUntilUtc = Now.AddDays(7) });
        await storage.SaveIgnoredDiscoveryDeviceAsync(new IgnoredDiscoveryDevice { Id = "rule-2", Vendor = "Hikvision", IgnoreVendor = true });
        var rules = await storage.LoadIgnoredDiscoveryDevicesAsync();
        Assert.Equal(Now.AddDays(7), rules.Single(rule => rule.Id == "rule-1").IgnoreUntilUtc);
        // Deleting by id leaves only the other rule.
        await storage.DeleteIgnoredDiscoveryDeviceAsync("rule-1");
        Assert.Equal("rule-2", Assert.Single(await storage.LoadIgnoredDiscoveryDevicesAsync()).Id);

        await storage.AddDiscoveryEventAsync(new DiscoveryEvent { TimestampUtc = Now, Type = DiscoveryEventType.DeviceIgnored, IpAddress = "192.168.1.20" });
        // The event is read back straight from the discovery_events table and deserialized with
        // the storage's options.
        await using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT data FROM discovery_events";
            var stored = JsonSerializer.Deserialize<DiscoveryEvent>((string)(await command.ExecuteScalarAsync())!, JsonConfigSerializer.Options)!;
            Assert.Equal((DiscoveryEventType.DeviceIgnored, "192.168.1.20"), (stored.Type, stored.IpAddress));
        }
    }

    private static async Task<SqliteStorage> NewStorageAsync()
    {
        var storage = new SqliteStorage(Path.Combine(TestData.NewDirectory(), "netwatch.db"));
        await storage.InitializeAsync();
        return storage;
    }

    /// <summary>
    /// Uses the storage's own JSON options, so the rows inserted directly parse the way the storage
    /// expects.
    /// </summary>
    private static string ToJson<T>(T value) => JsonSerializer.Serialize(value, JsonConfigSerializer.Options);

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Each tuple name must match a $ placeholder in the SQL text.
            command.Parameters.AddWithValue(name, value);
        }

        await command.ExecuteNonQueryAsync();
    }
}
