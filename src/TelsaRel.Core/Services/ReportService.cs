using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using TelsaRel.App.ViewModels;

namespace TelsaRel.App.Services;

/// <summary>The club's report: devices with status and uptime, incidents and (in HTML) the event log.</summary>
public static class ReportService
{
    private const double Margin = 40;
    private const double LineHeight = 14;
    /// <summary>
    /// Allowing all Unicode ranges keeps Cyrillic text as is; only characters with meaning in HTML
    /// are escaped.
    /// </summary>
    private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.All);

    /// <summary>
    /// ??= keeps a font resolver already set in the process.
    /// </summary>
    static ReportService() => GlobalFontSettings.FontResolver ??= new ReportFontResolver();

    public static async Task ExportHtmlAsync(
        string path,
        string clubName,
        IEnumerable<DeviceRuntimeState> devices,
        IEnumerable<IncidentViewModel> incidents,
        IEnumerable<EventLogViewModel> events,
        CancellationToken cancellationToken = default)
    {
        var html = new StringBuilder()
            .Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>")
            .Append(Html.Encode(Title(clubName)))
            .Append("</title><style>body{font-family:Segoe UI,Arial,sans-serif}table{border-collapse:collapse;margin-bottom:24px}")
            .Append("th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}th{background:#eee}</style></head><body>\n")
            .Append($"<h1>{Html.Encode(Title(clubName))}</h1>\n<p>Сформирован {DateTime.Now:dd.MM.yyyy HH:mm}</p>\n");
        AppendTable(html, "Устройства", ["Устройство", "Группа", "Хост", "Статус", "Uptime 24ч", "Последний ответ"],
            devices.Select(DeviceCells));
        AppendTable(html, "Инциденты", ["Устройство", "Проблема", "Состояние", "Важность", "Начало", "Длительность"],
            incidents.Select(IncidentCells));
        AppendTable(html, "События", ["Время", "Уровень", "Устройство", "Сообщение"],
            events.Select(entry => new[] { entry.TimestampText, entry.Level, entry.DeviceName, entry.Message }));
        html.Append("</body></html>\n");
        // Written as UTF-8, matching the meta charset in the head.
        await File.WriteAllTextAsync(path, html.ToString(), Encoding.UTF8, cancellationToken);
    }

    public static async Task ExportPdfAsync(
        string path,
        string clubName,
        IEnumerable<DeviceRuntimeState> devices,
        IEnumerable<IncidentViewModel> incidents,
        CancellationToken cancellationToken = default)
    {
        using var document = new PdfDocument();
        document.Info.Title = Title(clubName);
        var writer = new PdfPageWriter(document);
        // lines = 2 leaves an empty line after the title and after the date.
        writer.Write([Title(clubName)], [0], new XFont(ReportFontResolver.Family, 16, XFontStyleEx.Bold), 2);
        writer.Write([$"Сформирован {DateTime.Now:dd.MM.yyyy HH:mm}"], [0], writer.Regular, 2);
        // The last-response column is dropped so five cells meet five column offsets.
        writer.Table("Устройства", [0, 150, 240, 360, 430], ["Устройство", "Группа", "Хост", "Статус", "Uptime 24ч"],
            devices.Select(device => DeviceCells(device)[..5]));
        writer.Table("Инциденты", [0, 120, 230, 300, 400], ["Устройство", "Проблема", "Состояние", "Начало", "Длительность"],
            incidents.Select(incident => new[] { incident.DeviceName, incident.ProblemType, incident.StateText, incident.StartedText, incident.DurationText }));
        // Cancellation is checked only once, after every page is drawn and before saving.
        cancellationToken.ThrowIfCancellationRequested();
        await document.SaveAsync(path);
    }

    private static string Title(string clubName) => $"Отчёт RENVETRA NetWatch — {clubName}";

    private static string[] DeviceCells(DeviceRuntimeState device) =>
        [device.Name, device.Group, device.Host, device.StatusText, $"{device.UptimePercent:0.0}%", device.LastResponseText];

    private static string[] IncidentCells(IncidentViewModel incident) =>
        [incident.DeviceName, incident.ProblemType, incident.StateText, incident.SeverityText, incident.StartedText, incident.DurationText];

    private static void AppendTable(StringBuilder html, string caption, string[] header, IEnumerable<string[]> rows)
    {
        // Caption and header cells go in unencoded, so they must be plain text without markup
        // characters. Only row cells are encoded.
        html.Append($"<h2>{caption}</h2>\n<table>\n<tr>").AppendJoin("", header.Select(cell => $"<th>{cell}</th>")).Append("</tr>\n");
        foreach (var row in rows)
        {
            html.Append("<tr>").AppendJoin("", row.Select(cell => $"<td>{Html.Encode(cell)}</td>")).Append("</tr>\n");
        }

        html.Append("</table>\n");
    }

    /// <summary>Writes rows of text top-down on A4 pages, starting a new page when one is full.</summary>
    private sealed class PdfPageWriter(PdfDocument document)
    {
        /// <summary>
        /// Graphics of the current page, null until the first write. _y is the top of the next
        /// line, in points.
        /// </summary>
        private XGraphics? _graphics;
        private double _y;

        public XFont Regular { get; } = new(ReportFontResolver.Family, 9);
        private XFont Bold { get; } = new(ReportFontResolver.Family, 9, XFontStyleEx.Bold);

        public void Table(string caption, double[] columns, string[] header, IEnumerable<string[]> rows)
        {
            // One empty line before each table.
            _y += LineHeight;
            Write([caption], [0], new XFont(ReportFontResolver.Family, 12, XFontStyleEx.Bold), 1.5);
            Write(header, columns, Bold);
            foreach (var row in rows)
            {
                Write(row, columns, Regular);
            }
        }

        public void Write(string[] cells, double[] columns, XFont font, double lines = 1)
        {
            // A new page starts on the first write, or when the lines would cross the bottom
            // margin. The previous page's graphics are disposed first.
            if (_graphics is null || _y + LineHeight * lines > _graphics.PageSize.Height - Margin)
            {
                _graphics?.Dispose();
                _graphics = XGraphics.FromPdfPage(document.AddPage());
                _y = Margin;
            }

            for (var i = 0; i < cells.Length; i++)
            {
                // A cell runs to the next column's offset, or to the right margin for the last
                // column, less 6 points of gap. Offsets 150 and 240 give 84 points.
                var width = (i + 1 < columns.Length ? columns[i + 1] : _graphics.PageSize.Width - 2 * Margin) - columns[i] - 6;
                // DrawString places text on its baseline, so adding the font size puts the text
                // below _y.
                _graphics.DrawString(Fit(cells[i], font, width), font, XBrushes.Black, Margin + columns[i], _y + font.Size);
            }

            _y += LineHeight * lines;
        }

        private string Fit(string text, XFont font, double width)
        {
            // Each pass drops two characters and adds an ellipsis, a net loss of one: "abcdef"
            // becomes "abcd…", then "abc…". It stops at one character even if that still does not
            // fit.
            while (text.Length > 1 && _graphics!.MeasureString(text, font).Width > width)
            {
                text = text[..^2] + "…";
            }

            return text;
        }
    }

    /// <summary>One Cyrillic-capable TrueType face for every family and style PDFsharp asks for: Arial on Windows, DejaVu Sans on Debian.</summary>
    private sealed class ReportFontResolver : IFontResolver
    {
        public const string Family = "Report";

        private static readonly string[] Candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
        ];

        /// <summary>
        /// Every family and style maps to the one Report face. Bold and italic are passed as
        /// simulation flags, since only a regular file is loaded.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(Family, bold, italic);

        /// <summary>
        /// The first file that exists is read on every call. If none exists, export fails with all
        /// paths in the message.
        /// </summary>
        public byte[] GetFont(string faceName) =>
            Candidates.FirstOrDefault(File.Exists) is { } file
                ? File.ReadAllBytes(file)
                : throw new FileNotFoundException("Не найден шрифт для PDF-отчёта: " + string.Join(", ", Candidates));
    }
}
