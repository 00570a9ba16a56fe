using System.Globalization;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using PdfSharp.Pdf.IO;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;

namespace TelsaRel.Tests;

public sealed class ExportServiceTests
{
    private readonly string _directory = TestData.NewDirectory();

    private static readonly List<EventLogEntry> Events =
    [
        new() { TimestampUtc = DateTimeOffset.UtcNow, Level = EventLevel.Critical, DeviceName = "Роутер", Message = "Нет связи; \"ping\"\nтаймаут" },
        new() { TimestampUtc = DateTimeOffset.UtcNow, Level = EventLevel.Info, Message = "Запуск" }
    ];

    private static List<DeviceRuntimeState> Devices(int count) =>
    [
        .. Enumerable.Range(1, count).Select(i => new DeviceRuntimeState(new DeviceConfig { Name = $"ПК <{i}>", Group = "Зал", Host = $"10.0.0.{i}" })
        {
            Status = DeviceStatus.Online, UptimePercent = 99.5, TotalSamples = 200, SuccessSamples = 199, LastResponseMs = 3
        })
    ];

    [Fact]
    public async Task EventsCsv_ReadsBackRowByRow()
    {
        var path = Path.Combine(_directory, "events.csv");

        await ExportService.ExportEventsCsvAsync(path, Events);

        var rows = ReadCsv(path);
        Assert.Equal(["Время", "Уровень", "Устройство", "Сообщение", "Детали"], rows[0]);
        Assert.Equal(["Критично", "Роутер", Events[0].Message], rows[1][1..4]);
        Assert.Equal(["Инфо", "Система", "Запуск"], rows[2][1..4]);
    }

    [Fact]
    public async Task EventsJson_IsTheArrayOfEntries()
    {
        var path = Path.Combine(_directory, "events.json");

        await ExportService.ExportEventsJsonAsync(path, Events);

        var read = JsonSerializer.Deserialize<List<EventLogEntry>>(await File.ReadAllTextAsync(path), JsonConfigSerializer.Options)!;
        Assert.Equal(Events.Select(e => (e.Level, e.Message, e.TimestampUtc)), read.Select(e => (e.Level, e.Message, e.TimestampUtc)));
    }

    [Fact]
    public async Task StatsCsvAndJson_HoldTheGridColumns()
    {
        var csv = Path.Combine(_directory, "stats.csv");
        var json = Path.Combine(_directory, "stats.json");

        await ExportService.ExportStatsCsvAsync(csv, Devices(2));
        await ExportService.ExportStatsJsonAsync(json, Devices(2));

        var rows = ReadCsv(csv);
        Assert.Equal(3, rows.Count);
        Assert.Equal(["ПК <2>", "Зал", "10.0.0.2", "Работает", "99.5", "200", "199", "3"], rows[2]);
        var array = JsonDocument.Parse(await File.ReadAllTextAsync(json)).RootElement;
        Assert.Equal(2, array.GetArrayLength());
        Assert.Equal("10.0.0.1", array[0].GetProperty("host").GetString());
        Assert.Equal("Online", array[0].GetProperty("status").GetString());
        Assert.Equal(99.5, array[0].GetProperty("uptimePercent").GetDouble());
    }

    [Fact]
    public async Task HtmlReport_NamesClubDevicesIncidentsAndEvents()
    {
        var path = Path.Combine(_directory, "report.html");
        var incident = new IncidentViewModel(new IncidentRecord { DeviceName = "Роутер", ProblemType = "Нет ответа на ping", StartedAtUtc = DateTimeOffset.UtcNow });

        await ReportService.ExportHtmlAsync(path, "Клуб «Арена»", Devices(1), [incident], Events.Select(e => new EventLogViewModel(e)));

        var html = await File.ReadAllTextAsync(path);
        Assert.Contains("Клуб «Арена»", html);
        Assert.Contains("<td>ПК &lt;1&gt;</td><td>Зал</td><td>10.0.0.1</td><td>Работает</td>", html);
        Assert.Contains("<td>Нет ответа на ping</td><td>Активен</td>", html);
        Assert.Contains("<td>Запуск</td>", html);
    }

    [Theory]
    [InlineData(3, 1)]
    [InlineData(120, 3)]
    public async Task PdfReport_IsAPdf_ThatTurnsPagesWhenFull(int deviceCount, int pages)
    {
        var path = Path.Combine(_directory, $"report-{deviceCount}.pdf");
        var incident = new IncidentViewModel(new IncidentRecord { DeviceName = "Роутер", ProblemType = "Нет ответа", StartedAtUtc = DateTimeOffset.UtcNow });

        await ReportService.ExportPdfAsync(path, "Клуб «Арена»", Devices(deviceCount), [incident]);

        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(path)[..4]);
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal(pages, document.PageCount);
    }

    private static List<string[]> ReadCsv(string path)
    {
        using var csv = new CsvReader(new StreamReader(path), new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = ";", HasHeaderRecord = false });
        var rows = new List<string[]>();
        while (csv.Read())
        {
            rows.Add(csv.Parser.Record!);
        }

        return rows;
    }
}
