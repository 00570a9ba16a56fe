using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.ViewModels;

namespace TelsaRel.App.Services;

/// <summary>The event log and the device statistics as CSV (UTF-8 with BOM, ';' as Excel in a Russian locale expects) or a JSON array.</summary>
public static class ExportService
{
    private static readonly CsvConfiguration CsvConfig = new(CultureInfo.InvariantCulture) { Delimiter = ";" };

    public static Task ExportEventsCsvAsync(string path, IEnumerable<EventLogEntry> events, CancellationToken cancellationToken = default) =>
        WriteCsvAsync(
            path,
            ["Время", "Уровень", "Устройство", "Сообщение", "Детали"],
            events.Select(entry => new EventLogViewModel(entry)).Select(row => new object?[]
            {
                row.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                row.Level, row.DeviceName, row.Message, row.Entry.Details
            }),
            cancellationToken);

    public static Task ExportEventsJsonAsync(string path, IEnumerable<EventLogEntry> events, CancellationToken cancellationToken = default) =>
        WriteJsonAsync(path, events, cancellationToken);

    public static Task ExportStatsCsvAsync(string path, IEnumerable<DeviceRuntimeState> devices, CancellationToken cancellationToken = default) =>
        WriteCsvAsync(
            path,
            ["Устройство", "Группа", "Хост", "Статус", "Uptime 24ч, %", "Проверок", "Успешно", "Последний ответ, мс"],
            devices.Select(device => new object?[]
            {
                device.Name, device.Group, device.Host, device.StatusText, device.UptimePercent.ToString("0.0", CultureInfo.InvariantCulture),
                device.TotalSamples, device.SuccessSamples, device.LastResponseMs
            }),
            cancellationToken);

    public static Task ExportStatsJsonAsync(string path, IEnumerable<DeviceRuntimeState> devices, CancellationToken cancellationToken = default) =>
        WriteJsonAsync(
            path,
            devices.Select(device => new
            {
                device.Name, device.Group, device.Host, device.Status, device.StatusText,
                UptimePercent = Math.Round(device.UptimePercent, 1), device.TotalSamples, device.SuccessSamples, device.LastResponseMs
            }),
            cancellationToken);

    private static async Task WriteCsvAsync(string path, string[] header, IEnumerable<object?[]> rows, CancellationToken cancellationToken)
    {
        await using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        await using var csv = new CsvWriter(writer, CsvConfig);
        foreach (var row in rows.Prepend(header))
        {
            foreach (var field in row)
            {
                csv.WriteField(field);
            }

            await csv.NextRecordAsync();
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    private static async Task WriteJsonAsync<T>(string path, IEnumerable<T> rows, CancellationToken cancellationToken)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, rows, JsonConfigSerializer.Options, cancellationToken);
    }
}
