using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

/// <summary>
/// Devices from a CSV file with a header row (',' or ';'): host, and optionally id, name, group, type, location,
/// description, criticality (Low/Normal/High/Critical) and dependsOn (device ids separated by ';', ',' or spaces).
/// A row without a host is skipped.
/// </summary>
public static class CsvDeviceImportService
{
    private static readonly CsvConfiguration CsvConfig = new(CultureInfo.InvariantCulture)
    {
        DetectDelimiter = true,
        PrepareHeaderForMatch = args => args.Header.Trim().ToLowerInvariant(),
        MissingFieldFound = null,
        HeaderValidated = null
    };

    public static async Task<List<DeviceConfig>> ImportDevicesAsync(string path, CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(path);
        using var csv = new CsvReader(reader, CsvConfig);
        var devices = new List<DeviceConfig>();
        if (!await csv.ReadAsync())
        {
            return devices;
        }

        csv.ReadHeader();
        while (await csv.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string Field(string name) => csv.GetField(name)?.Trim() ?? "";
            if (Field("host") is not { Length: > 0 } host)
            {
                Log.Warning("CSV import {Path}: row {Row} has no host and is skipped", path, csv.Parser.Row);
                continue;
            }

            devices.Add(new DeviceConfig
            {
                Id = Field("id"),
                Name = Field("name"),
                Group = Field("group"),
                Type = Field("type"),
                Host = host,
                Location = Field("location"),
                Description = Field("description"),
                Criticality = Enum.TryParse<Criticality>(Field("criticality"), true, out var criticality) ? criticality : Criticality.Normal,
                DependsOn = [.. Field("dependson").Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)],
                // The ping check a new device gets; zero thresholds are filled from the app settings by ConfigFileService.Normalize.
                Checks = [new CheckConfig { Type = CheckType.Ping, Name = "Ping", TimeoutMs = 1500, IntervalSec = 0, WarningAfter = 0, FailThreshold = 0, RecoveryThreshold = 0 }]
            });
        }

        Log.Information("CSV import {Path}: {Count} devices", path, devices.Count);
        return devices;
    }
}
