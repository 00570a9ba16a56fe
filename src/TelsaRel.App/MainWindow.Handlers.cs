/*
 * Event handlers for the main window. They export statistics and reports through save dialogs, and
 * they edit the user list with a guard that keeps at least one enabled administrator. They also
 * act on incidents, filter the device and event views, move and zoom the club map, and link the
 * network tree to the device grid. Maintenance can be set or lifted for a group, a tree branch or
 * the selected devices. Every handler works on the same shared fields (`_config`, `_storage`,
 * `_engine`, `_devices` and the collection views) and refreshes the affected parts of the UI after
 * it changes them.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using EventLogEntry = TelsaRel.App.Models.EventLogEntry;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.App.Windows;

namespace TelsaRel.App;

public partial class MainWindow
{
    private async Task ExportStatsAsync(string format)
    {
        // The refresh is awaited before the save dialog opens, so it runs even when the user then
        // cancels the dialog.
        await RefreshUptimeAsync();
        // The default name combines a fixed prefix, the local time as yyyyMMdd-HHmmss and the
        // format as the extension; format "csv" gives netwatch-stats-24h-<date>-<time>.csv.
        var path = PromptExportPath($"netwatch-stats-24h-{DateTime.Now:yyyyMMdd-HHmmss}.{format}", format);
        // A cancelled dialog returns null, which ends the export quietly with no message.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The format is compared case-insensitively; any value other than csv, not only
            // "json", falls through to the JSON exporter.
            if (format.Equals("csv", StringComparison.OrdinalIgnoreCase))
                await ExportService.ExportStatsCsvAsync(path, _devices);
            else
                await ExportService.ExportStatsJsonAsync(path, _devices);
            MessageBox.Show(this, "Статистика экспортирована.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // Any exception from the exporter is shown to the user instead of propagating, which
            // matters because the callers are async void handlers.
            MessageBox.Show(this, exception.Message, "Экспорт", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ExportReportAsync(string format)
    {
        await RefreshUptimeAsync();
        var path = PromptReportPath($"netwatch-report-{DateTime.Now:yyyyMMdd-HHmmss}.{format}", format);
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Any format other than html is written as PDF, and only the HTML export receives the
            // event log.
            if (format.Equals("html", StringComparison.OrdinalIgnoreCase))
                await ReportService.ExportHtmlAsync(path, _config.App.ClubName, _devices, _incidents, _events);
            else
                await ReportService.ExportPdfAsync(path, _config.App.ClubName, _devices, _incidents);
            MessageBox.Show(this, $"Report exported: {path}", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Экспорт", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string? PromptExportPath(string fileName, string format)
    {
        // Each filter entry is a "description|pattern" pair, so the combined filter ends up as
        // four pipe-separated parts: the chosen type followed by the all-files entry.
        var filter = format.Equals("csv", StringComparison.OrdinalIgnoreCase) ? "CSV (*.csv)|*.csv" : "JSON (*.json)|*.json";
        var dialog = new SaveFileDialog { Title = "Экспорт", Filter = $"{filter}|Все файлы (*.*)|*.*", FileName = fileName };
        // ShowDialog returns a nullable bool, and only an explicit true counts as confirmation;
        // false or null both yield null.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private string? PromptReportPath(string fileName, string format)
    {
        var filter = format.Equals("html", StringComparison.OrdinalIgnoreCase) ? "HTML (*.html)|*.html" : "PDF (*.pdf)|*.pdf";
        var dialog = new SaveFileDialog { Title = "Report export", Filter = $"{filter}|All files (*.*)|*.*", FileName = fileName };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async void AddUser_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUserAdminMode()) return;
        // The dialog starts from default values for a new enabled operator and is given the
        // current user list; the final true argument is the only difference from the edit path.
        var dialog = new UserEditorWindow(new UserAccount { Username = "operator", DisplayName = "Оператор", Role = UserRole.Operator, IsEnabled = true }, _config.App.Users, true) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The account is added only after the dialog confirms; cancelling leaves the config
        // unchanged.
        _config.App.Users.Add(dialog.User);
        await SaveUsersAsync();
    }

    private async void EditUser_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUserAdminMode()) return;
        if (UsersGrid.SelectedItem is not UserAccount selected) return;
        // The dialog edits a copy, so cancelling or failing the administrator check leaves the
        // selected row untouched.
        var draft = CopyUser(selected);
        var dialog = new UserEditorWindow(draft, _config.App.Users, false) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Blocks a change that would take away the last enabled administrator: with enabled admins
        // A and B, demoting A is allowed because the count excluding A is 1; if B is disabled, the
        // count is 0 and the edit is refused.
        if (selected.Role == UserRole.Administrator && selected.IsEnabled && (draft.Role != UserRole.Administrator || !draft.IsEnabled) && CountEnabledAdministrators(selected.Id) == 0)
        {
            MessageBox.Show(this, "Нельзя отключить или понизить последнего администратора.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Fields are copied back one by one onto the existing object, so it keeps its Id and its
        // place in the list.
        selected.Username = draft.Username;
        selected.DisplayName = draft.DisplayName;
        selected.Role = draft.Role;
        selected.PasswordProtected = draft.PasswordProtected;
        selected.IsEnabled = draft.IsEnabled;
        await SaveUsersAsync();
    }

    private async void DeleteUser_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUserAdminMode()) return;
        if (UsersGrid.SelectedItem is not UserAccount selected) return;
        // The last-administrator check runs before the confirmation prompt, so the user is never
        // asked to confirm a deletion that would be refused.
        if (selected.Role == UserRole.Administrator && selected.IsEnabled && CountEnabledAdministrators(selected.Id) == 0)
        {
            MessageBox.Show(this, "Нельзя удалить последнего администратора.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(this, $"Удалить пользователя \"{selected.Username}\"?", "RENVETRA NetWatch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removal goes by Id rather than by reference, so every entry carrying that Id is removed.
        _config.App.Users.RemoveAll(user => user.Id == selected.Id);
        await SaveUsersAsync();
    }

    private async Task SaveUsersAsync()
    {
        // The config is normalized before it is written, so the saved file and the refreshed grid
        // reflect the normalized data.
        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config);
        RefreshUsersUi();
        // The session ends when no enabled account matches the signed-in user by username
        // (case-insensitive) and role, for example after users demote, rename or disable
        // themselves.
        if (_currentUser != null && !_config.App.Users.Any(user => user.IsEnabled && user.Username.Equals(_currentUser.Username, StringComparison.OrdinalIgnoreCase) && user.Role == _currentUser.Role))
        {
            _technicalMode = false;
            _currentUser = null;
        }
        // The technical and count displays are refreshed in every case, not only when the session
        // was ended.
        UpdateTechnicalUi();
        UpdateCounts();
    }

    private int CountEnabledAdministrators(string exceptUserId)
    {
        // Passing the Id of the account being changed asks whether any other enabled administrator
        // would remain without it.
        return _config.App.Users.Count(user => user.Id != exceptUserId && user.IsEnabled && user.Role == UserRole.Administrator);
    }

    private static UserAccount CopyUser(UserAccount user)
    {
        // Copies all six editable properties into a new object, so the dialog's edits never reach
        // the original until they are copied back.
        return new UserAccount
        {
            Id = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Role = user.Role,
            PasswordProtected = user.PasswordProtected,
            IsEnabled = user.IsEnabled
        };
    }

    private async void AcknowledgeIncident_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperateMode()) return;
        // Requires a running engine and an incident whose view model reports that it can be
        // acknowledged; otherwise the click does nothing.
        if (_engine == null || IncidentsGrid.SelectedItem is not IncidentViewModel incident || !incident.CanAcknowledge) return;
        // A blank administrator box falls back to the current actor.
        var actor = string.IsNullOrWhiteSpace(IncidentAdminBox.Text) ? CurrentActor : IncidentAdminBox.Text;
        await _engine.AcknowledgeIncidentAsync(incident.Incident, actor, IncidentCommentBox.Text);
        UpdateIncidentDetailsState();
        UpdateIncidentFiltersUi();
    }

    private void IncidentFilter_Click(object sender, RoutedEventArgs e)
    {
        // The filter key is taken from the Tag of the clicked element; an element without a string
        // Tag is ignored.
        if (sender is not FrameworkElement element || element.Tag is not string filter) return;
        _incidentFilter = filter;
        // Refreshing reapplies the filter; the current selection may now be hidden, so the first
        // visible incident is selected next.
        _incidentsView.Refresh();
        SelectFirstVisibleIncidentIfNeeded();
        UpdateIncidentFiltersUi();
    }

    private async void AssignIncident_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperateMode()) return;
        // Unlike acknowledging, assigning needs only storage, because it writes the incident
        // directly instead of going through the engine.
        if (_storage == null || IncidentsGrid.SelectedItem is not IncidentViewModel incident) return;
        var actor = string.IsNullOrWhiteSpace(IncidentAdminBox.Text) ? CurrentActor : IncidentAdminBox.Text.Trim();
        incident.Incident.AcknowledgedBy = actor;
        incident.Incident.AdminComment = IncidentCommentBox.Text.Trim();
        // The history line uses local time in the short general format, followed by the actor.
        incident.Incident.EventHistory.Add($"{DateTimeOffset.Now:g}: назначено ({actor})");
        // The incident is saved before its event entry, so a failure while logging still leaves
        // the assignment stored.
        await _storage.InsertOrUpdateIncidentAsync(incident.Incident);
        await _storage.AddEventAsync(new EventLogEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Level = EventLevel.Info,
            DeviceId = incident.Incident.DeviceId,
            DeviceName = incident.DeviceName,
            Message = "Инцидент назначен",
            Details = actor
        });
        // The incident's fields were changed directly, so the view model raises change
        // notifications for all of them to update the bindings.
        incident.RaiseAll();
        // The recent events are reloaded so that the entry just added appears in the event list.
        await LoadRecentEventsAsync();
        UpdateIncidentDetailsState();
        UpdateIncidentFiltersUi();
    }

    private async void MuteIncident15_Click(object sender, RoutedEventArgs e)
    {
        await SetIncidentMaintenanceAsync(TimeSpan.FromMinutes(15), "заглушение инцидента на 15 минут");
    }

    private async void IncidentMaintenance_Click(object sender, RoutedEventArgs e)
    {
        await SetIncidentMaintenanceAsync(null, "обслуживание по инциденту");
    }

    private void OpenIncidentBranch_Click(object sender, RoutedEventArgs e)
    {
        if (IncidentsGrid.SelectedItem is not IncidentViewModel incident) return;
        // The branch opened is the root-cause device's branch if there is one, otherwise the
        // incident's own device's.
        var targetId = string.IsNullOrWhiteSpace(incident.Incident.RootCauseDeviceId) ? incident.Incident.DeviceId : incident.Incident.RootCauseDeviceId;
        ShowTab(NetworkTreeTab);
        // Selection is queued on the dispatcher so it runs after the tab switch has been
        // processed.
        Dispatcher.BeginInvoke(() => SelectNetworkTreeNodeByDeviceId(targetId));
    }

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCounts();
        UpdateTechnicalUi();
        UpdateActionToolbarState();
    }

    private bool FilterDevice(object item)
    {
        // Items that are not device states are hidden.
        if (item is not DeviceRuntimeState state) return false;
        // The null-conditional access lets the filter run before the filter controls exist, in
        // which case no group filter applies.
        var selectedGroup = MonitoringGroupFilterBox?.SelectedItem?.ToString();
        if (!string.IsNullOrWhiteSpace(selectedGroup) &&
            !selectedGroup.Equals("Все группы", StringComparison.OrdinalIgnoreCase))
        {
            // Devices with a blank group are matched under the "Без группы" label; the group
            // maintenance code uses the same label.
            var group = string.IsNullOrWhiteSpace(state.Group) ? "Без группы" : state.Group;
            if (!group.Equals(selectedGroup, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // An empty or whitespace query shows every device that passed the group check.
        var query = DeviceSearchBox?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query)) return true;
        // One filter value is passed by reference to each field check, and the OR chain stops at
        // the first field that matches.
        var filter = new SearchFilter { query = query };
        return
            ContainsQuery(state.Name, ref filter) ||
            ContainsQuery(state.Group, ref filter) ||
            ContainsQuery(state.Type, ref filter) ||
            ContainsQuery(state.Host, ref filter) ||
            ContainsQuery(state.Location, ref filter) ||
            ContainsQuery(state.StatusText, ref filter) ||
            ContainsQuery(state.StatusMessage, ref filter) ||
            ContainsQuery(state.DependencyMessage, ref filter);
    }

    private void MonitoringGroupFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        _devicesView.Refresh();
    }

    private void DeviceSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _devicesView.Refresh();
    }

    private void ClearDeviceSearch_Click(object sender, RoutedEventArgs e)
    {
        DeviceSearchBox.Text = "";
        _devicesView.Refresh();
    }

    private void EventFilter_Changed(object? sender, EventArgs e)
    {
        if (_eventsView == null) return;
        _eventsView.Refresh();
    }

    private void EventSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_eventsView == null) return;
        _eventsView.Refresh();
    }

    private void ClearEventSearch_Click(object sender, RoutedEventArgs e)
    {
        EventSearchBox.Text = "";
        _eventsView?.Refresh();
    }

    private async void StatsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await DrawLatencyChartAsync();
    }

    private async void LatencyPeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await DrawLatencyChartAsync();
    }

    private void RefreshMap_Click(object sender, RoutedEventArgs e)
    {
        RenderClubMap();
    }

    private void MapZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Each zoom step changes the factor by 0.1; from 1.0 one zoom-in requests 1.1.
        SetClubMapZoom(_clubMapZoom + 0.1);
    }

    private void MapZoomOut_Click(object sender, RoutedEventArgs e)
    {
        SetClubMapZoom(_clubMapZoom - 0.1);
    }

    private void MapZoomReset_Click(object sender, RoutedEventArgs e)
    {
        SetClubMapZoom(1.0);
    }

    private void MapCenter_Click(object sender, RoutedEventArgs e)
    {
        // Queued on the dispatcher so the offsets are computed after pending layout has finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The canvas size is scaled by the zoom factor to get the scrollable extent.
            var width = ClubMapCanvas.ActualWidth * _clubMapZoom;
            var height = ClubMapCanvas.ActualHeight * _clubMapZoom;
            // The offset centres the content in the viewport: a width of 800 at zoom 1.5 is 1200,
            // and with a 600-wide viewport the offset is 300; content narrower than the viewport
            // gives 0.
            ClubMapScrollViewer.ScrollToHorizontalOffset(Math.Max(0, (width - ClubMapScrollViewer.ViewportWidth) / 2));
            ClubMapScrollViewer.ScrollToVerticalOffset(Math.Max(0, (height - ClubMapScrollViewer.ViewportHeight) / 2));
        }));
    }

    private void IncidentsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IncidentsGrid.SelectedItem is IncidentViewModel incident)
        {
            IncidentCommentBox.Text = incident.AdminComment;
            // The administrator box shows who acknowledged the incident, or the current actor if
            // nobody has.
            IncidentAdminBox.Text = !string.IsNullOrWhiteSpace(incident.AcknowledgedBy) ? incident.AcknowledgedBy : CurrentActor;
        }
        UpdateIncidentDetailsState();
    }

    private void NetworkTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is NetworkTreeNode node)
        {
            // Selecting a tree node selects and scrolls to the same device state in the grid.
            DevicesGrid.SelectedItem = node.State;
            DevicesGrid.ScrollIntoView(node.State);
        }
        UpdateTechnicalUi();
    }

    private void OpenTreeDevice_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkTree.SelectedItem is not NetworkTreeNode node) return;
        // Unlike the tree selection handler, this path clears any grid filter that hides the
        // device before selecting it.
        SelectTreeDeviceInGrid(node.State);
        DevicesGrid.ScrollIntoView(node.State);
        ShowTab(MonitoringTab);
        UpdateTechnicalUi();
    }

    private void EditTreeDevice_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkTree.SelectedItem is not NetworkTreeNode node) return;
        SelectTreeDeviceInGrid(node.State);
        // The device is selected in the grid first, then the grid's edit handler runs with the
        // same sender and arguments.
        EditDevice_Click(sender, e);
    }

    /// <summary>The grid selects only rows its filter shows: a tree device that the group filter or search hides clears them first.</summary>
    private void SelectTreeDeviceInGrid(DeviceRuntimeState state)
    {
        if (!_devicesView.PassesFilter(state))
        {
            // Both the group filter and the search are reset, which makes the device's row visible
            // in the grid again.
            MonitoringGroupFilterBox.SelectedIndex = 0;
            DeviceSearchBox.Text = "";
        }
        DevicesGrid.SelectedItem = state;
    }

    private async void AddChildTreeDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode()) return;
        if (NetworkTree.SelectedItem is not NetworkTreeNode node) return;
        // The new device inherits the parent's group, or "Без группы" if it has none, and depends
        // on the parent's Id. It gets one Ping check using the app's default interval and
        // thresholds and a fixed 1500 ms timeout.
        var device = new DeviceConfig
        {
            Name = "Новое дочернее устройство",
            Group = string.IsNullOrWhiteSpace(node.State.Group) ? "Без группы" : node.State.Group,
            Type = "Другое",
            Host = "192.168.1.1",
            DependsOn = new List<string> { node.State.Id },
            Checks = new List<CheckConfig>
            {
                new()
                {
                    Type = CheckType.Ping,
                    Name = "Ping",
                    IntervalSec = _config.App.CheckIntervalDefaultSec,
                    TimeoutMs = 1500,
                    WarningAfter = _config.App.WarningAfter,
                    FailThreshold = _config.App.CriticalAfter,
                    RecoveryThreshold = _config.App.RecoveryAfter
                }
            }
        };
        var dialog = new DeviceEditorWindow(device, _config.Devices) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // The Id is read before saving because the device is looked up again after the rebuild
            // by Id, using a case-insensitive comparison.
            var deviceId = dialog.Device.Id;
            _config.Devices.Add(dialog.Device);
            await SaveConfigAndRebuildAsync($"Добавлено дочернее устройство: {dialog.Device.Name}", true);
            DevicesGrid.SelectedItem = _devices.FirstOrDefault(state => state.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            // A check is forced after saving, so the new device gets a status without waiting for
            // its interval.
            await ForceCheckAfterEditorSaveAsync(dialog);
        }
    }

    private async void GroupMaintenance15_Click(object sender, RoutedEventArgs e)
    {
        await SetGroupMaintenanceAsync(TimeSpan.FromMinutes(15));
    }

    private async void GroupMaintenance60_Click(object sender, RoutedEventArgs e)
    {
        await SetGroupMaintenanceAsync(TimeSpan.FromHours(1));
    }

    private async void GroupMaintenanceManual_Click(object sender, RoutedEventArgs e)
    {
        // A null duration is passed for the manual option, in contrast to the fixed 15- and
        // 60-minute buttons.
        await SetGroupMaintenanceAsync(null);
    }

    private async void GroupMaintenanceOff_Click(object sender, RoutedEventArgs e)
    {
        await RestoreGroupAsync();
    }

    private async void BranchMaintenance15_Click(object sender, RoutedEventArgs e)
    {
        await SetBranchMaintenanceAsync(TimeSpan.FromMinutes(15));
    }

    private async void BranchMaintenance60_Click(object sender, RoutedEventArgs e)
    {
        await SetBranchMaintenanceAsync(TimeSpan.FromHours(1));
    }

    private async void BranchMaintenanceManual_Click(object sender, RoutedEventArgs e)
    {
        // The branch variants mirror the group variants but take their devices from the selected
        // tree node.
        await SetBranchMaintenanceAsync(null);
    }

    private async void BranchMaintenanceOff_Click(object sender, RoutedEventArgs e)
    {
        await RestoreBranchAsync();
    }

    private async void Maintenance15_Click(object sender, RoutedEventArgs e)
    {
        await SetSelectedMaintenanceAsync(TimeSpan.FromMinutes(15));
    }

    private async void Maintenance30_Click(object sender, RoutedEventArgs e)
    {
        await SetSelectedMaintenanceAsync(TimeSpan.FromMinutes(30));
    }

    private async void Maintenance60_Click(object sender, RoutedEventArgs e)
    {
        await SetSelectedMaintenanceAsync(TimeSpan.FromHours(1));
    }

    private async void MaintenanceManual_Click(object sender, RoutedEventArgs e)
    {
        // As with groups and branches, the manual option passes a null duration.
        await SetSelectedMaintenanceAsync(null);
    }

    private async void MuteDevice_Click(object sender, RoutedEventArgs e)
    {
        await SetSelectedMutedAsync(true);
    }

    private async void MaintenanceOff_Click(object sender, RoutedEventArgs e)
    {
        await RestoreSelectedDeviceAsync();
    }

    private async Task SetIncidentMaintenanceAsync(TimeSpan? duration, string reason)
    {
        if (!EnsureOperateMode()) return;
        if (_engine == null || IncidentsGrid.SelectedItem is not IncidentViewModel incident) return;
        // The lazy iterator is materialized once, so the branch search and device lookups are not
        // repeated.
        var states = GetIncidentAffectedStates(incident).ToList();
        // If no device is affected, nothing is changed and no history entry is written.
        if (states.Count == 0) return;
        // The reason is prefixed with the current actor; the incident history below records the
        // reason without it.
        await SetMaintenanceForStatesAsync(states, duration, $"{CurrentActor}: {reason}");
        incident.Incident.EventHistory.Add($"{DateTimeOffset.Now:g}: {reason}");
        // Storage is optional here: without it the history line stays only in memory.
        if (_storage != null)
            await _storage.InsertOrUpdateIncidentAsync(incident.Incident);
        // Change notifications are raised because the history list was changed directly.
        incident.RaiseAll();
        UpdateIncidentDetailsState();
    }

    private IEnumerable<DeviceRuntimeState> GetIncidentAffectedStates(IncidentViewModel incident)
    {
        // The case-insensitive Id set removes duplicates between the branch and the explicit
        // lists.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rootId = string.IsNullOrWhiteSpace(incident.Incident.RootCauseDeviceId)
            ? incident.Incident.DeviceId
            : incident.Incident.RootCauseDeviceId;
        if (!string.IsNullOrWhiteSpace(rootId))
        {
            var rootNode = FindNetworkTreeNode(rootId);
            if (rootNode != null)
            {
                // The root device's tree branch is yielded first. If the root has children A and
                // B, and the incident lists A and C with X as its device, the order is root, A, B,
                // then C and X, and A is skipped the second time.
                foreach (var state in FlattenBranch(rootNode))
                {
                    if (ids.Add(state.Id))
                        yield return state;
                }
            }
        }

        // The incident's own device is appended to the affected list, and Ids that match no device
        // are skipped; with no tree node for the root, only these are returned.
        foreach (var id in incident.Incident.AffectedDeviceIds.Append(incident.Incident.DeviceId))
        {
            var state = _devices.FirstOrDefault(device => device.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (state != null && ids.Add(state.Id))
                yield return state;
        }
    }

    private async Task SetGroupMaintenanceAsync(TimeSpan? duration)
    {
        if (!EnsureOperateMode()) return;
        if (_engine == null) return;
        var group = GroupMaintenanceBox.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(group)) return;
        // The group is matched case-insensitively against each state's group, with blank groups
        // counted as "Без группы", so that entry in the box covers ungrouped devices.
        var states = _engine.DeviceStates.Where(state => (string.IsNullOrWhiteSpace(state.Group) ? "Без группы" : state.Group).Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
        await SetMaintenanceForStatesAsync(states, duration, $"{CurrentActor}: группа {group}");
    }

    private async Task RestoreGroupAsync()
    {
        if (!EnsureOperateMode()) return;
        if (_engine == null) return;
        var group = GroupMaintenanceBox.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(group)) return;
        // Restoring selects devices with exactly the same group rule as setting maintenance, so
        // both act on the same devices.
        var states = _engine.DeviceStates.Where(state => (string.IsNullOrWhiteSpace(state.Group) ? "Без группы" : state.Group).Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
        await RestoreStatesAsync(states, $"{CurrentActor}: группа {group}");
    }

    private async Task SetBranchMaintenanceAsync(TimeSpan? duration)
    {
        if (!EnsureOperateMode()) return;
        if (NetworkTree.SelectedItem is not NetworkTreeNode selected) return;
        // The branch is collected once from the selected node, and the reason names that node's
        // device.
        var branchStates = FlattenBranch(selected).ToList();
        await SetMaintenanceForStatesAsync(branchStates, duration, $"{CurrentActor}: ветка {selected.State.Name}");
    }
}
