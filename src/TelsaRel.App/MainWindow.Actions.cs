/*
 * Moves monitoring data from storage into the observable collections bound to the main window, and
 * packs the current state into a cloud snapshot. RefreshUiFromStorageAsync is the full refresh
 * pass. It first decides service mode and reloads a changed config. It then reloads incidents,
 * raises toasts for newly opened ones, and reloads events, deliveries, discovery results and
 * uptime. In service mode it also overlays the latest stored samples onto device checks, and it
 * finishes by redrawing the map and chart. Events and incidents are shown through collection views
 * whose filters read the window's combo boxes and search box, so every change ends with a view
 * Refresh. UpsertIncident and AddEventToUi update the same collections one item at a time without
 * a full reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EventLogEntry = TelsaRel.App.Models.EventLogEntry;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using Forms = System.Windows.Forms;

namespace TelsaRel.App;

public partial class MainWindow
{
    /// <summary>
    /// The counts cover every device, but the JSON payload lists at most 500 devices and 100 open
    /// incidents. With 600 devices the snapshot reports 600 in total while the payload holds only
    /// the first 500. An incident counts as open when it is Active or Acknowledged, in both the
    /// count and the payload.
    /// </summary>
    private CloudSyncSnapshot BuildCloudSyncSnapshot()
    {
        var openIncidents = _incidents.Count(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged);
        var snapshotPayload = new
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Devices = _devices
                .Select(device => new
                {
                    device.Device.Id,
                    device.Name,
                    device.Group,
                    device.Host,
                    device.StatusText,
                    device.StatusMessage,
                    device.LastResponseMs,
                    device.UptimePercent
                })
                .Take(500)
                .ToList(),
            Incidents = _incidents
                .Where(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged)
                .Take(100)
                .Select(incident => new
                {
                    incident.Incident.Id,
                    incident.Incident.DeviceName,
                    incident.Incident.ProblemType,
                    incident.Incident.State,
                    incident.Incident.StartedAtUtc
                })
                .ToList()
        };
        // Serialized with the same options used for config, so property naming and formatting
        // match the config JSON.
        var payloadJson = JsonSerializer.Serialize(snapshotPayload, JsonConfigSerializer.Options);
        return new CloudSyncSnapshot(
            _devices.Count,
            _devices.Count(device => device.Status == DeviceStatus.Online),
            _devices.Count(device => device.Status == DeviceStatus.Warning),
            _devices.Count(device => device.Status == DeviceStatus.Critical),
            _devices.Count(device => device.Status == DeviceStatus.Offline),
            openIncidents,
            payloadJson);
    }

    /// <summary>
    /// The collection is cleared before the await, so the grid stays empty while storage loads. Up
    /// to 500 entries are loaded, the same cap that AddEventToUi keeps.
    /// </summary>
    private async Task LoadRecentEventsAsync()
    {
        _events.Clear();
        var entries = await _storage.LoadRecentEventsAsync(500);
        foreach (var entry in entries)
        {
            _events.Add(new EventLogViewModel(entry));
        }

        // The device filter list is rebuilt before the view refresh because FilterEvent reads the
        // selected device.
        RefreshEventDevicesUi();
        _eventsView.Refresh();
    }

    /// <summary>
    /// Filter predicate for the events view. An item must pass the period, level, device and search
    /// checks in that order, and the first failed check rejects it.
    /// </summary>
    private bool FilterEvent(object item)
    {
        if (item is not EventLogViewModel entry)
        {
            return false;
        }

        if (!IsEventInSelectedPeriod(entry.TimestampUtc))
        {
            return false;
        }

        // A missing selection or the tag "All" disables the level filter. Otherwise the tag is
        // compared case-insensitively with the enum name of the entry's level.
        var selectedLevel = (EventLevelFilterBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        if (!selectedLevel.Equals("All", StringComparison.OrdinalIgnoreCase)
            && !entry.Entry.Level.ToString().Equals(selectedLevel, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var selectedDevice = EventDeviceFilterBox?.SelectedItem?.ToString();
        // "Все устройства" is the all-devices entry added by RefreshEventDevicesUi, and the two
        // strings must stay identical. An empty selection also disables this filter.
        if (!string.IsNullOrWhiteSpace(selectedDevice)
            && !selectedDevice.Equals("Все устройства", StringComparison.OrdinalIgnoreCase)
            && !entry.DeviceName.Equals(selectedDevice, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The search text is trimmed, and a match in any one of the four displayed fields is
        // enough. The level is searched through the view model's text, not the enum.
        var search = EventSearchBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        return entry.DeviceName.Contains(search, StringComparison.OrdinalIgnoreCase)
               || entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase)
               || entry.Details.Contains(search, StringComparison.OrdinalIgnoreCase)
               || entry.Level.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unknown tag falls back to a rolling 24 hours.
    /// </summary>
    private bool IsEventInSelectedPeriod(DateTimeOffset timestampUtc)
    {
        var selectedPeriod = (EventPeriodFilterBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "24h";
        var local = timestampUtc.ToLocalTime();

        // "Today" compares local calendar dates, while the other periods are rolling windows back
        // from now. For example, an event at 23:30 yesterday fails "Today" at 08:00 but passes the
        // 24h window.
        return selectedPeriod switch
        {
            "Today" => local.Date == DateTime.Today,
            "Week" => timestampUtc >= DateTimeOffset.UtcNow.AddDays(-7),
            "Month" => timestampUtc >= DateTimeOffset.UtcNow.AddMonths(-1),
            _ => timestampUtc >= DateTimeOffset.UtcNow.AddHours(-24)
        };
    }

    /// <summary>
    /// Returns early when the combo box does not exist yet, for example before the XAML has loaded.
    /// </summary>
    private void RefreshEventDevicesUi()
    {
        if (EventDeviceFilterBox == null)
        {
            return;
        }

        // The selection is captured before clearing, because clearing the item list drops it.
        var selected = EventDeviceFilterBox.SelectedItem?.ToString();
        _eventDevices.Clear();
        _eventDevices.Add("Все устройства");
        // Names are de-duplicated case-insensitively, so "Router" and "router" appear once, under
        // the spelling met first.
        foreach (var device in _events
                     .Select(entry => entry.DeviceName)
                     .Where(name => !string.IsNullOrWhiteSpace(name))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(name => name))
        {
            _eventDevices.Add(device);
        }

        // The previous device stays selected only if it still appears among the loaded events.
        // Otherwise the selection falls back to all devices.
        EventDeviceFilterBox.SelectedItem = !string.IsNullOrWhiteSpace(selected) && _eventDevices.Contains(selected)
            ? selected
            : "Все устройства";
    }

    private void ConfigureEventGridColumns()
    {
        // Does nothing until the grid has at least the five expected columns.
        if (EventsGrid.Columns.Count < 5)
        {
            return;
        }

        var ellipsisStyle = TryFindResource("EllipsisTextBlockStyle") as Style;
        ConfigureEventColumn(0, "Время", "TimestampText", 150, 130, isFillColumn: false);
        // Column 1 gets only a header and a width; its binding and cell style are left as defined
        // elsewhere.
        EventsGrid.Columns[1].Header = "Уровень";
        EventsGrid.Columns[1].Width = new DataGridLength(145);
        EventsGrid.Columns[1].MinWidth = 125;
        ConfigureEventColumn(2, "Устройство", "DeviceName", 170, 140, isFillColumn: false);
        ConfigureEventColumn(3, "Событие", "Message", 220, 160, isFillColumn: false);
        ConfigureEventColumn(4, "Детали", "Details", 1, 220, isFillColumn: true);
        // These assignments run after the helper calls and replace the widths set there. Columns 0
        // to 2 end up with fixed pixel widths, and columns 3 and 4 split the remaining space in a
        // 0.9 to 1.1 ratio.
        EventsGrid.Columns[0].Width = new DataGridLength(128);
        EventsGrid.Columns[0].MinWidth = 112;
        EventsGrid.Columns[1].Width = new DataGridLength(146);
        EventsGrid.Columns[1].MinWidth = 136;
        EventsGrid.Columns[2].Width = new DataGridLength(126);
        EventsGrid.Columns[2].MinWidth = 112;
        EventsGrid.Columns[3].Width = new DataGridLength(0.90, DataGridLengthUnitType.Star);
        EventsGrid.Columns[3].MinWidth = 145;
        EventsGrid.Columns[4].Width = new DataGridLength(1.10, DataGridLengthUnitType.Star);
        EventsGrid.Columns[4].MinWidth = 160;

        // Sets a one-way binding on any bound column, with null shown as empty text. The cell
        // style is applied only to text columns.
        void ConfigureEventColumn(int index, string header, string bindingPath, double width, double minWidth, bool isFillColumn)
        {
            var column = EventsGrid.Columns[index];
            column.Header = header;
            column.Width = new DataGridLength(width);
            column.MinWidth = minWidth;
            if (column is DataGridBoundColumn boundColumn)
            {
                boundColumn.Binding = new Binding(bindingPath)
                {
                    Mode = BindingMode.OneWay,
                    TargetNullValue = ""
                };
            }

            if (column is not DataGridTextColumn textColumn)
            {
                return;
            }

            var setter = new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            var wrapSetter = new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            // Derives from the shared EllipsisTextBlockStyle when that resource is found, so local
            // setters add to it rather than replace it.
            var style = ellipsisStyle != null
                ? new Style(typeof(TextBlock), ellipsisStyle)
                : new Style(typeof(TextBlock));
            style.Setters.Add(setter);
            // The fill column swaps trimming for wrapping, so long Details text wraps instead of
            // being cut off.
            if (isFillColumn)
            {
                style.Setters.Remove(setter);
                style.Setters.Add(wrapSetter);
            }

            textColumn.ElementStyle = style;
        }
    }

    private void ConfigureStatsGridColumns()
    {
        // Requires the seven columns the statistics grid defines, and otherwise leaves the grid
        // untouched.
        if (StatsGrid.Columns.Count < 7)
        {
            return;
        }

        var ellipsisStyle = TryFindResource("EllipsisTextBlockStyle") as Style;
        ConfigureStatsColumn(0, "Устройство", "Name", 220, 170, isFillColumn: false);
        ConfigureStatsColumn(1, "Группа", "Group", 140, 110, isFillColumn: false);
        // The status column keeps its own binding and template; only the header and width change.
        StatsGrid.Columns[2].Header = "Статус";
        StatsGrid.Columns[2].Width = new DataGridLength(130);
        StatsGrid.Columns[2].MinWidth = 118;
        ConfigureStatsColumn(3, "Проверок", "TotalSamples", 90, 80, isFillColumn: false);
        ConfigureStatsColumn(4, "Успешно", "SuccessSamples", 95, 85, isFillColumn: false);
        // The format turns an uptime of 99.456 into "99.5%".
        ConfigureStatsColumn(5, "Uptime 24ч", "UptimePercent", 115, 105, isFillColumn: false, stringFormat: "{0:0.0}%");
        ConfigureStatsColumn(6, "Последнее сообщение", "StatusMessage", 1, 260, isFillColumn: true);

        void ConfigureStatsColumn(int index, string header, string bindingPath, double width, double minWidth, bool isFillColumn, string? stringFormat = null)
        {
            var column = StatsGrid.Columns[index];
            column.Header = header;
            // For the fill column the width argument is a star weight, so a value of 1 means 1* of
            // the leftover space.
            column.Width = isFillColumn ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width);
            column.MinWidth = minWidth;

            // Binding and style are set only on text columns, so other column types keep their
            // XAML binding.
            if (column is DataGridTextColumn textColumn)
            {
                textColumn.Binding = new Binding(bindingPath)
                {
                    Mode = BindingMode.OneWay,
                    StringFormat = stringFormat,
                    TargetNullValue = ""
                };

                var setter = new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                var wrapSetter = new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                var style = ellipsisStyle != null
                    ? new Style(typeof(TextBlock), ellipsisStyle)
                    : new Style(typeof(TextBlock));
                style.Setters.Add(setter);
                if (isFillColumn)
                {
                    style.Setters.Remove(setter);
                    style.Setters.Add(wrapSetter);
                }

                textColumn.ElementStyle = style;
            }
        }
    }

    /// <summary>
    /// Reloads up to 200 incidents and keeps the user's selection and any typed admin and comment
    /// text across the reload.
    /// </summary>
    private async Task RefreshIncidentsAsync()
    {
        var incidents = await _storage.LoadRecentIncidentsAsync(200);
        var selectedId = (IncidentsGrid.SelectedItem as IncidentViewModel)?.Id;
        // The box texts are captured before the collection is cleared, and they are restored only
        // if the same incident is selected again afterwards.
        var (adminText, commentText) = (IncidentAdminBox.Text, IncidentCommentBox.Text);
        _incidents.Clear();
        foreach (var incident in incidents)
        {
            _incidents.Add(CreateIncidentViewModel(incident));
        }

        _incidentsView.Refresh();
        // Reselects by id. No earlier selection, or an incident that is no longer loaded, yields
        // no selection.
        IncidentsGrid.SelectedItem = _incidents.FirstOrDefault(incident => incident.Id == selectedId);
        if (IncidentsGrid.SelectedItem != null)
        {
            (IncidentAdminBox.Text, IncidentCommentBox.Text) = (adminText, commentText);
        }

        // If reselection failed, a visible incident is chosen. When none is chosen, the first row
        // is selected as a last fallback.
        SelectFirstVisibleIncidentIfNeeded();
        UpdateIncidentFiltersUi();
        if (_incidents.Count > 0 && IncidentsGrid.SelectedItem == null)
        {
            IncidentsGrid.SelectedIndex = 0;
        }

        UpdateCounts();
    }

    /// <summary>
    /// Devices missing from the 24-hour summary are reset to zero so that values from an earlier
    /// refresh do not linger.
    /// </summary>
    private async Task RefreshUptimeAsync()
    {
        if (_storage == null)
        {
            return;
        }

        var uptime = await _storage.LoadUptimeAsync(DateTimeOffset.UtcNow.AddHours(-24));
        // Device properties and summary labels are updated through the dispatcher, on the UI
        // thread.
        await Dispatcher.InvokeAsync(() =>
        {
            foreach (var device in _devices)
            {
                if (uptime.TryGetValue(device.Device.Id, out var summary))
                {
                    device.TotalSamples = summary.TotalSamples;
                    device.SuccessSamples = summary.SuccessSamples;
                    device.UptimePercent = summary.UptimePercent;
                }
                else
                {
                    device.TotalSamples = 0;
                    device.SuccessSamples = 0;
                    device.UptimePercent = 0;
                }
            }

            UpdateStatisticsSummaryUi();
        });

        await DrawLatencyChartAsync();
    }

    /// <summary>
    /// Fleet-wide totals for the statistics header, built from the per-device sample counts that
    /// RefreshUptimeAsync sets.
    /// </summary>
    private void UpdateStatisticsSummaryUi()
    {
        var totalSamples = _devices.Sum(device => device.TotalSamples);
        var successSamples = _devices.Sum(device => device.SuccessSamples);
        var failedSamples = Math.Max(0, totalSamples - successSamples);
        // The uptime is the pooled success ratio over all samples. For example, 950 successes out
        // of 1000 show as "95.0%". With no samples the label shows the no-data text.
        StatsUptime24Text.Text = totalSamples == 0 ? "нет данных" : $"{successSamples * 100.0 / totalSamples:0.0}%";
        StatsFailures24Text.Text = failedSamples.ToString(CultureInfo.CurrentCulture);

        var latencies = _devices
            .Select(device => device.LastResponseMs)
            .Where(response => response.HasValue)
            .Select(response => response!.Value)
            .ToList();
        // Averages the last response of only those devices that have one.
        StatsAverageLatencyText.Text = latencies.Count == 0 ? "нет данных" : $"{latencies.Average():0} мс";

        // The worst device is the one with the most failed samples, and ties go to the lower
        // uptime. When no device has samples, or the worst has zero failures, the label reads "нет
        // проблем".
        var worst = _devices
            .Where(device => device.TotalSamples > 0)
            .Select(device => new { Device = device, Failed = Math.Max(0, device.TotalSamples - device.SuccessSamples) })
            .OrderByDescending(item => item.Failed)
            .ThenBy(item => item.Device.UptimePercent)
            .FirstOrDefault();
        if (worst == null || worst.Failed == 0)
        {
            StatsWorstDeviceText.Text = "нет проблем";
            StatsWorstDeviceText.ToolTip = null;
        }
        else
        {
            StatsWorstDeviceText.Text = $"{worst.Device.Name} ({worst.Failed})";
            StatsWorstDeviceText.ToolTip = $"{worst.Device.Name}: {worst.Failed} ошибок за 24 часа";
        }
    }

    private async Task RefreshUiFromStorageAsync()
    {
        if (_storage == null)
        {
            return;
        }

        // Service mode needs both a valid license and a running monitor service. The config reload
        // and the sample overlay below depend on it, so it is decided first.
        _serviceMode = _licenseState.IsValid && WindowsServiceState.IsMonitorServiceRunning();
        await ReloadServiceConfigIfChangedAsync();
        await RefreshIncidentsAsync();
        // Runs right after the incident reload so that it sees the fresh list.
        ShowToastsForNewActiveIncidents();
        await LoadRecentEventsAsync();
        await RefreshNotificationDeliveriesAsync();
        await RefreshDiscoveryResultsAsync();
        await RefreshUptimeAsync();
        if (_serviceMode)
        {
            await ApplyLatestSamplesFromStorageAsync();
        }
        RenderClubMap();
        await DrawLatencyChartAsync();
        UpdateCounts();
    }

    /// <summary>
    /// Applies config changes written to storage, and only while in service mode.
    /// </summary>
    private async Task ReloadServiceConfigIfChangedAsync()
    {
        if (!_serviceMode || _storage == null || _config == null)
        {
            return;
        }

        // A null load falls back to the current config, which serializes identically, so nothing
        // changes.
        var freshConfig = await _storage.LoadConfigAsync() ?? _config;
        var currentJson = JsonConfigSerializer.Serialize(_config);
        var freshJson = JsonConfigSerializer.Serialize(freshConfig);
        // Change detection compares serialized JSON, so any difference in a serialized value
        // counts as a change.
        if (currentJson == freshJson)
        {
            return;
        }

        // The new config is installed before the engine rebuild and the UI reload, which read
        // _config.
        _config = freshConfig;
        await RebuildEngineAsync(false);
        LoadSettingsIntoUi();
        UpdateTechnicalUi();
    }

    /// <summary>
    /// Overlays each check's most recent stored sample from the last 7 days, keyed by check id, and
    /// then recomputes each device's status.
    /// </summary>
    private async Task ApplyLatestSamplesFromStorageAsync()
    {
        if (_storage == null)
        {
            return;
        }

        var latest = await _storage.LoadLatestSamplesAsync(DateTimeOffset.UtcNow.AddDays(-7));
        var now = DateTimeOffset.UtcNow;
        await Dispatcher.InvokeAsync(() =>
        {
            foreach (var device in _devices)
            {
                foreach (var state in device.Checks)
                {
                    // Disabled checks are forced to Muted with cleared latency and counters,
                    // whether or not a sample exists.
                    if (!state.Config.IsEnabled)
                    {
                        state.Status = DeviceStatus.Muted;
                        state.LastMessage = "Проверка выключена";
                        state.LastResponseMs = null;
                        state.ConsecutiveFailures = 0;
                        state.ConsecutiveSuccesses = 0;
                        continue;
                    }

                    // Checks without a recent sample keep their previous state.
                    if (!latest.TryGetValue(state.Config.Id, out var sample))
                    {
                        continue;
                    }

                    state.LastCheckedUtc = sample.TimestampUtc;
                    state.LastResponseMs = sample.ResponseMs;
                    state.LastMessage = sample.Message;
                    state.Status = ParseSampleStatus(sample.Status, sample.Success);
                    // Only the last sample is known, so each streak counter is set to 1 or 0
                    // rather than carried forward.
                    state.ConsecutiveFailures = sample.Success ? 0 : 1;
                    state.ConsecutiveSuccesses = sample.Success ? 1 : 0;
                }

                ApplyDeviceStatusFromChecks(device, now);
            }
        });
    }

    /// <summary>
    /// Parses the stored status name case-insensitively. For an unrecognized name the success flag
    /// decides, so a failed sample with an unknown status becomes Offline.
    /// </summary>
    private static DeviceStatus ParseSampleStatus(string status, bool success)
    {
        return Enum.TryParse<DeviceStatus>(status, true, out var parsed)
            ? parsed
            : success ? DeviceStatus.Online : DeviceStatus.Offline;
    }

    private static void ApplyDeviceStatusFromChecks(DeviceRuntimeState state, DateTimeOffset now)
    {
        // Dependency suppression is cleared before evaluation, so the device status here comes
        // only from its own checks.
        state.DependencySuppressed = false;
        state.DependencyMessage = "";
        var (status, message, latency) = DeviceStatusEvaluator.DetermineBaseStatus(state, now, DeviceStatus.Muted);
        state.Status = status;
        state.StatusMessage = message;
        state.LastResponseMs = latency;

        // The device's last-checked time is the newest time among its checks, and null if none has
        // been checked.
        var lastCheck = state.Checks.Where(check => check.LastCheckedUtc.HasValue).OrderByDescending(check => check.LastCheckedUtc).FirstOrDefault();
        state.LastCheckedUtc = lastCheck?.LastCheckedUtc;
    }

    private void UpsertIncident(IncidentRecord incident)
    {
        // A new incident is inserted at the top. An existing one is updated in place, so its row
        // and any selection of it survive.
        var existing = _incidents.FirstOrDefault(item => item.Id == incident.Id);
        if (existing == null)
        {
            _incidents.Insert(0, CreateIncidentViewModel(incident));
        }
        else
        {
            // The device reference and lookup are refreshed before raising change notifications,
            // so bindings read the updated values.
            existing.Device = FindDevice(incident.DeviceId);
            existing.UpdateDeviceLookup(_config.Devices);
            existing.Incident = incident;
            existing.RaiseAll();
        }

        // Ends with the same refresh steps as RefreshIncidentsAsync.
        _incidentsView.Refresh();
        SelectFirstVisibleIncidentIfNeeded();
        UpdateIncidentFiltersUi();
        UpdateCounts();
    }

    private void AddEventToUi(EventLogEntry entry)
    {
        // The newest event goes first, and the oldest is dropped from the end to keep the 500 cap
        // used by LoadRecentEventsAsync.
        _events.Insert(0, new EventLogViewModel(entry));
        while (_events.Count > 500)
        {
            _events.RemoveAt(_events.Count - 1);
        }

        RefreshEventDevicesUi();
        _eventsView.Refresh();
    }

    /// <summary>
    /// Marks all currently open incidents as already toasted, so only incidents opened afterwards
    /// raise a toast.
    /// </summary>
    private void SeedToastIncidents()
    {
        _toastIncidentIds.Clear();
        foreach (var incident in _incidents.Where(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged))
        {
            _toastIncidentIds.Add(incident.Id);
        }
    }

    private void ShowToastsForNewActiveIncidents()
    {
        foreach (var incident in _incidents.Where(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged))
        {
            // Add returns false for an id already in the set, so each open incident is toasted at
            // most once.
            if (!_toastIncidentIds.Add(incident.Id))
            {
                continue;
            }

            // The id is already recorded at this point, so an incident whose device cannot be
            // found is never toasted on a later pass either.
            var device = FindDevice(incident.Incident.DeviceId);
            if (device == null)
            {
                continue;
            }

            WindowsToastService.ShowAlert(new AlertNotification
            {
                Incident = incident.Incident,
                Device = device,
                IsReminder = false
            });
        }
    }
}
