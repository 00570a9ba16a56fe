using System.Text.Json;
using Microsoft.Data.Sqlite;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;

namespace TelsaRel.App.Infrastructure;

/// <summary>
/// The database the desktop app, the service, the web panel and the notification code share. Records with lists
/// (config, versions, incidents, events, deliveries, discovery) are kept as JSON beside the columns that queries
/// filter and sort on; check samples are plain columns, since uptime, latency and the latest results are computed
/// from them. Times are stored as UTC ticks.
/// </summary>
public sealed class SqliteStorage(string databasePath)
{
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS config (id INTEGER PRIMARY KEY CHECK (id = 1), data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS config_versions (id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS incidents (id TEXT PRIMARY KEY, state TEXT NOT NULL, started_at INTEGER NOT NULL, data TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_incidents_started_at ON incidents (started_at);
        CREATE TABLE IF NOT EXISTS events (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp INTEGER NOT NULL, data TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_events_timestamp ON events (timestamp);
        CREATE TABLE IF NOT EXISTS notification_deliveries (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp INTEGER NOT NULL, data TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_notification_deliveries_timestamp ON notification_deliveries (timestamp);
        CREATE TABLE IF NOT EXISTS check_samples (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id TEXT NOT NULL,
            check_id TEXT NOT NULL,
            timestamp INTEGER NOT NULL,
            success INTEGER NOT NULL,
            status TEXT NOT NULL,
            response_ms INTEGER,
            message TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_check_samples_timestamp ON check_samples (timestamp);
        CREATE INDEX IF NOT EXISTS ix_check_samples_device ON check_samples (device_id, timestamp);
        CREATE INDEX IF NOT EXISTS ix_check_samples_check ON check_samples (check_id, timestamp);
        CREATE TABLE IF NOT EXISTS discovery_scans (scan_id TEXT PRIMARY KEY, completed_at INTEGER NOT NULL, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS discovered_devices (id TEXT PRIMARY KEY, scan_id TEXT NOT NULL, data TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_discovered_devices_scan ON discovered_devices (scan_id);
        CREATE TABLE IF NOT EXISTS discovery_events (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp INTEGER NOT NULL, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS known_network_devices (id TEXT PRIMARY KEY, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS ignored_discovery_devices (id TEXT PRIMARY KEY, data TEXT NOT NULL);
        """;

    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();

    public Task InitializeAsync(CancellationToken cancellationToken = default) => ExecuteAsync(Schema, cancellationToken);

    public async Task<AppConfig?> LoadConfigAsync(CancellationToken cancellationToken = default) =>
        (await LoadJsonAsync<AppConfig>("SELECT data FROM config", cancellationToken)).FirstOrDefault();

    public Task SaveConfigAsync(AppConfig config, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT OR REPLACE INTO config (id, data) VALUES (1, $data)", cancellationToken, ("$data", Json(config)));

    public Task SaveConfigVersionAsync(ConfigPackage package, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT INTO config_versions (data) VALUES ($data)", cancellationToken, ("$data", Json(package)));

    public Task<List<ConfigPackage>> LoadRecentConfigVersionsAsync(int count, CancellationToken cancellationToken = default) =>
        LoadJsonAsync<ConfigPackage>("SELECT data FROM config_versions ORDER BY id DESC LIMIT $count", cancellationToken, ("$count", count));

    public Task InsertOrUpdateIncidentAsync(IncidentRecord incident, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO incidents (id, state, started_at, data) VALUES ($id, $state, $startedAt, $data)",
            cancellationToken,
            ("$id", incident.Id),
            ("$state", incident.State.ToString()),
            ("$startedAt", incident.StartedAtUtc.UtcTicks),
            ("$data", Json(incident)));

    public Task<List<IncidentRecord>> LoadActiveIncidentsAsync(CancellationToken cancellationToken = default) =>
        LoadJsonAsync<IncidentRecord>(
            "SELECT data FROM incidents WHERE state <> $resolved ORDER BY started_at DESC",
            cancellationToken,
            ("$resolved", nameof(IncidentState.Resolved)));

    public Task<List<IncidentRecord>> LoadRecentIncidentsAsync(int count, CancellationToken cancellationToken = default) =>
        LoadJsonAsync<IncidentRecord>("SELECT data FROM incidents ORDER BY started_at DESC LIMIT $count", cancellationToken, ("$count", count));

    public Task AddEventAsync(EventLogEntry entry, CancellationToken cancellationToken = default)
    {
        if (entry.TimestampUtc == default)
        {
            entry.TimestampUtc = DateTimeOffset.UtcNow;
        }

        return AddTimestampedAsync("events", entry.TimestampUtc, entry, cancellationToken);
    }

    public Task<List<EventLogEntry>> LoadRecentEventsAsync(int count, CancellationToken cancellationToken = default) =>
        LoadRecentAsync<EventLogEntry>("events", count, cancellationToken);

    public Task AddNotificationDeliveryAsync(NotificationDeliveryRecord record, CancellationToken cancellationToken = default) =>
        AddTimestampedAsync("notification_deliveries", record.TimestampUtc, record, cancellationToken);

    public Task<List<NotificationDeliveryRecord>> LoadRecentNotificationDeliveriesAsync(int count, CancellationToken cancellationToken = default) =>
        LoadRecentAsync<NotificationDeliveryRecord>("notification_deliveries", count, cancellationToken);

    public Task AddCheckSampleAsync(string deviceId, string checkId, DateTimeOffset timestampUtc, CheckResult result, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO check_samples (device_id, check_id, timestamp, success, status, response_ms, message)
            VALUES ($deviceId, $checkId, $timestamp, $success, $status, $responseMs, $message)
            """,
            cancellationToken,
            ("$deviceId", deviceId),
            ("$checkId", checkId),
            ("$timestamp", timestampUtc.UtcTicks),
            ("$success", result.IsSuccess),
            ("$status", result.Status.ToString()),
            ("$responseMs", result.ResponseMs),
            ("$message", result.Message));

    public async Task<Dictionary<string, UptimeSummary>> LoadUptimeAsync(DateTimeOffset fromUtc, CancellationToken cancellationToken = default)
    {
        var rows = await QueryAsync(
            "SELECT device_id, COUNT(*), SUM(success) FROM check_samples WHERE timestamp >= $from GROUP BY device_id",
            reader => (DeviceId: reader.GetString(0), Summary: new UptimeSummary(reader.GetInt32(1), reader.GetInt32(2))),
            cancellationToken,
            ("$from", fromUtc.UtcTicks));
        return rows.ToDictionary(row => row.DeviceId, row => row.Summary);
    }

    /// <summary>The device's response times since <paramref name="fromUtc"/>, averaged over at most <paramref name="maxPoints"/> equal time slices; a slice with a failed sample is not a success.</summary>
    public Task<List<LatencyPoint>> LoadLatencySeriesAsync(string deviceId, DateTimeOffset fromUtc, int maxPoints, CancellationToken cancellationToken = default) =>
        QueryAsync(
            """
            SELECT MIN(timestamp), AVG(response_ms), MIN(success) FROM check_samples
            WHERE device_id = $deviceId AND timestamp >= $from
            GROUP BY (timestamp - $from) / $slice ORDER BY 1
            """,
            reader => new LatencyPoint(Time(reader.GetInt64(0)), reader.IsDBNull(1) ? null : (long)Math.Round(reader.GetDouble(1)), reader.GetInt64(2) != 0),
            cancellationToken,
            ("$deviceId", deviceId),
            ("$from", fromUtc.UtcTicks),
            ("$slice", (DateTimeOffset.UtcNow.UtcTicks - fromUtc.UtcTicks) / maxPoints + 1));

    public async Task<Dictionary<string, CheckSample>> LoadLatestSamplesAsync(DateTimeOffset fromUtc, CancellationToken cancellationToken = default)
    {
        // With MAX() SQLite takes the other columns from the row that holds the maximum: the check's latest run.
        var rows = await QueryAsync(
            """
            SELECT check_id, MAX(timestamp), success, status, response_ms, message FROM check_samples
            WHERE timestamp >= $from GROUP BY check_id
            """,
            reader => (CheckId: reader.GetString(0), Sample: new CheckSample(
                Time(reader.GetInt64(1)),
                reader.GetBoolean(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt64(4),
                reader.GetString(5))),
            cancellationToken,
            ("$from", fromUtc.UtcTicks));
        return rows.ToDictionary(row => row.CheckId, row => row.Sample);
    }

    public Task CleanupAsync(int retentionDays, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            DELETE FROM check_samples WHERE timestamp < $before;
            DELETE FROM events WHERE timestamp < $before;
            DELETE FROM notification_deliveries WHERE timestamp < $before;
            """,
            cancellationToken,
            ("$before", DateTimeOffset.UtcNow.AddDays(-retentionDays).UtcTicks));

    public Task<List<DiscoveryScanResult>> LoadRecentDiscoveryScanResultsAsync(int count, CancellationToken cancellationToken = default) =>
        LoadJsonAsync<DiscoveryScanResult>("SELECT data FROM discovery_scans ORDER BY completed_at DESC LIMIT $count", cancellationToken, ("$count", count));

    /// <summary>Stores a finished scan, its devices and then its result, in one transaction.</summary>
    public async Task SaveDiscoveryScanAsync(DiscoveryScanResult result, IEnumerable<DiscoveredDevice> devices, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        foreach (var device in devices)
        {
            await using var command = CreateCommand(
                connection,
                "INSERT OR REPLACE INTO discovered_devices (id, scan_id, data) VALUES ($id, $scanId, $data)",
                [("$id", device.Id), ("$scanId", result.ScanId), ("$data", Json(device))]);
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var command = CreateCommand(
            connection,
            "INSERT OR REPLACE INTO discovery_scans (scan_id, completed_at, data) VALUES ($scanId, $completedAt, $data)",
            [("$scanId", result.ScanId), ("$completedAt", result.CompletedAtUtc.UtcTicks), ("$data", Json(result))]))
        {
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    public Task<List<DiscoveredDevice>> LoadDiscoveredDevicesAsync(string scanId, CancellationToken cancellationToken = default) =>
        LoadJsonAsync<DiscoveredDevice>("SELECT data FROM discovered_devices WHERE scan_id = $scanId", cancellationToken, ("$scanId", scanId));

    public Task UpdateDiscoveredDeviceStatusAsync(string deviceId, DiscoveryMonitoringStatus status, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE discovered_devices SET data = json_set(data, $path, $status) WHERE id = $id",
            cancellationToken,
            ("$id", deviceId),
            ("$path", "$." + JsonConfigSerializer.Options.PropertyNamingPolicy!.ConvertName(nameof(DiscoveredDevice.StatusInMonitoring))),
            ("$status", status.ToString()));

    public Task AddDiscoveryEventAsync(DiscoveryEvent discoveryEvent, CancellationToken cancellationToken = default) =>
        AddTimestampedAsync("discovery_events", discoveryEvent.TimestampUtc, discoveryEvent, cancellationToken);

    public Task<List<KnownNetworkDevice>> LoadKnownNetworkDevicesAsync(CancellationToken cancellationToken = default) =>
        LoadJsonAsync<KnownNetworkDevice>("SELECT data FROM known_network_devices", cancellationToken);

    public Task UpsertKnownNetworkDeviceAsync(KnownNetworkDevice device, CancellationToken cancellationToken = default) =>
        SaveByIdAsync("known_network_devices", device.Id, device, cancellationToken);

    public Task<List<IgnoredDiscoveryDevice>> LoadIgnoredDiscoveryDevicesAsync(CancellationToken cancellationToken = default) =>
        LoadJsonAsync<IgnoredDiscoveryDevice>("SELECT data FROM ignored_discovery_devices", cancellationToken);

    public Task SaveIgnoredDiscoveryDeviceAsync(IgnoredDiscoveryDevice rule, CancellationToken cancellationToken = default) =>
        SaveByIdAsync("ignored_discovery_devices", rule.Id, rule, cancellationToken);

    public Task DeleteIgnoredDiscoveryDeviceAsync(string id, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM ignored_discovery_devices WHERE id = $id", cancellationToken, ("$id", id));

    private Task AddTimestampedAsync<T>(string table, DateTimeOffset timestampUtc, T item, CancellationToken cancellationToken) =>
        ExecuteAsync(
            $"INSERT INTO {table} (timestamp, data) VALUES ($timestamp, $data)",
            cancellationToken,
            ("$timestamp", timestampUtc.UtcTicks),
            ("$data", Json(item)));

    private Task<List<T>> LoadRecentAsync<T>(string table, int count, CancellationToken cancellationToken) =>
        LoadJsonAsync<T>($"SELECT data FROM {table} ORDER BY timestamp DESC, id DESC LIMIT $count", cancellationToken, ("$count", count));

    private Task SaveByIdAsync<T>(string table, string id, T item, CancellationToken cancellationToken) =>
        ExecuteAsync($"INSERT OR REPLACE INTO {table} (id, data) VALUES ($id, $data)", cancellationToken, ("$id", id), ("$data", Json(item)));

    private Task<List<T>> LoadJsonAsync<T>(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters) =>
        QueryAsync(sql, reader => JsonSerializer.Deserialize<T>(reader.GetString(0), JsonConfigSerializer.Options)!, cancellationToken, parameters);

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task<List<T>> QueryAsync<T>(
        string sql,
        Func<SqliteDataReader, T> read,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var items = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            items.Add(read(reader));
        }

        return items;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private static string Json<T>(T item) => JsonSerializer.Serialize(item, JsonConfigSerializer.Options);

    private static DateTimeOffset Time(long utcTicks) => new(utcTicks, TimeSpan.Zero);
}

public sealed record UptimeSummary(int TotalSamples, int SuccessSamples)
{
    public double UptimePercent => TotalSamples == 0 ? 0 : SuccessSamples * 100.0 / TotalSamples;
}

public sealed record LatencyPoint(DateTimeOffset TimestampUtc, long? ResponseMs, bool Success);

public sealed record CheckSample(DateTimeOffset TimestampUtc, bool Success, string Status, long? ResponseMs, string Message);
