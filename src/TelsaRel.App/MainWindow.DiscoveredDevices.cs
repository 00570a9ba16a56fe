/*
 * Turns network-scan results into monitored devices and keeps the main window's counters and
 * navigation in step. A discovered host is first matched against configured devices, stored known
 * devices and ignore rules by IP, MAC or hostname. When it is new, a pre-filled device config is
 * built: its type is guessed from the predicted label and open ports, and that type drives the
 * group, criticality, suggested parent and recommended checks. The config is then shown in the
 * device editor. Confirmed devices are added to the config, marked as monitored both in the scan
 * row and in storage, and saved. The code dereferences _config and _storage with the
 * null-forgiving operator, so both must be loaded before any of these methods run.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.App.Windows;
using WinForms = System.Windows.Forms;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads every known device from storage on each call. It returns the first one whose
    /// normalized MAC matches or whose current IP matches, and null when none does. Because the two
    /// tests are OR'd, a device with a new IP but the same MAC still matches. A blank MAC or IP on
    /// the scanned device switches off that half of the test.
    /// </summary>
    private async Task<KnownNetworkDevice?> FindKnownDiscoveryDeviceAsync(DiscoveredDevice discovered)
    {
        var known = await _storage!.LoadKnownNetworkDevicesAsync();
        var mac = NormalizeDiscoveryMac(discovered.MacAddress);
        return known.FirstOrDefault(device =>
            (!string.IsNullOrWhiteSpace(mac) && NormalizeDiscoveryMac(device.MacAddress).Equals(mac, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(discovered.IpAddress) && device.CurrentIpAddress.Equals(discovered.IpAddress, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The rule's IP, MAC, hostname and vendor are tried in that order, and the first non-blank
    /// field equal to the device's value makes the rule match. Blank rule fields never match, so a
    /// rule whose fields are all empty ignores nothing.
    /// </summary>
    private static bool MatchesDiscoveryIgnoreRule(DiscoveredDevice device, IgnoredDiscoveryDevice rule)
    {
        if (!string.IsNullOrWhiteSpace(rule.IpAddress) && rule.IpAddress.Equals(device.IpAddress, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both MACs are normalized first, so a hyphenated rule matches a colon-separated scan
        // result.
        if (!string.IsNullOrWhiteSpace(rule.MacAddress) && NormalizeDiscoveryMac(rule.MacAddress).Equals(NormalizeDiscoveryMac(device.MacAddress), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(rule.Hostname) && rule.Hostname.Equals(device.Hostname, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A vendor match alone would cover every device from that vendor, so it only applies when
        // IgnoreVendor is set.
        return rule.IgnoreVendor && !string.IsNullOrWhiteSpace(rule.Vendor) && rule.Vendor.Equals(device.Vendor, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildKnownDiscoveryId(DiscoveredDevice discovered)
    {
        var mac = NormalizeDiscoveryMac(discovered.MacAddress);
        return string.IsNullOrWhiteSpace(mac)
            ? $"ip_{discovered.IpAddress.Replace(".", "_", StringComparison.OrdinalIgnoreCase)}"
            : $"mac_{mac.Replace(":", "", StringComparison.OrdinalIgnoreCase)}";
    }

    /// <summary>
    /// Trims the value, turns hyphens into colons and upper-cases it, so the two common MAC
    /// spellings compare equal. Null or whitespace becomes an empty string, which callers treat as
    /// "no MAC".
    /// </summary>
    private static string NormalizeDiscoveryMac(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Replace('-', ':').ToUpperInvariant();
    }

    /// <summary>
    /// Requires technical mode. Duplicates are checked twice: before the editor by scanned IP or
    /// hostname, and afterwards by the host typed in the editor, because the user can change the
    /// address there. On success the new device id is linked to the known-device record, the config
    /// is saved and rebuilt, the device is selected on the monitoring tab, and an immediate check
    /// is forced.
    /// </summary>
    private async Task AddDiscoveredDeviceToMonitoringAsync(DiscoveryDeviceViewModel discovered)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        var existing = FindExistingDeviceForDiscovery(discovered.Device);
        if (existing is not null)
        {
            // Instead of creating a copy, the user is taken to the existing device's row.
            MessageBox.Show(this, $"Устройство с адресом {discovered.IpAddress} уже есть в мониторинге: \"{existing.Name}\".", "Поиск устройств", MessageBoxButton.OK, MessageBoxImage.Information);
            MainTabs.SelectedItem = MonitoringTab;
            DevicesGrid.SelectedItem = _devices.FirstOrDefault(state => state.Device.Id.Equals(existing.Id, StringComparison.OrdinalIgnoreCase));
            return;
        }

        var newDevice = BuildDeviceFromDiscovery(discovered.Device);
        var dialog = new DeviceEditorWindow(newDevice, _config!.Devices)
        {
            Owner = this
        };

        // Cancelling the editor leaves the config and the discovery status untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var duplicate = FindExistingDeviceForHost(dialog.Device.Host);
        if (duplicate is not null)
        {
            MessageBox.Show(this, $"Устройство с адресом {dialog.Device.Host} уже есть в мониторинге: \"{duplicate.Name}\".", "Поиск устройств", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The device goes into the in-memory config before the save, so the save persists it. The
        // status is set both on the scan row and in storage so the list and the stored scan agree.
        _config.Devices.Add(dialog.Device);
        discovered.Device.StatusInMonitoring = DiscoveryMonitoringStatus.AlreadyMonitored;
        await _storage!.UpdateDiscoveredDeviceStatusAsync(discovered.Id, DiscoveryMonitoringStatus.AlreadyMonitored);
        await UpsertKnownDiscoveryDeviceAsync(discovered.Device, DiscoveryMonitoringStatus.AlreadyMonitored, dialog.Device.Id);
        await SaveConfigAndRebuildAsync("Добавлено устройство из Discovery: " + dialog.Device.Name, true);
        // Refreshing the view lets its filters and sorting pick up the new status.
        _discoveryDevicesView.Refresh();
        MainTabs.SelectedItem = MonitoringTab;
        DevicesGrid.SelectedItem = _devices.FirstOrDefault(state => state.Device.Id.Equals(dialog.Device.Id, StringComparison.OrdinalIgnoreCase));
        await ForceCheckAfterEditorSaveAsync(dialog);
    }

    /// <summary>
    /// Maps the type to a group: router to "Сеть", Windows server to "Серверы", camera/NVR to
    /// "Камеры", anything else to "Новые устройства". The id is a new GUID in "N" format, 32 hex
    /// digits without hyphens. Only routers and Windows servers get High criticality.
    /// </summary>
    private DeviceConfig BuildDeviceFromDiscovery(DiscoveredDevice discovered)
    {
        var normalizedType = NormalizeDiscoveryType(discovered);
        var group = normalizedType switch
        {
            "Роутер" => "Сеть",
            "Сервер Windows" => "Серверы",
            "Камера/NVR" => "Камеры",
            _ => "Новые устройства"
        };
        var name = discovered.Hostname.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = $"{normalizedType} {discovered.IpAddress}";
        }
        var suggestedParents = BuildSuggestedDiscoveryParents(normalizedType);
        // Empty entries are filtered out before joining with "; ", so missing facts leave no stray
        // separators. A closing note then says whether a parent was suggested.
        var description = "Добавлено из поиска устройств. " + string.Join("; ", new[]
        {
            $"IP: {discovered.IpAddress}",
            string.IsNullOrWhiteSpace(discovered.MacAddress) ? "" : $"MAC: {discovered.MacAddress}",
            string.IsNullOrWhiteSpace(discovered.Hostname) ? "" : $"Hostname: {discovered.Hostname}",
            string.IsNullOrWhiteSpace(discovered.Vendor) ? "" : $"Производитель: {discovered.Vendor}",
            discovered.OpenPorts.Count == 0 ? "" : $"Открытые порты: {string.Join(", ", discovered.OpenPorts)}",
            discovered.Services.Count == 0 ? "" : $"Сервисы: {string.Join(", ", discovered.Services)}"
        }.Where(value => !string.IsNullOrWhiteSpace(value))) + (suggestedParents.Count > 0 ? " Родитель в дереве предложен автоматически, проверьте его в мастере устройства." : " Родитель в дереве не выбран: если не знаете, оставьте зависимость пустой.");

        return new DeviceConfig
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Group = group,
            Type = normalizedType,
            Host = discovered.IpAddress,
            Location = "Найдено Discovery",
            Description = description,
            Criticality = normalizedType is "Роутер" or "Сервер Windows" ? Criticality.High : Criticality.Normal,
            DependsOn = suggestedParents,
            Checks = BuildRecommendedDiscoveryChecks(discovered, normalizedType),
            Runbook = new RunbookConfig
            {
                Title = $"{normalizedType}: нет связи или не отвечает сервис",
                Summary = "Устройство добавлено из поиска сети. Если сработала тревога, проверьте питание, кабель, порт на свитче и доступность открытых сервисов.",
                Steps =
                [
                    "Проверить питание устройства.",
                    "Проверить сетевой кабель и порт на свитче.",
                    "Сравнить IP/MAC с карточкой Discovery.",
                    "Если ping работает, но TCP-сервис не отвечает, проверить именно этот сервис или web-панель.",
                    "Если устройство критичное, сообщить ответственному."
                ],
                DoNot =
                [
                    "Не сбрасывать настройки без разрешения.",
                    "Не удалять устройство из мониторинга, пока не понятна причина тревоги."
                ],
                Contacts = ["Ответственный: указать телефон"]
            }
        };
    }

    /// <summary>
    /// Routers get no parent. Any other type takes the first configured device whose type or name
    /// contains "роут" or "router", or whose group contains "сеть". That last test matches the
    /// "Сеть" group given to discovered routers, but also any other device in that group. The
    /// result holds at most one id, or none.
    /// </summary>
    private List<string> BuildSuggestedDiscoveryParents(string normalizedType)
    {
        if (normalizedType.Equals("Роутер", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var parentRouter = _config!.Devices.FirstOrDefault(device =>
            device.Type.Contains("роут", StringComparison.OrdinalIgnoreCase) ||
            device.Group.Contains("сеть", StringComparison.OrdinalIgnoreCase) ||
            device.Name.Contains("роут", StringComparison.OrdinalIgnoreCase) ||
            device.Name.Contains("router", StringComparison.OrdinalIgnoreCase));

        return parentRouter is not null ? [parentRouter.Id] : [];
    }

    /// <summary>
    /// The list always starts with a ping. For known types, the type's TCP checks are added even
    /// when the port was not seen open; those get the "(проверить)" suffix, and SMB 445 always
    /// does. For example, a camera with open ports 80, 554 and 8080 gets ping, TCP 80, TCP 443
    /// (проверить), TCP 554 and TCP 8080.
    /// </summary>
    private List<CheckConfig> BuildRecommendedDiscoveryChecks(DiscoveredDevice discovered, string type)
    {
        var openPorts = discovered.OpenPorts.ToHashSet();
        var checks = new List<CheckConfig>
        {
            CreateDiscoveryPingCheck()
        };

        switch (type)
        {
            case "Роутер":
                AddTcpCheckIfMissing(checks, 80, "TCP web 80", openPorts.Contains(80));
                AddTcpCheckIfMissing(checks, 443, "TCP web 443", openPorts.Contains(443));
                AddTcpCheckIfMissing(checks, 8291, "TCP MikroTik 8291", openPorts.Contains(8291));
                break;
            case "Сервер Windows":
                AddTcpCheckIfMissing(checks, 3389, "TCP RDP 3389", openPorts.Contains(3389));
                AddTcpCheckIfMissing(checks, 445, "TCP SMB 445", false);
                break;
            case "Камера/NVR":
                AddTcpCheckIfMissing(checks, 80, "TCP web 80", openPorts.Contains(80));
                AddTcpCheckIfMissing(checks, 443, "TCP web 443", openPorts.Contains(443));
                AddTcpCheckIfMissing(checks, 554, "TCP RTSP 554", openPorts.Contains(554));
                break;
            default:
                if (openPorts.Contains(80))
                {
                    AddTcpCheckIfMissing(checks, 80, "TCP web 80", true);
                }
                if (openPorts.Contains(443))
                {
                    AddTcpCheckIfMissing(checks, 443, "TCP web 443", true);
                }
                break;
        }

        // Every remaining open port gets its own check in ascending order. The ports in this list
        // are only ever added by the type branch above, never here.
        foreach (var port in openPorts.Where(port => port is not (80 or 443 or 3389 or 8291 or 554 or 445)).OrderBy(port => port))
        {
            AddTcpCheckIfMissing(checks, port, $"TCP {port}", true);
        }

        return checks;
    }

    /// <summary>
    /// Interval and thresholds come from the app defaults. The timeout is fixed at 1500 ms and the
    /// latency warning at 250 ms. This check is the only critical one in the set.
    /// </summary>
    private CheckConfig CreateDiscoveryPingCheck()
    {
        return new CheckConfig
        {
            Type = CheckType.Ping,
            Name = "Ping устройства",
            IntervalSec = _config!.App.CheckIntervalDefaultSec,
            TimeoutMs = 1500,
            WarningAfter = _config.App.WarningAfter,
            FailThreshold = _config.App.CriticalAfter,
            RecoveryThreshold = _config.App.RecoveryAfter,
            WarningLatencyMs = 250,
            IsCritical = true
        };
    }

    /// <summary>
    /// Does nothing if a TCP check for the port already exists, so repeated calls for the same port
    /// are harmless. The interval is at least 30 s: a default of 10 gives 30, and 60 stays 60.
    /// FailThreshold is one below CriticalAfter but never under 2: 5 gives 4, and 2 gives 2.
    /// </summary>
    private void AddTcpCheckIfMissing(List<CheckConfig> checks, int port, string name, bool discoveredOpen)
    {
        if (checks.Any(check => check.Type == CheckType.Tcp && check.Port == port))
        {
            return;
        }

        checks.Add(new CheckConfig
        {
            Type = CheckType.Tcp,
            Name = discoveredOpen ? name : $"{name} (проверить)",
            Port = port,
            IntervalSec = Math.Max(_config!.App.CheckIntervalDefaultSec, 30),
            TimeoutMs = 2000,
            WarningAfter = _config.App.WarningAfter,
            FailThreshold = Math.Max(2, _config.App.CriticalAfter - 1),
            RecoveryThreshold = _config.App.RecoveryAfter,
            WarningLatencyMs = 800,
            IsCritical = false
        });
    }

    /// <summary>
    /// Types are tried in priority order: router, camera/NVR, Windows server, web, unknown. The
    /// first match wins, so a host with both 8291 and 3389 open is a router. Ports can override the
    /// predicted text: a prediction containing "сервер" with 554 open becomes a camera. Text checks
    /// are case-insensitive substring matches.
    /// </summary>
    private static string NormalizeDiscoveryType(DiscoveredDevice discovered)
    {
        var predicted = discovered.PredictedType.Trim();
        if (predicted.Contains("роут", StringComparison.OrdinalIgnoreCase) || discovered.OpenPorts.Contains(8291))
        {
            return "Роутер";
        }
        if (predicted.Contains("камер", StringComparison.OrdinalIgnoreCase) || predicted.Contains("регист", StringComparison.OrdinalIgnoreCase) || discovered.OpenPorts.Contains(554))
        {
            return "Камера/NVR";
        }
        if (predicted.Contains("сервер", StringComparison.OrdinalIgnoreCase) || predicted.Contains("windows", StringComparison.OrdinalIgnoreCase) || discovered.OpenPorts.Contains(3389))
        {
            return "Сервер Windows";
        }
        return discovered.OpenPorts.Contains(80) || discovered.OpenPorts.Contains(443)
            ? "Web-устройство"
            : "Неизвестное устройство";
    }

    private DeviceConfig? FindExistingDeviceForDiscovery(DiscoveredDevice discovered)
    {
        // Blank values are dropped, so an empty hostname cannot match a device with an empty name.
        var candidates = new[] { discovered.IpAddress, discovered.Hostname }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        // Each candidate is compared with both the Host and the Name of every configured device.
        return _config!.Devices.FirstOrDefault(device =>
            candidates.Any(candidate => device.Host.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                || device.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A blank host returns null. Otherwise the host is trimmed before the case-insensitive
    /// comparison.
    /// </summary>
    private DeviceConfig? FindExistingDeviceForHost(string? host)
    {
        return string.IsNullOrWhiteSpace(host)
            ? null
            : _config!.Devices.FirstOrDefault(device => device.Host.Equals(host.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Row action buttons carry their view model in Tag. Any other sender yields null.
    /// </summary>
    private static DiscoveryDeviceViewModel? GetDiscoveryDeviceFromAction(object sender)
    {
        return sender is Button button && button.Tag is DiscoveryDeviceViewModel vm ? vm : null;
    }

    private List<string> GetDiscoveryTargetSubnets()
    {
        var subnet = DiscoverySubnetBox.Text?.Trim() ?? "";

        // When the box is empty, it is filled with the preferred adapter's CIDR so the user sees
        // the range being scanned. With no adapter it stays empty and the method returns an empty
        // list.
        if (string.IsNullOrWhiteSpace(subnet))
        {
            subnet = _networkAdapterDiscoveryService.GetPreferredIPv4Network()?.Cidr ?? "";
            DiscoverySubnetBox.Text = subnet;
        }

        return subnet
            .Split(new[] { ',', ';', '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Estimates usable hosts: an invalid CIDR gives 0, /32 gives 1, /31 gives 2, and /24 gives
    /// 256-2=254. The math runs in ulong and is capped, so /0 (2^32-2) returns int.MaxValue.
    /// </summary>
    private static int EstimateAddressCount(string cidr)
    {
        if (!NetworkAdapterDiscoveryService.TryParseCidr(cidr, out _, out var prefix, out _))
        {
            return 0;
        }

        if (prefix >= 32)
        {
            return 1;
        }

        var hostBits = 32 - prefix;
        var total = prefix >= 31 ? 1UL << hostBits : (1UL << hostBits) - 2UL;
        return total > int.MaxValue ? int.MaxValue : (int)total;
    }

    private void UpdateCounts()
    {
        TotalCountText.Text = _devices.Count.ToString();
        OnlineCountText.Text = _devices.Count(device => device.Status == DeviceStatus.Online).ToString();
        WarningCountText.Text = _devices.Count(device => device.Status == DeviceStatus.Warning).ToString();
        CriticalCountText.Text = _devices.Count(device => device.Status == DeviceStatus.Critical).ToString();
        OfflineCountText.Text = _devices.Count(device => device.Status == DeviceStatus.Offline).ToString();
        SuppressedCountText.Text = _devices.Count(device => device.Status == DeviceStatus.Suppressed).ToString();
        IncidentCountText.Text = _incidents.Count(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged).ToString();
        UpdateIncidentFiltersUi();
        ApplyBrandingUi();
        // _serviceMode is recomputed here and reused below to hide the start/stop button while the
        // background service runs.
        _serviceMode = _licenseState.IsValid && WindowsServiceState.IsMonitorServiceRunning();
        // Priority order: an invalid license shows activation, Mirror mode shows view-only, a
        // running service shows that, and otherwise the text reflects the local engine state.
        MonitorStatusText.Text = !_licenseState.IsValid
            ? "Нужна активация"
            : _config!.App.InstallationMode == InstallationMode.Mirror
                ? "Mirror: только просмотр"
                : _serviceMode
                    ? "Фоновый сервис работает"
                    : _engine?.IsRunning == true ? "Мониторинг работает" : "Мониторинг на паузе";
        if (MonitoringFooterUpdatedText is not null)
        {
            MonitoringFooterUpdatedText.Text = $"Обновлено: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
            // The auto-refresh interval is shown in whole seconds of the stats timer.
            MonitoringFooterAutoText.Text = $"Автообновление: каждые {(int)_statsTimer.Interval.TotalSeconds} сек";
            MonitoringFooterServiceText.Text = _serviceMode
                ? "Фоновый сервис: работает"
                : _engine?.IsRunning == true ? "Локальный мониторинг: работает" : "Мониторинг: на паузе";
        }
        StartStopButton.Content = _engine?.IsRunning == true ? "Пауза мониторинга" : "Запустить мониторинг";
        StartStopButton.Visibility = _serviceMode ? Visibility.Collapsed : Visibility.Visible;
        // The force-check button is always hidden and disabled here.
        ForceCheckButton.Visibility = Visibility.Collapsed;
        var canOperate = AccessControl.CanOperate(_config!.App, CurrentRole);
        var canMonitor = _config.App.InstallationMode != InstallationMode.Mirror;
        // Start/stop is enabled only with a valid license, no background service, a role allowed
        // to operate, and a non-Mirror installation.
        StartStopButton.IsEnabled = _licenseState.IsValid && !_serviceMode && canOperate && canMonitor;
        ForceCheckButton.IsEnabled = false;
        UpdateIncidentDetailsState();
        UpdateActionToolbarState();
        if (_trayIcon is not null)
        {
            UpdateTrayStatus();
        }
    }

    private void NavigateTab_Click(object sender, RoutedEventArgs e)
    {
        // Sidebar buttons hold the target tab's element name in Tag, which FindName resolves.
        if ((sender as FrameworkElement)?.Tag is not string tabName)
        {
            return;
        }

        // Disabled tabs are not selected. The sidebar is still resynced, so its toggles show the
        // tab that is actually selected.
        if (FindName(tabName) is TabItem tab && tab.IsEnabled)
        {
            MainTabs.SelectedItem = tab;
        }

        UpdateSidebarNavigationState();
        UpdateActionToolbarState();
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from selectors inside the tabs,
        // so only changes raised by MainTabs itself are handled.
        if (!ReferenceEquals(e.OriginalSource, MainTabs))
        {
            return;
        }

        UpdateSidebarNavigationState();
        UpdateActionToolbarState();
    }

    private void UpdateSidebarNavigationState()
    {
        // Returns early when the panel or the selected tab is not available yet.
        if (SidebarNavPanel is null || MainTabs?.SelectedItem is not TabItem selectedTab)
        {
            return;
        }

        foreach (var child in SidebarNavPanel.Children)
        {
            if (child is ToggleButton { Tag: string tabName } toggle)
            {
                // Only the toggle whose Tag equals the selected tab's name stays checked. All
                // other toggles are unchecked, and non-toggle children are ignored.
                toggle.IsChecked = selectedTab.Name.Equals(tabName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
