/*
 * Helpers for the main window: they draw lines and labels on the latency chart canvas, set up
 * existing text columns in the deliveries, events and stats grids, match text for search, focus a
 * channel's enable box, and apply a configuration. Each column helper reads its shared ellipsis
 * style from a setup struct passed by ref. The two configuration paths, a cloud package and a
 * local save, follow the same order: update the config, save it and a version record, rebuild the
 * engine, then refresh incidents, uptime and the settings UI.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Windows;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Groups the four status controls shown for one notification channel.
    /// </summary>
    private sealed record NotificationChannelUi(Border StatusChip, TextBlock StatusText, TextBlock EventsText, TextBlock LastCheckText);

    private struct DeliveryColumnSetup
    {
        public MainWindow owner;
        public Style ellipsisStyle;
    }

    private struct EventColumnSetup
    {
        public MainWindow owner;
        public Style ellipsisStyle;
    }

    private struct StatsColumnSetup
    {
        public MainWindow owner;
        public Style ellipsisStyle;
    }

    private struct SearchFilter
    {
        public string query;
    }

    private struct ChartLayout
    {
        public MainWindow owner;
        public double width;
    }

    /// <summary>
    /// Coordinates are canvas pixels, with the origin at the top left; each call adds one more
    /// child to the canvas.
    /// </summary>
    private void AddChartLine(double x1, double y1, double x2, double y2, Brush brush, double thickness, ref ChartLayout chart)
    {
        LatencyChartCanvas.Children.Add(new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = brush,
            StrokeThickness = thickness
        });
    }

    private void AddChartLabel(string text, double x, double y, double fontSize, ref ChartLayout chart)
    {
        TextBlock textBlock = new TextBlock();
        textBlock.Text = text;
        textBlock.Foreground = Brushes.DimGray;
        textBlock.FontSize = fontSize;
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        // The label may grow up to the space left before the chart's right edge, less a 12 px
        // margin, but never narrower than 160 px: with width 800 and x 100 the limit is 688; with
        // width 600 and x 500 the remainder 88 is raised to 160, so the label can run past the
        // edge.
        textBlock.MaxWidth = Math.Max(160.0, chart.width - x - 12.0);

        LatencyChartCanvas.Children.Add(textBlock);
        textBlock.SetValue(Canvas.LeftProperty, x);
        textBlock.SetValue(Canvas.TopProperty, y);
    }

    /// <summary>
    /// Changes a column that already exists at the given index; if that column is not a
    /// DataGridTextColumn, nothing is changed.
    /// </summary>
    private void ConfigureDeliveryColumn(int index, string header, string binding, double width, double minWidth, [Optional] [DefaultParameterValue(false)] bool isStar, ref DeliveryColumnSetup setup)
    {
        DataGridTextColumn? column = NotificationDeliveriesGrid.Columns[index] as DataGridTextColumn;
        if (column != null)
        {
            column.Header = header;
            column.Binding = new Binding(binding)
            {
                Converter = binding == "TimestampUtc" ? TryFindResource("LocalTime") as IValueConverter : null
            };
            column.ElementStyle = setup.ellipsisStyle;
            // With isStar, width is a share of the leftover grid width rather than a fixed pixel
            // size.
            column.Width = isStar ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width);
            column.MinWidth = minWidth;
        }
    }

    private void ConfigureEventColumn(int index, string header, string binding, double width, double minWidth, [Optional] [DefaultParameterValue(false)] bool isStar, ref EventColumnSetup setup)
    {
        DataGridTextColumn? column = EventsGrid.Columns[index] as DataGridTextColumn;
        if (column != null)
        {
            column.Header = header;
            column.Binding = new Binding(binding);
            column.ElementStyle = setup.ellipsisStyle;
            column.Width = isStar ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width);
            column.MinWidth = minWidth;
        }
    }

    private void ConfigureStatsColumn(int index, string header, string binding, double width, double minWidth, [Optional] [DefaultParameterValue(false)] bool isStar, [Optional] [DefaultParameterValue(null)] string? stringFormat, ref StatsColumnSetup setup)
    {
        DataGridTextColumn? column = StatsGrid.Columns[index] as DataGridTextColumn;
        if (column != null)
        {
            column.Header = header;
            column.Binding = new Binding(binding)
            {
                StringFormat = stringFormat
            };
            column.ElementStyle = setup.ellipsisStyle;
            column.Width = (isStar ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width));
            column.MinWidth = minWidth;
        }
    }

    /// <summary>
    /// A null, empty or whitespace-only value never matches; otherwise the match is a substring
    /// test that ignores case, so an empty query matches every non-blank value.
    /// </summary>
    private static bool ContainsQuery(string? value, ref SearchFilter filter)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Contains(filter.query, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private void FocusChannelToggle(string channel)
    {
        CheckBox? toggle;
        // Channel names must match exactly, including case; an unknown name leaves focus where it
        // is.
        switch (channel)
        {
            case "Telegram":
                toggle = TelegramEnabledBox;
                break;
            case "Discord":
                toggle = DiscordEnabledBox;
                break;
            case "Email":
                toggle = EmailEnabledBox;
                break;
            case "Webhook":
                toggle = WebhookEnabledBox;
                break;
            case "MAX":
                toggle = MaxEnabledBox;
                break;
            default:
                toggle = null;
                break;
        }
        if (toggle != null)
        {
            toggle.Focus();
        }
    }

    private async Task ApplyCloudConfigPackageAsync(ConfigPackage package)
    {
        // The package is skipped only when its checksum equals the stored one and its revision is
        // not newer. For example, with stored revision 5: a package at revision 5 with the same
        // checksum is ignored, one at revision 6 is applied, and one with a different checksum is
        // applied at any revision.
        if (package.Checksum.Equals(_config.App.ConfigChecksum, StringComparison.OrdinalIgnoreCase) && package.RevisionNumber <= _config.App.ConfigRevisionNumber)
        {
            return;
        }
        // Worked out before _config is replaced, so the old installation mode decides; a missing
        // engine counts as running, so one gets started.
        bool startEngine = _licenseState.IsValid && !_serviceMode && _config.App.InstallationMode != InstallationMode.Mirror && (_engine?.IsRunning ?? true);
        BackupService.CreateBackup("before_cloud_config");
        // Protected secrets that the incoming package lacks are copied in from the current config
        // before that config is dropped.
        ConfigPackageService.MergeMissingProtectedSecrets(package.Config, _config);
        _config = package.Config;
        _config.App.ConfigChecksum = package.Checksum;
        _config.App.ConfigComment = $"Cloud assignment rev.{package.RevisionNumber}";
        _config.App.CloudLastSyncUtc = DateTimeOffset.UtcNow;
        _config.App.CloudLastError = "";
        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config, CancellationToken.None);
        await _storage.SaveConfigVersionAsync(package, CancellationToken.None);
        await RebuildEngineAsync(startEngine);
        await RefreshIncidentsAsync();
        await RefreshUptimeAsync();
        LoadSettingsIntoUi();
        UpdateTechnicalUi();
        UpdateCounts();
        RestartCloudTimer();
    }

    private async Task SaveAndApplyConfigAsync(bool bumpRevision, string comment)
    {
        // Service mode is checked again on every save, so the engine is not started locally while
        // the Windows monitor service runs.
        _serviceMode = _licenseState.IsValid && WindowsServiceState.IsMonitorServiceRunning();
        bool startEngine = _licenseState.IsValid && !_serviceMode && (_engine?.IsRunning ?? true);
        // Normalizing before the package is built makes the checksum cover the normalized config.
        ConfigFileService.Normalize(_config);
        if (bumpRevision)
        {
            PrepareConfigRevision(comment);
        }
        ConfigPackage package = ConfigPackageService.CreatePackage(_config, CurrentActor, comment, false);
        // The checksum is written after packaging, so the saved config carries the checksum of its
        // own version record.
        _config.App.ConfigChecksum = package.Checksum;
        await _storage.SaveConfigAsync(_config, CancellationToken.None);
        await _storage.SaveConfigVersionAsync(package, CancellationToken.None);
        await RebuildEngineAsync(startEngine);
        await RefreshIncidentsAsync();
        await RefreshUptimeAsync();
        LoadSettingsIntoUi();
        UpdateTechnicalUi();
        RestartCloudTimer();
        RestartDiscoveryAutoScanTimer();
    }
}
