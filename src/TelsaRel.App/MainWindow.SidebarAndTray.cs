/*
 * Keeps the main window's surrounding controls in step with application state: the monitoring-tab
 * action toolbar, the sidebar width and labels, the branding text and images, and the tray icon
 * and tooltip. ApplyBrandingUi and UpdateTrayStatus both call HasBrandingRights, so a license
 * without the branding or white-label module falls back to the default product name in both
 * places. UpdateTrayStatus turns incident and device counts into a mood string, and
 * GetTrayStatusIcon caches one drawn icon per mood in _trayStatusIcons. Both tray tooltip
 * assignments here pass through TrimTrayText.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelsaRel.App.Models;
using TelsaRel.App.ViewModels;
using Forms = System.Windows.Forms;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    private void UpdateActionToolbarState()
    {
        // If any of these is still null, the method does nothing instead of throwing.
        if (DeviceActionsToolbar is null || MainTabs is null || _config is null)
        {
            return;
        }

        var isMonitoringTab = MainTabs.SelectedItem == MonitoringTab;
        // The KPI panel is hidden only on the discovery, templates and notifications tabs; it
        // stays visible on every other tab, the monitoring tab included.
        KpiSummaryPanel.Visibility = MainTabs.SelectedItem == DiscoveryTab || MainTabs.SelectedItem == DeviceTemplatesTab || MainTabs.SelectedItem == NotificationsTab
            ? Visibility.Collapsed
            : Visibility.Visible;
        DeviceActionsToolbar.Visibility = isMonitoringTab ? Visibility.Visible : Visibility.Collapsed;
        // On other tabs the buttons are not refreshed, so they keep the state set the last time
        // the monitoring tab was active.
        if (!isMonitoringTab)
        {
            return;
        }

        var selected = DevicesGrid.SelectedItem as DeviceRuntimeState;
        var hasSelection = selected is not null;
        // Operate and configure rights both need a valid license plus the role check; checking now
        // also needs the app to be outside service mode and not in Mirror installation mode.
        var canOperate = _licenseState.IsValid && TelsaRel.App.Services.AccessControl.CanOperate(_config.App, CurrentRole);
        var canCheckNow = canOperate && !_serviceMode && _config.App.InstallationMode != InstallationMode.Mirror;
        var canConfigure = _licenseState.IsValid && TelsaRel.App.Services.AccessControl.CanConfigure(_config.App, CurrentRole);

        AddDeviceButton.IsEnabled = canConfigure;
        // Edit and Delete are hidden without a selection, while the other selection-dependent
        // buttons stay visible but disabled.
        EditDeviceButton.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        DeleteDeviceButton.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        EditDeviceButton.IsEnabled = canConfigure && hasSelection;
        DeleteDeviceButton.IsEnabled = canConfigure && hasSelection;
        ForceCheckActionButton.IsEnabled = canCheckNow && hasSelection;
        MaintenanceMenuButton.IsEnabled = canOperate && hasSelection;
        MuteDeviceActionButton.IsEnabled = canOperate && hasSelection;
        // Refresh depends only on the license, not on role or selection.
        RefreshMonitoringButton.IsEnabled = _licenseState.IsValid;
        // hasSelection guarantees selected is non-null here, which is why the null-forgiving
        // operator is used.
        DeviceActionsHintText.Text = hasSelection
            ? $"Выбрано: {selected!.Name}"
            : "Выберите устройство, чтобы открыть действия обслуживания.";
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // ApplySidebarCollapsedState reads only this field, so it gives the same layout however
        // the field was set.
        _sidebarCollapsed = !_sidebarCollapsed;
        ApplySidebarCollapsedState();
    }

    private void ApplySidebarCollapsedState()
    {
        // Collapsed width is 72 and expanded width is 220 device-independent units.
        SidebarColumn.Width = new GridLength(_sidebarCollapsed ? 72 : 220);
        SidebarCollapseButton.Content = _sidebarCollapsed ? "››" : "‹‹  Свернуть меню";
        SidebarCollapseButton.HorizontalContentAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        SidebarCollapseButton.Padding = _sidebarCollapsed ? new Thickness(0) : new Thickness(14, 0, 14, 0);
        SidebarCollapseButton.ToolTip = _sidebarCollapsed ? "Развернуть боковое меню." : "Свернуть боковое меню до иконок.";

        // Only ToggleButton children whose Content is a StackPanel are adjusted, and inside them
        // only TextBlocks tagged "NavLabel" are hidden when collapsed; other children stay as they
        // are.
        foreach (var child in SidebarNavPanel.Children)
        {
            if (child is not System.Windows.Controls.Primitives.ToggleButton tab)
            {
                continue;
            }

            if (tab.Content is not StackPanel content)
            {
                continue;
            }

            tab.HorizontalContentAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            tab.Padding = _sidebarCollapsed ? new Thickness(0) : new Thickness(12, 0, 12, 0);

            foreach (var item in content.Children)
            {
                if (item is not TextBlock textBlock)
                {
                    continue;
                }

                if (textBlock.Tag is string tag && tag == "NavLabel")
                {
                    textBlock.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
    }

    private void ApplyBrandingUi()
    {
        var canBrand = HasBrandingRights();
        // A custom name is used only with branding rights and a non-blank value, and it is
        // trimmed; the subtitle follows the same rule, falling back to the club name plus a fixed
        // suffix.
        var displayName = canBrand && !string.IsNullOrWhiteSpace(_config.App.BrandDisplayName)
            ? _config.App.BrandDisplayName.Trim()
            : "RENVETRA NetWatch";
        var subtitle = canBrand && !string.IsNullOrWhiteSpace(_config.App.BrandSubtitle)
            ? _config.App.BrandSubtitle.Trim()
            : _config.App.ClubName + ": локальный мониторинг клуба";

        Title = displayName;
        BrandTitleText.Text = displayName;
        ClubNameText.Text = subtitle;
        // Passing an empty path when rights are missing makes SetBrandImage clear the image and
        // collapse its frame.
        SetBrandImage(BrandLogoImage, BrandLogoFrame, canBrand ? _config.App.BrandLogoPath : "");
        SetBrandImage(BrandAvatarImage, BrandAvatarFrame, canBrand ? _config.App.BrandAvatarPath : "");

        if (_trayIcon is not null)
        {
            // The tray tooltip is updated only once the tray icon exists.
            _trayIcon.Text = TrimTrayText(displayName);
        }
    }

    private static void SetBrandImage(Image image, FrameworkElement frame, string path)
    {
        // A blank path or a missing file hides the frame instead of showing an empty image.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            image.Source = null;
            frame.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterward;
            // Freeze then makes the bitmap immutable.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
            frame.Visibility = Visibility.Visible;
        }
        catch
        {
            // Any load failure, such as a non-image file or a relative path rejected by the
            // absolute Uri, is handled the same as a missing file.
            image.Source = null;
            frame.Visibility = Visibility.Collapsed;
        }
    }

    private bool HasBrandingRights()
    {
        // Requires a valid license with a non-null License; null Modules counts as empty, and
        // either module name matches case-insensitively, so "Branding" counts.
        return _licenseState is { IsValid: true, License: not null }
            && (_licenseState.License.Modules ?? new List<string>())
            .Any(module => module.Equals("branding", StringComparison.OrdinalIgnoreCase)
                || module.Equals("white-label", StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateTrayStatus()
    {
        if (_trayIcon is null)
        {
            return;
        }

        // Acknowledged incidents still count as alarms, and Offline devices are counted together
        // with Critical ones.
        var alarms = _incidents.Count(incident => incident.Incident.State is IncidentState.Active or IncidentState.Acknowledged);
        var warnings = _devices.Count(device => device.Status == DeviceStatus.Warning);
        var critical = _devices.Count(device => device.Status is DeviceStatus.Critical or DeviceStatus.Offline);
        var maintenance = _devices.Count(device => device.Status == DeviceStatus.Maintenance);
        var suppressed = _devices.Count(device => device.Status == DeviceStatus.Suppressed);
        // In service mode monitoring counts as running whatever _engine reports; a null engine
        // counts as stopped.
        var monitoringRunning = _serviceMode || _engine?.IsRunning == true;
        string mood;
        System.Drawing.Color color;
        // The first matching branch wins: license, stopped, critical, warnings, maintenance, then
        // green. For example, 1 critical and 3 warning devices give "критично: 1" in Firebrick.
        // Suppressed devices only appear in the tooltip.
        if (!_licenseState.IsValid)
        {
            mood = "требуется лицензия";
            color = System.Drawing.Color.MediumPurple;
        }
        else if (!monitoringRunning)
        {
            mood = "мониторинг остановлен";
            color = System.Drawing.Color.Gray;
        }
        else if (critical > 0)
        {
            mood = $"критично: {critical}";
            color = System.Drawing.Color.Firebrick;
        }
        else if (warnings > 0)
        {
            mood = $"предупреждения: {warnings}";
            color = System.Drawing.Color.Goldenrod;
        }
        else if (maintenance > 0)
        {
            mood = $"обслуживание: {maintenance}";
            color = System.Drawing.Color.RoyalBlue;
        }
        else
        {
            mood = _serviceMode ? "сервис работает" : "все спокойно";
            color = System.Drawing.Color.ForestGreen;
        }

        var product = HasBrandingRights() && !string.IsNullOrWhiteSpace(_config.App.BrandDisplayName)
            ? _config.App.BrandDisplayName.Trim()
            : "RENVETRA NetWatch";
        // The mood string is the cache key, so "критично: 1" and "критично: 2" get separate icons
        // with the same color.
        _trayIcon.Icon = GetTrayStatusIcon(mood, color);
        _trayIcon.Text = TrimTrayText($"{product}: {mood}; аварий {alarms}; подавлено {suppressed}");
    }

    private System.Drawing.Icon GetTrayStatusIcon(string key, System.Drawing.Color color)
    {
        // A cached icon is reused for the same key regardless of the color argument; each mood
        // text maps to one color here.
        if (_trayStatusIcons.TryGetValue(key, out var icon))
        {
            return icon;
        }

        icon = CreateTrayIcon(color);
        _trayStatusIcons[key] = icon;
        return icon;
    }

    private static System.Drawing.Icon CreateTrayIcon(System.Drawing.Color color)
    {
        // Draws a 16x16 icon: a light disc filling 0..15, a status-colored disc from 3 to 13, and
        // a dark outline.
        using var bitmap = new System.Drawing.Bitmap(16, 16);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var shadowBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(245, 247, 250));
            using var statusBrush = new System.Drawing.SolidBrush(color);
            using var outlinePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(70, 80, 90), 1);
            graphics.FillEllipse(shadowBrush, 0, 0, 15, 15);
            graphics.FillEllipse(statusBrush, 3, 3, 10, 10);
            graphics.DrawEllipse(outlinePen, 0, 0, 15, 15);
        }

        // GetHicon creates an unmanaged handle; the cloned Icon lets that handle be destroyed in
        // finally, even if Clone throws.
        var hIcon = bitmap.GetHicon();
        try
        {
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    private static string TrimTrayText(string value)
    {
        // The tooltip is capped at 63 characters; a 70-character string becomes its first 60
        // characters plus "...", which is exactly 63.
        return value.Length <= 63 ? value : value[..60] + "...";
    }
}
