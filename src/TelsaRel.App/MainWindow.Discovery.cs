/*
 * Runs network device discovery scans for the main window and handles what the user does with the
 * devices found. Manual, startup, network-change and scheduled requests all end in
 * RunDiscoveryScanAsync. That method uses _discoveryScanCts both as the cancel handle and as the
 * "scan running" flag, checks the safety policy, reports progress to the UI and records when the
 * last automatic scan ran. EvaluateDiscoveryAutoScanAsync chooses between a queued network change
 * and the schedule. The row actions (add, remember, ignore, remind later) each change the
 * in-memory status, persist it through _storage, log a DiscoveryEvent and refresh the grid view.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsToolTipIcon = System.Windows.Forms.ToolTipIcon;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    private async Task RunDiscoveryScanAsync(DiscoveryScanRequest request, string requestedBy, bool showErrors)
    {
        // A non-null token source means a scan is already running, so a second request is dropped
        // silently, with no dialog even when showErrors is true.
        if (_discoveryScanCts is not null)
        {
            return;
        }

        // The decision also carries NormalizedSubnets, which the status text below shows in place
        // of the raw request subnets.
        var safetyDecision = NetworkDiscoverySafetyPolicy.Evaluate(_config.Discovery, request, DateTimeOffset.UtcNow);
        if (!safetyDecision.IsAllowed)
        {
            // Callers on the automatic path pass showErrors as false, so a refusal there becomes a
            // warning event in storage instead of a dialog nobody asked for.
            if (showErrors)
            {
                System.Windows.MessageBox.Show(this, safetyDecision.Reason, "Поиск устройств не запущен", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                await _storage.AddDiscoveryEventAsync(new DiscoveryEvent
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Type = DiscoveryEventType.ScanFailed,
                    Level = EventLevel.Warning,
                    Message = "Discovery auto scan skipped",
                    Details = safetyDecision.Reason
                });
            }

            return;
        }

        // There is no await between the null check above and this assignment on the allowed path,
        // so two calls on the UI thread cannot both start a scan. The token source must exist
        // before RefreshDiscoveryUiState so the UI shows the running state.
        _discoveryScanCts = new CancellationTokenSource();
        RefreshDiscoveryUiState();
        DiscoveryProgressBar.Value = 0;
        var profileText = request.Profile == DiscoveryScanProfile.Full ? "полный" : "быстрый";
        DiscoveryStatusText.Text = request.Origin == DiscoveryRequestOrigin.Manual
            ? $"Идёт {profileText} поиск: {string.Join(", ", safetyDecision.NormalizedSubnets)}"
            : $"Идёт автоматический поиск: {string.Join(", ", safetyDecision.NormalizedSubnets)}";

        // Progress<T> created on the UI thread posts callbacks back to it, so the handler can
        // touch controls directly. For example, 64 of 256 addresses gives 25 %. An estimate of 0
        // or less shows 0 instead of dividing by zero.
        var progress = new Progress<DiscoveryScanProgress>(item =>
        {
            DiscoveryProgressBar.Value = item.EstimatedAddressCount <= 0
                ? 0
                : Math.Clamp(item.ScannedAddressCount * 100.0 / item.EstimatedAddressCount, 0, 100);
            DiscoveryStatusText.Text = $"Проверено {item.ScannedAddressCount} из {item.EstimatedAddressCount}, найдено {item.FoundDeviceCount}. Сейчас: {item.CurrentAddress}";
        });

        try
        {
            var manualScanner = new ManualFastDiscoveryScanner(_storage);
            var result = await manualScanner.RunFastScanAsync(_config, request, requestedBy, progress, _discoveryScanCts.Token);
            // The bar is forced to 100 because the last progress report may not land exactly on
            // the estimate.
            DiscoveryProgressBar.Value = 100;
            DiscoveryStatusText.Text = $"Поиск завершён: найдено {result.FoundDeviceCount}, новых {result.NewDeviceCount}, изменений {result.ChangedDeviceCount}.";
            if (_config.Discovery.NotifyAboutNewDevices && result.NewDeviceCount > 0)
            {
                WindowsToastService.ShowInfo(
                    "RENVETRA NetWatch: Discovery",
                    $"Найдено новых устройств: {result.NewDeviceCount}. Откройте вкладку поиска устройств.",
                    "discovery-new-devices");
            }

            // Only automatic scans move the schedule clock, so a manual scan does not delay the
            // next scheduled one. A failed or cancelled automatic scan leaves it unchanged, so the
            // schedule stays due and retries on the next evaluation.
            if (request.Origin != DiscoveryRequestOrigin.Manual)
            {
                _lastDiscoveryAutoScanUtc = DateTimeOffset.UtcNow;
            }

            await RefreshDiscoveryResultsAsync();
        }
        catch (OperationCanceledException)
        {
            // Raised when CancelDiscovery_Click cancels the token that was passed to the scanner.
            DiscoveryStatusText.Text = "Поиск остановлен пользователем.";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Discovery scan failed");
            DiscoveryStatusText.Text = $"Поиск не завершился: {ex.Message}";
            if (showErrors)
            {
                System.Windows.MessageBox.Show(this, ex.Message, "Ошибка поиска устройств", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Clearing the field releases the single-scan guard checked here, in
            // EvaluateDiscoveryAutoScanAsync and in RunAutoDiscoveryScanAsync. The UI refresh must
            // come after the field is cleared so it sees the idle state.
            _discoveryScanCts?.Dispose();
            _discoveryScanCts = null;
            RefreshDiscoveryUiState();
        }
    }

    /// <summary>
    /// The timer runs only while the license is valid and both the feature and auto scan are
    /// enabled. Any other combination leaves it stopped.
    /// </summary>
    private void RestartDiscoveryAutoScanTimer()
    {
        _discoveryAutoScanTimer.Stop();
        if (_licenseState.IsValid && _config.Discovery.FeatureEnabled && _config.Discovery.AutoScanEnabled)
        {
            _discoveryAutoScanTimer.Start();
        }
    }

    private async Task RunStartupDiscoveryIfNeededAsync()
    {
        // A startup scan also needs ScanOnStartup, on top of the conditions the timer uses.
        if (!_licenseState.IsValid || !_config.Discovery.FeatureEnabled || !_config.Discovery.AutoScanEnabled || !_config.Discovery.ScanOnStartup)
        {
            return;
        }

        await RunAutoDiscoveryScanAsync(DiscoveryRequestOrigin.Startup, "запуск приложения");
    }

    private async Task EvaluateDiscoveryAutoScanAsync()
    {
        // Returns early while a scan is running, so the network-change queue and the schedule
        // simply wait for a later evaluation.
        if (!_licenseState.IsValid || !_config.Discovery.FeatureEnabled || !_config.Discovery.AutoScanEnabled || _discoveryScanCts is not null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A queued network change takes priority over the schedule but waits 30 s. Each further
        // address change overwrites the timestamp, so a burst of changes delays the scan until
        // things settle. Example: last change at 10:00:00, evaluated at 10:00:20 → nothing
        // happens; evaluated at 10:00:31 → scan.
        if (_discoveryNetworkChangeQueuedUtc is not null)
        {
            if (!_config.Discovery.ScanOnNetworkChange)
            {
                // The queued change is dropped if ScanOnNetworkChange was turned off after it was
                // queued.
                _discoveryNetworkChangeQueuedUtc = null;
            }
            else if (now - _discoveryNetworkChangeQueuedUtc.Value >= TimeSpan.FromSeconds(30))
            {
                _discoveryNetworkChangeQueuedUtc = null;
                await RunAutoDiscoveryScanAsync(DiscoveryRequestOrigin.NetworkChanged, "смена сети");
                // Returns so the same pass does not also start a scheduled scan. That one would be
                // skipped anyway by the guard in RunAutoDiscoveryScanAsync.
                return;
            }
        }

        if (IsDiscoveryScheduleDue(now))
        {
            await RunAutoDiscoveryScanAsync(DiscoveryRequestOrigin.Scheduled, "расписание");
        }
    }

    private bool IsDiscoveryScheduleDue(DateTimeOffset nowUtc)
    {
        if (!_config.Discovery.AutoScanEnabled)
        {
            return false;
        }

        // Unknown schedule modes are never due. Daily and DailyAtTime share the same time-of-day
        // check.
        return _config.Discovery.ScheduleMode switch
        {
            DiscoveryScheduleMode.Every15Minutes => IsDiscoveryIntervalDue(nowUtc, TimeSpan.FromMinutes(15)),
            DiscoveryScheduleMode.Every30Minutes => IsDiscoveryIntervalDue(nowUtc, TimeSpan.FromMinutes(30)),
            DiscoveryScheduleMode.Hourly => IsDiscoveryIntervalDue(nowUtc, TimeSpan.FromHours(1)),
            DiscoveryScheduleMode.Daily or DiscoveryScheduleMode.DailyAtTime => IsDiscoveryDailyDue(nowUtc),
            _ => false
        };
    }

    private bool IsDiscoveryIntervalDue(DateTimeOffset nowUtc, TimeSpan interval)
    {
        // With no automatic scan recorded yet, the schedule is due at once. Example: Hourly, last
        // scan 10:00 UTC → not due at 10:59, due at 11:00.
        return _lastDiscoveryAutoScanUtc is null || nowUtc - _lastDiscoveryAutoScanUtc.Value >= interval;
    }

    private bool IsDiscoveryDailyDue(DateTimeOffset nowUtc)
    {
        // Dates are compared in local time, allowing one automatic scan per local day. A startup
        // or network-change scan earlier that day also counts, because every automatic origin
        // updates _lastDiscoveryAutoScanUtc.
        var localNow = nowUtc.ToLocalTime();
        if (_lastDiscoveryAutoScanUtc?.ToLocalTime().Date == localNow.Date)
        {
            return false;
        }

        // An empty or unparsable DailyScanTime falls back to 08:00. With "14:30" and no automatic
        // scan yet today, the scan becomes due from 14:30 local time onward.
        if (!TimeSpan.TryParse(string.IsNullOrWhiteSpace(_config.Discovery.DailyScanTime) ? "08:00" : _config.Discovery.DailyScanTime, CultureInfo.InvariantCulture, out var scheduledTime))
        {
            scheduledTime = TimeSpan.FromHours(8);
        }

        return localNow.TimeOfDay >= scheduledTime;
    }

    private async Task RunAutoDiscoveryScanAsync(DiscoveryRequestOrigin origin, string reason)
    {
        // Checked here as well, so the "no subnet" event is not written while a scan is already
        // running.
        if (_discoveryScanCts is not null)
        {
            return;
        }

        var subnets = GetDiscoveryAutoTargetSubnets();
        // With nothing to scan, the skip is recorded as a warning event instead of starting a scan
        // with no targets.
        if (subnets.Count == 0)
        {
            await _storage.AddDiscoveryEventAsync(new DiscoveryEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Type = DiscoveryEventType.ScanFailed,
                Level = EventLevel.Warning,
                Message = "Discovery auto scan skipped",
                Details = "Не найдена локальная подсеть для автоматического поиска."
            });
            return;
        }

        // Automatic scans always use the Fast profile. The address estimate is the sum over all
        // target subnets.
        var request = new DiscoveryScanRequest(
            DiscoveryScanProfile.Fast,
            origin,
            subnets,
            subnets.Sum(EstimateAddressCount));
        // showErrors is false so an unattended scan never opens a modal dialog.
        await RunDiscoveryScanAsync(request, $"Discovery auto: {reason}", false);
    }

    private List<string> GetDiscoveryAutoTargetSubnets()
    {
        // Configured AllowedSubnets win. Blank entries are removed and case-insensitive duplicates
        // collapse to one.
        var configured = _config.Discovery.AllowedSubnets
            .Where(subnet => !string.IsNullOrWhiteSpace(subnet))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (configured.Count > 0)
        {
            return configured;
        }

        // Without configured subnets, the preferred local IPv4 network is used. If there is none,
        // the empty list makes the caller skip the scan.
        var localNetwork = _networkAdapterDiscoveryService.GetPreferredIPv4Network();
        if (localNetwork is null)
        {
            return [];
        }

        // Fills the subnet box only when it is empty, so text typed by the user is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(DiscoverySubnetBox.Text))
        {
            DiscoverySubnetBox.Text = localNetwork.Cidr;
        }

        return [localNetwork.Cidr];
    }

    private void NetworkChange_NetworkAddressChanged(object? sender, EventArgs e)
    {
        // BeginInvoke moves the work to the UI thread because it touches window state and
        // controls. The null check covers an address change that arrives before _config has been
        // set.
        Dispatcher.BeginInvoke(() =>
        {
            if (_config is null || !_config.Discovery.FeatureEnabled || !_config.Discovery.AutoScanEnabled || !_config.Discovery.ScanOnNetworkChange)
            {
                return;
            }

            // Only queues the scan. EvaluateDiscoveryAutoScanAsync starts it once 30 s have passed
            // since the latest change, and also checks the license.
            _discoveryNetworkChangeQueuedUtc = DateTimeOffset.UtcNow;
            DiscoveryStatusText.Text = "Сеть изменилась. Discovery запустит безопасную проверку через несколько секунд, если автопоиск включен.";
        });
    }

    private void CancelDiscovery_Click(object sender, RoutedEventArgs e)
    {
        // Only signals cancellation. Cleanup and resetting the UI happen in the finally block of
        // RunDiscoveryScanAsync.
        _discoveryScanCts?.Cancel();
    }

    private void DiscoverySearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The view's filter is expected to read the search box, so refreshing the view re-applies
        // it. The empty-state message is updated afterwards to match.
        _discoveryDevicesView?.Refresh();
        UpdateDiscoveryEmptyState();
    }

    private void DiscoveryFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _discoveryDevicesView?.Refresh();
        UpdateDiscoveryEmptyState();
    }

    private void ClearDiscoverySearch_Click(object sender, RoutedEventArgs e)
    {
        DiscoverySearchBox.Text = "";
        DiscoveryFilterBox.SelectedIndex = 0;
        _discoveryDevicesView.Refresh();
        UpdateDiscoveryEmptyState();
    }

    private void DiscoveryDetails_Click(object sender, RoutedEventArgs e)
    {
        if (GetDiscoveryDeviceFromAction(sender) is { } device)
        {
            DiscoveryResultsGrid.SelectedItem = device;
            DiscoveryResultsGrid.ScrollIntoView(device);
            System.Windows.MessageBox.Show(
                this,
                $"IP: {device.IpAddress}\nMAC: {device.MacAddress}\nИмя: {device.Hostname}\nПроизводитель: {device.Vendor}\n" +
                $"Тип: {device.PredictedType}, уверенность {device.ConfidenceText}\nСервисы: {device.ServicesText}\n" +
                $"Статус: {device.MonitoringStatusText} ({device.ActionHint})\nВиден: {device.LastSeenText}",
                "Поиск устройств",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The action depends on the status, checked in this order: Ignored restores the device;
    /// AlreadyMonitored opens the existing card; Changed offers an IP update; Conflict asks the
    /// user. A lookup that finds no linked monitored card falls through to adding a new one.
    /// </summary>
    private async void DiscoveryAdd_Click(object sender, RoutedEventArgs e)
    {
        if (GetDiscoveryDeviceFromAction(sender) is not { } device)
        {
            return;
        }

        DiscoveryResultsGrid.SelectedItem = device;
        if (device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.Ignored)
        {
            await RestoreIgnoredDiscoveryDeviceAsync(device);
            return;
        }

        // If the monitored card is not found, the code goes on to the final add.
        if (device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.AlreadyMonitored &&
            OpenMonitoringDeviceFromDiscovery(device))
        {
            return;
        }

        // TryUpdateMonitoredIpFromDiscoveryAsync returns true both after updating and after the
        // user declines. It returns false only when no linked card exists, and only then does the
        // code continue.
        if (device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.Changed &&
            await TryUpdateMonitoredIpFromDiscoveryAsync(device, askConfirmation: true))
        {
            return;
        }

        if (device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.Conflict)
        {
            var updateResult = System.Windows.MessageBox.Show(
                this,
                $"Для IP {device.IpAddress} найден другой MAC. Если это замена оборудования, можно обновить существующую карточку. Если это новое устройство, добавьте отдельную карточку.",
                "Discovery: конфликт IP/MAC",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning);
            // Cancel aborts. Yes tries to update the existing card. No, or a Yes with no linked
            // card, adds a separate card.
            if (updateResult == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

            if (updateResult == System.Windows.MessageBoxResult.Yes &&
                await TryUpdateMonitoredIpFromDiscoveryAsync(device, askConfirmation: false))
            {
                return;
            }
        }

        await AddDiscoveredDeviceToMonitoringAsync(device);
    }

    private async void DiscoveryRemember_Click(object sender, RoutedEventArgs e)
    {
        // Remembering needs operate mode. The device is then stored in the known inventory as not
        // monitored and stays in the Discovery list.
        if (!EnsureOperateMode() || GetDiscoveryDeviceFromAction(sender) is not { } device)
        {
            return;
        }

        DiscoveryResultsGrid.SelectedItem = device;
        // The known inventory record is written first. After that the in-memory status is set and
        // the stored discovered record is updated, so the refreshed view shows the new status
        // without reloading.
        await UpsertKnownDiscoveryDeviceAsync(device.Device, DiscoveryMonitoringStatus.KnownNotMonitored);
        device.Device.StatusInMonitoring = DiscoveryMonitoringStatus.KnownNotMonitored;
        await _storage.UpdateDiscoveredDeviceStatusAsync(device.Id, DiscoveryMonitoringStatus.KnownNotMonitored);
        await _storage.AddDiscoveryEventAsync(new DiscoveryEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Type = DiscoveryEventType.DeviceRemembered,
            Level = EventLevel.Info,
            DeviceId = device.Id,
            IpAddress = device.IpAddress,
            Message = "Discovery: устройство запомнено",
            Details = "Устройство оставлено в инвентаре Discovery без добавления в мониторинг."
        });
        _discoveryDevicesView.Refresh();
        DiscoveryStatusText.Text = $"Устройство {device.IpAddress} запомнено в Discovery без добавления в мониторинг.";
    }

    private async void DiscoveryIgnore_Click(object sender, RoutedEventArgs e)
    {
        if (GetDiscoveryDeviceFromAction(sender) is not { } device)
        {
            return;
        }

        DiscoveryResultsGrid.SelectedItem = device;
        // For an already ignored device this button works as a toggle and restores it instead of
        // asking.
        if (device.Device.StatusInMonitoring == DiscoveryMonitoringStatus.Ignored)
        {
            await RestoreIgnoredDiscoveryDeviceAsync(device);
            return;
        }

        var answer = System.Windows.MessageBox.Show(
            this,
            $"Игнорировать {device.IpAddress}? Устройство останется в истории, но не будет создавать новые подсказки Discovery.",
            "Discovery: игнорировать устройство",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (answer != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await SaveIgnoredDiscoveryDeviceAsync(device, null, "Скрыто вручную");
    }

    private async void DiscoveryRemindLater_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperateMode() || GetDiscoveryDeviceFromAction(sender) is not { } device)
        {
            return;
        }

        DiscoveryResultsGrid.SelectedItem = device;
        // Remind later is an ignore rule that expires after 7 days.
        await SaveIgnoredDiscoveryDeviceAsync(device, DateTimeOffset.UtcNow.AddDays(7), "Напомнить позже");
    }

    /// <summary>
    /// A null untilUtc means a permanent ignore. It decides the event type, the message and the
    /// status text below.
    /// </summary>
    private async Task SaveIgnoredDiscoveryDeviceAsync(DiscoveryDeviceViewModel device, DateTimeOffset? untilUtc, string reason)
    {
        // Each call adds a new rule with a fresh 32-character GUID id, even if matching rules
        // already exist. RestoreIgnoredDiscoveryDeviceAsync deletes all rules that match.
        await _storage.SaveIgnoredDiscoveryDeviceAsync(new IgnoredDiscoveryDevice
        {
            Id = Guid.NewGuid().ToString("N"),
            IpAddress = device.Device.IpAddress,
            MacAddress = device.Device.MacAddress,
            Hostname = device.Device.Hostname,
            Vendor = device.Device.Vendor,
            Reason = reason,
            AddedBy = CurrentActor,
            AddedAtUtc = DateTimeOffset.UtcNow,
            IgnoreUntilUtc = untilUtc
        });
        // The in-memory status is set before the view refresh so filters and row text show the
        // change at once.
        device.Device.StatusInMonitoring = DiscoveryMonitoringStatus.Ignored;
        await _storage.UpdateDiscoveredDeviceStatusAsync(device.Id, DiscoveryMonitoringStatus.Ignored);
        await _storage.AddDiscoveryEventAsync(new DiscoveryEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Type = untilUtc is null ? DiscoveryEventType.DeviceIgnored : DiscoveryEventType.DeviceRemindLater,
            Level = EventLevel.Info,
            DeviceId = device.Id,
            IpAddress = device.IpAddress,
            Message = untilUtc is null ? "Discovery: устройство игнорируется" : "Discovery: напоминание отложено",
            Details = untilUtc is null
                ? "Устройство скрыто из будущих подсказок Discovery."
                : $"Устройство скрыто до {untilUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}."
        });
        _discoveryDevicesView.Refresh();
        DiscoveryStatusText.Text = untilUtc is null
            ? $"Устройство {device.IpAddress} добавлено в игнор Discovery."
            : $"Устройство {device.IpAddress} скрыто до {untilUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}.";
    }

    private async Task RestoreIgnoredDiscoveryDeviceAsync(DiscoveryDeviceViewModel device)
    {
        var rules = await _storage.LoadIgnoredDiscoveryDevicesAsync();
        // ToList takes a snapshot of the matching rules before any of them are deleted.
        foreach (var rule in rules.Where(rule => MatchesDiscoveryIgnoreRule(device.Device, rule)).ToList())
        {
            await _storage.DeleteIgnoredDiscoveryDeviceAsync(rule.Id);
        }

        // Restoring always sets status New, whatever the status was before it was ignored.
        device.Device.StatusInMonitoring = DiscoveryMonitoringStatus.New;
        await _storage.UpdateDiscoveredDeviceStatusAsync(device.Id, DiscoveryMonitoringStatus.New);
        await _storage.AddDiscoveryEventAsync(new DiscoveryEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Type = DiscoveryEventType.DeviceUnignored,
            Level = EventLevel.Info,
            DeviceId = device.Id,
            IpAddress = device.IpAddress,
            Message = "Discovery: устройство возвращено",
            Details = "Правило игнорирования удалено, устройство снова видно в подсказках."
        });
        _discoveryDevicesView.Refresh();
        DiscoveryStatusText.Text = $"Устройство {device.IpAddress} возвращено в работу Discovery.";
    }

    /// <summary>
    /// Returns false when no configured device matches, so DiscoveryAdd_Click falls through to
    /// adding a new card. The grid selection becomes null if _devices has no row with that id.
    /// </summary>
    private bool OpenMonitoringDeviceFromDiscovery(DiscoveryDeviceViewModel discovered)
    {
        var existing = FindExistingDeviceForDiscovery(discovered.Device);
        if (existing is null)
        {
            return false;
        }

        MainTabs.SelectedItem = MonitoringTab;
        DevicesGrid.SelectedItem = _devices.FirstOrDefault(state => state.Device.Id.Equals(existing.Id, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    private async Task<bool> TryUpdateMonitoredIpFromDiscoveryAsync(DiscoveryDeviceViewModel discovered, bool askConfirmation)
    {
        // Returning true when technical mode is refused tells the caller the action was handled
        // and no new card should be added.
        if (!EnsureTechnicalMode())
        {
            return true;
        }

        var known = await FindKnownDiscoveryDeviceAsync(discovered.Device);
        // The link to a monitored card goes through the known inventory's DeviceId. A blank id or
        // an id missing from _config.Devices gives false.
        var monitored = string.IsNullOrWhiteSpace(known?.DeviceId)
            ? null
            : _config.Devices.FirstOrDefault(device => device.Id.Equals(known.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (monitored is null)
        {
            return false;
        }

        if (askConfirmation && System.Windows.MessageBox.Show(
                this,
                $"Обновить IP у карточки \"{monitored.Name}\" с {monitored.Host} на {discovered.IpAddress}?",
                "Discovery: устройство сменило IP",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return true;
        }

        monitored.Host = discovered.IpAddress;
        // The note is added only once. Join plus Trim means an empty description becomes just the
        // note, without a leading space.
        if (!monitored.Description.Contains("Discovery", StringComparison.OrdinalIgnoreCase))
        {
            monitored.Description = string.Join(" ", monitored.Description, "Обновлено по данным Discovery.").Trim();
        }

        // Status, the stored discovered record and the known inventory (now linked to the card id)
        // are updated before the config is saved.
        discovered.Device.StatusInMonitoring = DiscoveryMonitoringStatus.AlreadyMonitored;
        await _storage.UpdateDiscoveredDeviceStatusAsync(discovered.Id, DiscoveryMonitoringStatus.AlreadyMonitored);
        await UpsertKnownDiscoveryDeviceAsync(discovered.Device, DiscoveryMonitoringStatus.AlreadyMonitored, monitored.Id);
        await SaveConfigAndRebuildAsync($"Discovery: обновлен IP устройства {monitored.Name}", true);
        // The selection is looked up in _devices after the save and rebuild have finished.
        MainTabs.SelectedItem = MonitoringTab;
        DevicesGrid.SelectedItem = _devices.FirstOrDefault(state => state.Device.Id.Equals(monitored.Id, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// Creates or updates the inventory record for a discovered device. FirstSeenAtUtc is set only
    /// when the record is new. An empty monitoredDeviceId keeps the stored link.
    /// </summary>
    private async Task UpsertKnownDiscoveryDeviceAsync(DiscoveredDevice discovered, DiscoveryMonitoringStatus status, string monitoredDeviceId = "")
    {
        var now = DateTimeOffset.UtcNow;
        var existing = await FindKnownDiscoveryDeviceAsync(discovered);
        var known = existing ?? new KnownNetworkDevice
        {
            Id = BuildKnownDiscoveryId(discovered),
            FirstSeenAtUtc = now
        };

        if (!known.CurrentIpAddress.Equals(discovered.IpAddress, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(known.CurrentIpAddress))
            {
                known.LastIpAddress = known.CurrentIpAddress;
            }

            if (!known.IpHistory.Contains(discovered.IpAddress, StringComparer.OrdinalIgnoreCase))
            {
                known.IpHistory.Add(discovered.IpAddress);
            }
        }

        known.DeviceId = string.IsNullOrWhiteSpace(monitoredDeviceId) ? known.DeviceId : monitoredDeviceId;
        known.CurrentIpAddress = discovered.IpAddress;
        // Blank scan fields keep the stored values, so a scan that could not read the MAC or
        // hostname does not erase them. A MAC is normalized before it is stored.
        known.MacAddress = string.IsNullOrWhiteSpace(discovered.MacAddress) ? known.MacAddress : NormalizeDiscoveryMac(discovered.MacAddress);
        known.Hostname = string.IsNullOrWhiteSpace(discovered.Hostname) ? known.Hostname : discovered.Hostname;
        known.Vendor = string.IsNullOrWhiteSpace(discovered.Vendor) ? known.Vendor : discovered.Vendor;
        known.PredictedType = string.IsNullOrWhiteSpace(discovered.PredictedType) ? known.PredictedType : discovered.PredictedType;
        known.Status = status;
        // Source follows the link: "monitoring" once a DeviceId is set, otherwise "discovery".
        known.Source = string.IsNullOrWhiteSpace(known.DeviceId) ? "discovery" : "monitoring";
        known.LastSeenAtUtc = now;
        await _storage.UpsertKnownNetworkDeviceAsync(known);
    }
}
