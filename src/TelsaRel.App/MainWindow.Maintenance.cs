/*
 * Puts devices into maintenance, mutes them or restores them, either one device chosen in the grid
 * or a whole branch of the network tree, and then refreshes uptime and counts. Also finds and
 * selects device nodes in the tree, sends the window to the tray on minimize or close, and stops
 * and disposes services at shutdown. Restoring a device that had every check disabled first turns
 * those checks back on and saves the configuration. Small static helpers parse settings input,
 * read and write combo box tags, and keep stored secrets masked in password boxes.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Media;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using Drawing = System.Drawing;
using Microsoft.Win32;
using Sql = Microsoft.Data.Sqlite;
using WinForms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfNotifyIcon = System.Windows.Forms.NotifyIcon;
using WpfPoint = System.Windows.Point;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.Licensing;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    private async Task RestoreBranchAsync()
    {
        // The operate-mode check runs first, so the tree selection is only read once that check
        // passes.
        if (!EnsureOperateMode() || NetworkTree.SelectedItem is not NetworkTreeNode node)
        {
            return;
        }

        // The spread collects the lazy pre-order walk into a collection, so its Count is known.
        // The actor text adds the branch root's name to the current actor.
        await RestoreStatesAsync(
            [.. FlattenBranch(node)],
            $"{CurrentActor}: ветка {node.State.Name}");
    }

    private async Task SetMaintenanceForStatesAsync(
        IReadOnlyCollection<DeviceRuntimeState> states,
        TimeSpan? duration,
        string actor)
    {
        if (_engine is null || states.Count == 0)
        {
            return;
        }

        // Devices are updated one by one in order. Uptime and counts are refreshed once, after the
        // last device.
        foreach (var state in states)
        {
            await _engine.SetMaintenanceAsync(state, duration, actor);
        }

        await RefreshUptimeAsync();
        UpdateCounts();
        _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", $"Обслуживание применено: {states.Count} устройств.", WinForms.ToolTipIcon.Info);
    }

    private async Task RestoreStatesAsync(
        IReadOnlyCollection<DeviceRuntimeState> states,
        string actor)
    {
        if (_engine is null || states.Count == 0)
        {
            return;
        }

        foreach (var state in states)
        {
            // The configuration is saved once for each device whose checks were turned back on,
            // which can mean several saves for one branch. Unlike the single-device restore, no
            // check is forced here.
            if (EnableChecksIfAllDisabled(state))
            {
                await _storage.SaveConfigAsync(_config);
            }

            // A zero duration and an unmute are sent for every device, whether or not it was in
            // maintenance or muted.
            await _engine.SetMaintenanceAsync(state, TimeSpan.Zero, actor);
            await _engine.SetMutedAsync(state, false, actor);
        }

        await RefreshUptimeAsync();
        UpdateCounts();
        _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", $"Устройства возвращены: {states.Count}.", WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Walks the branch depth-first in pre-order: the node itself, then each child's subtree in
    /// order. For a root A with children B (child C) and D, it yields A, B, C, D.
    /// </summary>
    private static IEnumerable<DeviceRuntimeState> FlattenBranch(NetworkTreeNode node)
    {
        yield return node.State;

        foreach (var child in node.Children)
        {
            foreach (var descendant in FlattenBranch(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Searches each root of _networkTree in turn and returns the first match, or null if no node
    /// has the id.
    /// </summary>
    private NetworkTreeNode? FindNetworkTreeNode(string deviceId)
    {
        foreach (var node in _networkTree)
        {
            var found = FindNetworkTreeNode(node, deviceId);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static NetworkTreeNode? FindNetworkTreeNode(NetworkTreeNode node, string deviceId)
    {
        // Ids are compared without regard to case, so "SW-01" matches "sw-01".
        if (node.State.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var found = FindNetworkTreeNode(child, deviceId);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private bool SelectNetworkTreeNodeByDeviceId(string deviceId)
    {
        var node = FindNetworkTreeNode(deviceId);
        if (node is null)
        {
            return false;
        }

        // Lays out the tree first so that containers for the top-level items exist before the
        // search.
        NetworkTree.UpdateLayout();
        return SelectTreeViewNode(NetworkTree, node);
    }

    private static bool SelectTreeViewNode(ItemsControl parent, NetworkTreeNode node)
    {
        // A container exists only for items the tree has already generated. If the node is a
        // direct item here, it is expanded, selected and scrolled into view.
        if (parent.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem item)
        {
            item.IsExpanded = true;
            item.IsSelected = true;
            item.BringIntoView();
            return true;
        }

        // Children whose containers are not yet generated are skipped. Each child that is visited
        // is expanded and laid out so its own items get containers before the recursion, and it
        // stays expanded even if the node is not found under it.
        foreach (var candidate in parent.Items.OfType<NetworkTreeNode>())
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(candidate) is not TreeViewItem childItem)
            {
                continue;
            }

            childItem.IsExpanded = true;
            childItem.UpdateLayout();
            if (SelectTreeViewNode(childItem, node))
            {
                return true;
            }
        }

        return false;
    }

    private static bool EnableChecksIfAllDisabled(DeviceRuntimeState state)
    {
        // Returns false and changes nothing when the device has no checks or at least one check is
        // enabled. Checks [off, on] give false; [off, off] are both re-enabled and the result is
        // true.
        if (state.Checks.Count == 0 || state.Checks.Any(check => check.Config.IsEnabled))
        {
            return false;
        }

        foreach (var check in state.Checks)
        {
            // Clears the runtime results of each check so none of the old outcome stays.
            // NextRunUtc is set to the earliest possible value.
            check.Config.IsEnabled = true;
            check.Status = DeviceStatus.Unknown;
            check.LastMessage = "Waiting for first check";
            check.LastResponseMs = null;
            check.LastCheckedUtc = null;
            check.ConsecutiveFailures = 0;
            check.ConsecutiveSuccesses = 0;
            check.NextRunUtc = DateTimeOffset.MinValue;
        }

        return true;
    }

    private async Task SetSelectedMaintenanceAsync(TimeSpan? duration)
    {
        if (!EnsureOperateMode())
        {
            return;
        }

        var state = DevicesGrid.SelectedItem as DeviceRuntimeState;
        if (_engine is null || state is null)
        {
            return;
        }

        await _engine.SetMaintenanceAsync(state, duration, CurrentActor);
        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private async Task SetSelectedMutedAsync(bool muted)
    {
        if (!EnsureOperateMode())
        {
            return;
        }

        var state = DevicesGrid.SelectedItem as DeviceRuntimeState;
        if (_engine is null || state is null)
        {
            return;
        }

        await _engine.SetMutedAsync(state, muted, CurrentActor);
        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private async Task RestoreSelectedDeviceAsync()
    {
        if (!EnsureOperateMode())
        {
            return;
        }

        if (_engine is null || DevicesGrid.SelectedItem is not DeviceRuntimeState state)
        {
            return;
        }

        // Remembers whether the checks were re-enabled, because the forced check further down
        // depends on it.
        var checksWereEnabled = EnableChecksIfAllDisabled(state);
        if (checksWereEnabled)
        {
            await _storage.SaveConfigAsync(_config);
        }

        await _engine.SetMaintenanceAsync(state, TimeSpan.Zero, CurrentActor);
        await _engine.SetMutedAsync(state, false, CurrentActor);
        // A check is forced only after checks were re-enabled and only outside service mode.
        if (checksWereEnabled && !_serviceMode)
        {
            await _engine.ForceCheckAsync(state);
        }
        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // On minimize the window is hidden and set back to Normal, so when it is shown again it is
        // not minimized.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            WindowState = WindowState.Normal;
        }
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled and the window hidden unless _allowExit has been set, so the window
        // stays in the tray.
        if (_allowExit)
        {
            return;
        }

        e.Cancel = true;
        Hide();
        _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", "Приложение продолжает мониторинг в трее.", WinForms.ToolTipIcon.Info);
    }

    protected override async void OnClosed(EventArgs e)
    {
        // Timers stop and the network event handler is removed before the engine is stopped. Any
        // discovery scan is cancelled and its token source disposed.
        _statsTimer.Stop();
        _cloudTimer.Stop();
        _discoveryAutoScanTimer.Stop();
        NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        _discoveryScanCts?.Cancel();
        _discoveryScanCts?.Dispose();
        if (_engine is not null)
        {
            // The engine is awaited until it stops before it is disposed. Because the method is
            // async void, the remaining disposals and base.OnClosed run after that await
            // completes.
            await _engine.StopAsync();
            _engine.Dispose();
        }

        _webPanel?.Dispose();
        _notificationService?.Dispose();
        _cloudSyncService.Dispose();
        _updateCheckService.Dispose();
        _trayIcon?.Dispose();
        foreach (var icon in _trayStatusIcons.Values)
        {
            icon.Dispose();
        }
        _runner.Dispose();
        base.OnClosed(e);
    }

    private static bool TryReadPositive(string value, out int result)
    {
        return int.TryParse(value, out result) && result > 0;
    }

    private static bool TryReadPort(string value, out int result)
    {
        // Accepts only 1024 to 65535 inclusive, so "80" and "70000" both fail.
        return int.TryParse(value, out result) && result is >= 1024 and <= 65535;
    }

    private static bool TryReadFontSize(string value, out double result)
    {
        // Commas are turned into dots and the text is parsed with the invariant culture, so "12,5"
        // reads as 12.5. The value must then be between 11 and 18 inclusive.
        return double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result)
               && result is >= 11 and <= 18;
    }

    private static void SelectComboByTag(System.Windows.Controls.ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            // Tags are compared without regard to case. If no item matches, the first item is
            // selected.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private static string SelectedComboTag(System.Windows.Controls.ComboBox comboBox, string fallback)
    {
        // Returns the fallback when nothing is selected, when the selection is not a ComboBoxItem,
        // or when its tag is null.
        return comboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is not null
            ? item.Tag.ToString() ?? fallback
            : fallback;
    }

    private static string MaskSecret(string protectedValue)
    {
        // A stored non-blank value shows as the fixed mask and a blank one as empty, so the
        // protected text never appears in the box.
        return string.IsNullOrWhiteSpace(protectedValue) ? "" : "********";
    }

    private static string ReadSecret(System.Windows.Controls.PasswordBox box, string existingProtectedValue)
    {
        // A blank box or the unchanged mask keeps the existing protected value. Any other text is
        // protected and returned in its place.
        return string.IsNullOrWhiteSpace(box.Password) || box.Password == "********"
            ? existingProtectedValue
            : SecretProtector.Protect(box.Password);
    }
}
