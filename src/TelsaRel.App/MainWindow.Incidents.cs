/*
 * Drives two tabs of the main window: the incidents list and local network device discovery.
 * Incident records become view models joined to configured devices, and one string filter key
 * controls both which rows pass the filter and which filter button is highlighted; each button's
 * badge counts over all incidents. Discovery shows only the most recent stored scan, sorted and
 * then filtered by a search box and a category combo box. A non-null _discoveryScanCts marks a
 * running scan; it disables most discovery controls and keeps status text from being overwritten.
 * After any data change, the collection is filled first, then the view is refreshed, then the
 * empty-state and button states are updated.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Win32Dialogs = Microsoft.Win32;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using WinformsScreen = System.Windows.Forms.Screen;

namespace TelsaRel.App;

public partial class MainWindow
{
    /// <summary>
    /// Matches Id ignoring case and returns the first match, or null when no configured device has
    /// that Id.
    /// </summary>
    private DeviceConfig? FindDevice(string id) =>
        _config.Devices.FirstOrDefault(device => device.Id.Equals(id, StringComparison.OrdinalIgnoreCase));


    private IncidentViewModel CreateIncidentViewModel(IncidentRecord incident)
    {
        // The device may be null when the incident refers to a device that is not in the current
        // config; the view model still receives the full device list.
        var device = FindDevice(incident.DeviceId);
        return new IncidentViewModel(incident, device, _config.Devices);
    }

    private bool FilterIncident(object item)
    {
        // Items that are not incident view models never pass the filter.
        if (item is not IncidentViewModel incident)
        {
            return false;
        }

        // An incident can match several keys. For example, Severity High, Status Offline and State
        // Acknowledged pass Critical (Offline), Warning (High), Acknowledged and the default.
        // Critical and Warning exclude resolved incidents. Any key not listed, "Active" included,
        // falls to the default and shows Active or Acknowledged incidents.
        return _incidentFilter switch
        {
            "Critical" => incident.Incident.State != IncidentState.Resolved &&
                          (incident.Incident.Severity == Criticality.Critical || incident.Incident.Status is DeviceStatus.Critical or DeviceStatus.Offline),
            "Warning" => incident.Incident.State != IncidentState.Resolved &&
                         (incident.Incident.Severity == Criticality.High || incident.Incident.Status == DeviceStatus.Warning),
            "Acknowledged" => incident.Incident.State == IncidentState.Acknowledged,
            "Resolved" => incident.Incident.State == IncidentState.Resolved,
            _ => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged
        };
    }

    private void SelectFirstVisibleIncidentIfNeeded()
    {
        // A selection that is still visible after filtering is kept, and only the detail buttons
        // are refreshed.
        if (IncidentsGrid.SelectedItem is IncidentViewModel selected && _incidentsView.Contains(selected))
        {
            UpdateIncidentDetailsState();
            return;
        }

        // Otherwise the first row in view order is selected; an empty view yields null, which
        // clears the selection.
        IncidentsGrid.SelectedItem = _incidentsView
            .Cast<IncidentViewModel>()
            .FirstOrDefault();

        UpdateIncidentDetailsState();
    }

    private void ConfigureIncidentGridColumns()
    {
        // Needs the seven XAML columns. The insert at index 1 shifts the original columns 1–6 to
        // indices 2–7, so the indices below refer to the shifted positions.
        if (IncidentsGrid.Columns.Count < 7)
        {
            return;
        }

        // If the resource is missing, this is null and the columns keep the default text element
        // style.
        var ellipsisStyle = TryFindResource("EllipsisTextBlockStyle") as Style;

        // Columns that are not text columns are skipped silently, leaving their header and width
        // as defined in XAML.
        void SetTextColumn(int index, string header, string binding, double width, double minWidth)
        {
            if (IncidentsGrid.Columns[index] is not DataGridTextColumn column)
            {
                return;
            }

            column.Header = header;
            column.Binding = new Binding(binding);
            column.ElementStyle = ellipsisStyle;
            column.Width = new DataGridLength(width);
            column.MinWidth = minWidth;
        }

        IncidentsGrid.Columns[0].Header = "Статус";
        IncidentsGrid.Columns[0].Width = new DataGridLength(126);
        // This column binds by string, so renaming SeverityText on the view model breaks the
        // binding without a compile error.
        IncidentsGrid.Columns.Insert(1, new DataGridTextColumn
        {
            Header = "Важность",
            Binding = new Binding("SeverityText"),
            ElementStyle = ellipsisStyle,
            Width = new DataGridLength(105),
            MinWidth = 95
        });
        SetTextColumn(2, "Зависимое устройство", nameof(IncidentViewModel.DeviceName), 150, 130);
        SetTextColumn(3, "Корневая причина", nameof(IncidentViewModel.RootCauseDeviceName), 155, 130);
        SetTextColumn(4, "Затронуто", nameof(IncidentViewModel.AffectedDevicesText), 100, 90);
        SetTextColumn(5, "Проблема", nameof(IncidentViewModel.ProblemType), 220, 170);
        SetTextColumn(6, "Начало", nameof(IncidentViewModel.StartedText), 150, 130);
        SetTextColumn(7, "Длительность", nameof(IncidentViewModel.DurationText), 100, 86);
    }

    private void UpdateIncidentFiltersUi()
    {
        // Only this control is checked; the other badge, button and panel controls below are used
        // without a null check.
        if (IncidentActiveFilterCount == null)
        {
            return;
        }

        // Counts run over the whole _incidents collection, not the filtered view, so each badge
        // shows its own filter's total. The predicates repeat those in FilterIncident and must
        // change together with them.
        IncidentActiveFilterCount.Text = _incidents.Count(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged).ToString();
        IncidentCriticalFilterCount.Text = _incidents.Count(incident =>
            incident.Incident.State != IncidentState.Resolved &&
            (incident.Incident.Severity == Criticality.Critical || incident.Incident.Status is DeviceStatus.Critical or DeviceStatus.Offline)).ToString();
        IncidentWarningFilterCount.Text = _incidents.Count(incident =>
            incident.Incident.State != IncidentState.Resolved &&
            (incident.Incident.Severity == Criticality.High || incident.Incident.Status == DeviceStatus.Warning)).ToString();
        IncidentAcknowledgedFilterCount.Text = _incidents.Count(incident => incident.Incident.State == IncidentState.Acknowledged).ToString();
        IncidentResolvedFilterCount.Text = _incidents.Count(incident => incident.Incident.State == IncidentState.Resolved).ToString();

        foreach (var button in new[] { IncidentActiveFilterButton, IncidentCriticalFilterButton, IncidentWarningFilterButton, IncidentAcknowledgedFilterButton, IncidentResolvedFilterButton })
        {
            // A button is highlighted when its Tag equals the current filter key, compared
            // ignoring case.
            var selected = string.Equals(button.Tag?.ToString(), _incidentFilter, StringComparison.OrdinalIgnoreCase);
            button.BorderThickness = new Thickness(selected ? 2 : 1);
            // The selected button gets a 2px blue border and full opacity; the others get a 1px
            // light border and 0.88 opacity.
            button.BorderBrush = new SolidColorBrush(selected ? Color.FromRgb(13, 110, 253) : Color.FromRgb(215, 226, 239));
            button.Opacity = selected ? 1 : 0.88;
        }

        // This uses the filtered view, so a filter that matches nothing shows the empty-state
        // panel even when other incidents exist.
        var hasVisibleIncidents = _incidentsView.Count > 0;
        IncidentEmptyStatePanel.Visibility = hasVisibleIncidents ? Visibility.Collapsed : Visibility.Visible;
        IncidentsGrid.Visibility = hasVisibleIncidents ? Visibility.Visible : Visibility.Collapsed;
        // The "all clear" title appears only for the exact key "Active"; every other key gets the
        // generic no-match text.
        IncidentEmptyStateTitle.Text = _incidentFilter == "Active"
            ? "Активных инцидентов нет. Всё работает штатно."
            : "Инцидентов по выбранному фильтру нет.";
    }

    private void UpdateIncidentDetailsState()
    {
        // Operating actions need both a valid license and a role that AccessControl allows to
        // operate.
        var canOperate = _licenseState.IsValid && AccessControl.CanOperate(_config.App, CurrentRole);
        var selected = IncidentsGrid.SelectedItem as IncidentViewModel;
        var hasSelection = selected != null;
        var canAcknowledge = hasSelection && selected!.CanAcknowledge;
        var isResolved = hasSelection && selected!.IsResolved;

        // Returns when the detail controls are not created yet, after the selection flags are
        // computed.
        if (IncidentAcknowledgeButton == null)
        {
            return;
        }

        // Acknowledge is hidden for resolved incidents and disabled unless the view model reports
        // it can be acknowledged.
        IncidentAcknowledgeButton.Visibility = isResolved ? Visibility.Collapsed : Visibility.Visible;
        IncidentAcknowledgeButton.IsEnabled = canOperate && canAcknowledge;
        IncidentAssignButton.IsEnabled = canOperate && hasSelection;
        IncidentMute15Button.IsEnabled = canOperate && hasSelection && !isResolved;
        // Opening the branch needs only a selection, with no license or role check.
        IncidentOpenBranchButton.IsEnabled = hasSelection;
        IncidentMaintenanceButton.IsEnabled = canOperate && hasSelection && !isResolved;
        IncidentRestoredPanel.Visibility = isResolved ? Visibility.Visible : Visibility.Collapsed;

        // With no selection, the admin box resets to the current actor and the comment is cleared;
        // with a selection, both boxes are left as they are.
        if (!hasSelection)
        {
            IncidentAdminBox.Text = CurrentActor;
            IncidentCommentBox.Text = "";
        }
    }

    private async Task RefreshNotificationDeliveriesAsync()
    {
        if (_storage == null)
        {
            return;
        }

        // The list is cleared before the await, so it stays empty while the 200 most recent
        // deliveries load.
        _deliveries.Clear();
        var deliveries = await _storage.LoadRecentNotificationDeliveriesAsync(200);
        foreach (var delivery in deliveries)
        {
            _deliveries.Add(new NotificationDeliveryViewModel(delivery));
        }

        UpdateNotificationCardsUi();
    }

    private async Task RefreshDiscoveryResultsAsync()
    {
        if (_storage == null)
        {
            return;
        }

        // The selected Id is captured before the collection is cleared so the selection can be
        // restored after reloading.
        var selectedId = (DiscoveryResultsGrid.SelectedItem as DiscoveryDeviceViewModel)?.Id;
        // Only the latest scan result is loaded; devices from earlier scans are not shown.
        var latestResult = (await _storage.LoadRecentDiscoveryScanResultsAsync(1))
            .FirstOrDefault();

        _discoveryDevices.Clear();
        if (latestResult == null)
        {
            DiscoveryLastScanText.Text = "Последний поиск: нет данных";
            DiscoverySummaryText.Text = "Найдено: 0";
            // Status text is written only when no scan is running, so progress messages from an
            // active scan are not replaced.
            if (_discoveryScanCts == null)
            {
                DiscoveryStatusText.Text = _config.Discovery.FeatureEnabled
                    ? "Готово к ручному поиску. Укажите локальную подсеть и нажмите \"Быстрый поиск\"."
                    : "Поиск выключен. Включите модуль и запустите быстрый поиск вручную.";
            }

            RefreshDiscoveryUiState();
            UpdateDiscoveryEmptyState();
            return;
        }

        var devices = (await _storage.LoadDiscoveredDevicesAsync(latestResult.ScanId))
            .Select(device => new DiscoveryDeviceViewModel(device))
            .OrderBy(device => device.StatusRank)
            .ThenBy(device => device.IpAddress, StringComparer.OrdinalIgnoreCase);

        _discoveryDevices.Clear();
        foreach (var device in devices)
        {
            _discoveryDevices.Add(device);
        }

        // CompletedAtUtc is converted to local time for display.
        DiscoveryLastScanText.Text = $"Последний поиск: {latestResult.CompletedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
        DiscoverySummaryText.Text = $"Найдено: {latestResult.FoundDeviceCount}, новых: {latestResult.NewDeviceCount}, изменилось: {latestResult.ChangedDeviceCount}";
        if (_discoveryScanCts == null)
        {
            DiscoveryStatusText.Text = _discoveryDevices.Count == 0
                ? "Последний поиск завершён, новых устройств не найдено."
                : "Показаны результаты последнего поиска.";
            // The progress bar resets only when idle; during a scan it keeps its current value.
            DiscoveryProgressBar.Value = 0;
        }

        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            // The previous selection is restored by Id, ignoring case; the result is null when
            // that device is no longer in the latest scan.
            DiscoveryResultsGrid.SelectedItem = _discoveryDevices.FirstOrDefault(device => device.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
        }

        // If nothing could be restored, the first row is selected.
        if (DiscoveryResultsGrid.SelectedItem == null && _discoveryDevices.Count > 0)
        {
            DiscoveryResultsGrid.SelectedIndex = 0;
        }

        // The view is refreshed after the collection is filled so that search and category filters
        // are applied again before the empty-state check.
        _discoveryDevicesView.Refresh();
        UpdateDiscoveryEmptyState();
        RefreshDiscoveryUiState();
    }

    private void UpdateDiscoveryEmptyState()
    {
        // Guards calls made before the panel or the view exists.
        if (DiscoveryEmptyStatePanel == null || _discoveryDevicesView == null)
        {
            return;
        }

        var hasVisible = _discoveryDevicesView.Count > 0;
        DiscoveryEmptyStatePanel.Visibility = hasVisible ? Visibility.Collapsed : Visibility.Visible;
        if (hasVisible)
        {
            return;
        }

        // Separates "devices exist but the filters hide them all" from "the scan found nothing".
        if (_discoveryDevices.Count > 0)
        {
            DiscoveryEmptyStateTitle.Text = "По фильтрам ничего не найдено";
            DiscoveryEmptyStateText.Text = "Сбросьте фильтр или поиск, чтобы снова увидеть найденные устройства.";
            return;
        }

        DiscoveryEmptyStateTitle.Text = "Устройства пока не найдены";
        DiscoveryEmptyStateText.Text = "Запустите быстрый поиск в локальной сети. Новые устройства появятся здесь, но не будут добавлены в мониторинг без вашего подтверждения.";
    }

    private bool FilterDiscoveryDevice(object item)
    {
        if (item is not DiscoveryDeviceViewModel device)
        {
            return false;
        }

        // The search is trimmed and matched as a case-insensitive substring of SearchText; an
        // empty or whitespace box matches every device.
        var searchText = DiscoverySearchBox?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(searchText)
            && !device.SearchText.Contains(searchText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The filter is read from the combo box item's displayed text, defaulting to "Все". Any
        // text not listed below shows all devices, so renaming an item without updating this
        // switch silently disables that filter.
        var filter = (DiscoveryFilterBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Все";
        return filter switch
        {
            "Новые" => device.IsNew,
            "Известные" => device.IsKnown,
            "Изменились" => device.IsChanged,
            "Уже добавлены" => device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.AlreadyMonitored,
            "Игнорируются" => device.IsIgnored,
            "Пропали" => device.IsMissing,
            "Неизвестные" => device.IsUnknown,
            "Роутеры" => device.IsRouter,
            "Серверы" => device.IsServer,
            "Камеры" => device.IsCamera,
            "Только с web-интерфейсом" => device.HasWebInterface,
            "Только с RDP" => device.HasRdp,
            _ => true
        };
    }

    private void RefreshDiscoveryUiState()
    {
        if (_config is null)
        {
            return;
        }

        // An empty subnet box is filled from the preferred adapter's IPv4 network; it stays empty
        // when none is found.
        if (string.IsNullOrWhiteSpace(DiscoverySubnetBox.Text))
        {
            var network = _networkAdapterDiscoveryService.GetPreferredIPv4Network();
            if (network is not null)
            {
                DiscoverySubnetBox.Text = network.Cidr;
            }
        }

        // A scan counts as running for exactly as long as _discoveryScanCts is set.
        var scanning = _discoveryScanCts is not null;
        var canOperate = _licenseState.IsValid && AccessControl.CanOperate(_config.App, CurrentRole);
        var canConfigure = _licenseState.IsValid && AccessControl.CanConfigure(_config.App, CurrentRole);
        // The enable button is shown only while the feature is off.
        EnableDiscoveryButton.Visibility = _config.Discovery.FeatureEnabled ? Visibility.Collapsed : Visibility.Visible;
        EnableDiscoveryButton.IsEnabled = canConfigure && !scanning;
        RunDiscoveryButton.IsEnabled = _config.Discovery.FeatureEnabled && canOperate && !scanning;
        // A full scan also needs ManualFullScanEnabled in the config.
        RunFullDiscoveryButton.IsEnabled = _config.Discovery.FeatureEnabled && canOperate && !scanning && _config.Discovery.ManualFullScanEnabled;
        CancelDiscoveryButton.IsEnabled = scanning;
        DiscoverySubnetBox.IsEnabled = canOperate && !scanning;
        DiscoveryAutoScanBox.IsEnabled = canConfigure && !scanning;
        // These four schedule controls follow the auto-scan checkbox's current on-screen state,
        // not the saved config value.
        DiscoveryScheduleBox.IsEnabled = canConfigure && !scanning && DiscoveryAutoScanBox.IsChecked == true;
        DiscoveryDailyTimeBox.IsEnabled = canConfigure && !scanning && DiscoveryAutoScanBox.IsChecked == true;
        DiscoveryStartupScanBox.IsEnabled = canConfigure && !scanning && DiscoveryAutoScanBox.IsChecked == true;
        DiscoveryNetworkChangeScanBox.IsEnabled = canConfigure && !scanning && DiscoveryAutoScanBox.IsChecked == true;
        DiscoveryNotifyNewDevicesBox.IsEnabled = canConfigure && !scanning;
        SaveDiscoverySettingsButton.IsEnabled = canConfigure && !scanning;
    }

    private async void EnableDiscovery_Click(object sender, RoutedEventArgs e)
    {
        // Requires technical mode; otherwise the config is left untouched.
        if (!EnsureTechnicalMode())
        {
            return;
        }

        // Turns on manual searching but forces auto-scan and auto-adding off, whatever their
        // previous values were.
        _config.Discovery.FeatureEnabled = true;
        _config.Discovery.ManualFastScanEnabled = true;
        _config.Discovery.AutoScanEnabled = false;
        _config.Discovery.AutoAddDevices = false;
        // Normalization runs before the revision and package are built, so the checksum covers the
        // normalized config.
        ConfigFileService.Normalize(_config);
        PrepareConfigRevision("Включён ручной поиск устройств");
        var package = ConfigPackageService.CreatePackage(_config, CurrentActor, _config.App.ConfigComment, false);
        // The package checksum is written into the config before saving, so the stored config and
        // its version record carry the same checksum.
        _config.App.ConfigChecksum = package.Checksum;
        // The config is saved before its version package.
        await _storage!.SaveConfigAsync(_config);
        await _storage.SaveConfigVersionAsync(package);
        DiscoveryStatusText.Text = "Поиск устройств включён. Автосканирование и автодобавление остаются выключены.";
        RefreshDiscoveryUiState();
    }

    private async void RefreshDiscovery_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDiscoveryResultsAsync();
    }

    private async void RunDiscovery_Click(object sender, RoutedEventArgs e)
    {
        await RunDiscoveryProfileAsync(DiscoveryScanProfile.Fast);
    }

    private async void RunFullDiscovery_Click(object sender, RoutedEventArgs e)
    {
        await RunDiscoveryProfileAsync(DiscoveryScanProfile.Full);
    }

    private async Task RunDiscoveryProfileAsync(DiscoveryScanProfile profile)
    {
        // Returns silently when the user may not operate or when another scan is already running.
        if (!EnsureOperateMode() || _discoveryScanCts is not null)
        {
            return;
        }

        var subnets = GetDiscoveryTargetSubnets();
        if (subnets.Count == 0)
        {
            // Shown when no target subnet could be parsed from the input.
            MessageBox.Show(this, "Укажите локальную подсеть в формате CIDR, например 192.168.1.0/24.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The estimated address count is the sum of the per-subnet estimates and is passed with
        // the request.
        var estimatedAddressCount = subnets.Sum(EstimateAddressCount);
        var request = new DiscoveryScanRequest(profile, DiscoveryRequestOrigin.Manual, subnets, estimatedAddressCount);
        await RunDiscoveryScanAsync(request, CurrentActor, true);
    }
}
