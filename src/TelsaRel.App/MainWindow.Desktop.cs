/*
 * Builds the notification channel cards in code and keeps each card's status widgets in
 * _notificationChannelCards, keyed by channel name. UpdateNotificationCardsUi later recolours each
 * card from _config.Notifications and the newest matching entry in _deliveries. The file also sets
 * up the delivery grid columns and refills the bound collections for groups, users, role
 * permissions and device templates, keeping the current selection where it still exists. It saves
 * configuration in a fixed order: bump the revision, normalise, build a checksummed package, save
 * the config and the version, then rebuild the engine. A cloud heartbeat timer drives
 * RunCloudSyncOnceAsync, which a flag keeps from running twice at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using Size = System.Windows.Size;

namespace TelsaRel.App;

public partial class MainWindow
{
    /// <summary>
    /// The channel string is both the key in _notificationChannelCards and the Tag of both buttons,
    /// so UpdateNotificationChannel and the click handlers find the card only by this exact text.
    /// Cards appear in host in call order. Calling this twice with the same channel replaces the
    /// dictionary entry, but the first card stays in host and its buttons stay in the lists.
    /// </summary>
    private void AddNotificationChannelCard(Panel host, string channel, string badge, string eventsText)
    {
        // TryFindResource returns null for a missing resource, so the style stays null and the
        // brushes fall back to fixed named colours.
        var cardStyle = TryFindResource("CardStyle") as Style;
        var mutedBrush = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray;
        var card = new Border
        {
            Style = cardStyle,
            Width = 174,
            MinHeight = 148,
            Margin = new Thickness(0, 0, 8, 10),
            Padding = new Thickness(8)
        };
        var stack = new StackPanel();
        card.Child = stack;

        var logoRow = new DockPanel { LastChildFill = true };
        var logo = new Border
        {
            Width = 34,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(232, 242, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(191, 211, 234)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock
            {
                Text = badge,
                FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(logo, Dock.Left);
        logoRow.Children.Add(logo);
        logoRow.Children.Add(new TextBlock
        {
            Text = channel,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(logoRow);

        // Placeholder until the first UpdateNotificationChannel call, which replaces the text and
        // gives the chip its background and border. The chip has neither before that call.
        var statusText = new TextBlock
        {
            Text = "Не настроен",
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var statusChip = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 6, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = statusText
        };
        stack.Children.Add(statusChip);

        // Kept to one line at most 18 px high, with an ellipsis. The tooltip keeps the raw
        // eventsText passed here, while UpdateNotificationChannel only rewrites Text with a
        // prefix.
        var eventsLine = new TextBlock
        {
            Text = eventsText,
            Foreground = mutedBrush,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
            MaxHeight = 18,
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = eventsText
        };
        stack.Children.Add(eventsLine);

        var lastCheckText = new TextBlock
        {
            Text = "Проверка: не было",
            Foreground = mutedBrush,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
            MaxHeight = 18,
            Margin = new Thickness(0, 0, 0, 5)
        };
        stack.Children.Add(lastCheckText);

        var actions = new WrapPanel();
        var configureButton = new Button
        {
            Content = "Настроить",
            Tag = channel,
            Style = TryFindResource("SecondaryButtonStyle") as Style,
            MinHeight = 24,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 5, 5),
            FontSize = 11,
            ToolTip = $"Открыть настройки канала {channel}."
        };
        configureButton.Click += ConfigureNotificationChannel_Click;
        var testButton = new Button
        {
            Content = $"Тест {channel}",
            Tag = channel,
            Style = TryFindResource("PrimaryButtonStyle") as Style,
            MinHeight = 24,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 5, 5),
            FontSize = 11,
            ToolTip = $"Отправить тестовое уведомление через {channel}."
        };
        testButton.Click += TestNotification_Click;
        actions.Children.Add(configureButton);
        actions.Children.Add(testButton);
        stack.Children.Add(actions);
        // Besides being placed in the card, every button is collected in the shared per-kind
        // lists, one entry per card built.
        _notificationConfigureButtons.Add(configureButton);
        _notificationTestButtons.Add(testButton);

        // Only these four elements are retained per channel. The card border and the buttons are
        // reachable only through the visual tree and the button lists.
        _notificationChannelCards[channel] = new NotificationChannelUi(statusChip, statusText, eventsLine, lastCheckText);
        host.Children.Add(card);
    }

    /// <summary>
    /// Static informational block with no bindings. The WrapPanel lets items, each 210 to 250 px
    /// wide, flow onto a new row when the space is narrow.
    /// </summary>
    private Border BuildNotificationPolicyBlock()
    {
        var items = new WrapPanel();
        items.Children.Add(BuildNotificationPolicyItem("Антиспам", "Через инциденты и напоминания."));
        items.Children.Add(BuildNotificationPolicyItem("Recovery", "Отправляется отдельным событием."));
        items.Children.Add(BuildNotificationPolicyItem("Maintenance", "Учитывает обслуживание и подавление."));
        items.Children.Add(BuildNotificationPolicyItem("Массовые аварии", "Дерево сети снижает лишний шум."));
        var wrapper = new Border
        {
            Style = TryFindResource("CardStyle") as Style,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Общие правила отправки",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 6)
        });
        stack.Children.Add(items);
        wrapper.Child = stack;
        return wrapper;
    }

    private Border BuildNotificationPolicyItem(string title, string text)
    {
        var border = new Border
        {
            MinWidth = 210,
            MaxWidth = 250,
            Margin = new Thickness(0, 0, 10, 6),
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = TryFindResource("SubtleBorderBrush") as Brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Returns when the config is not loaded or no cards have been built yet. The "configured" flag
    /// is derived per channel from its required fields: Telegram needs both a token and a chat id;
    /// Email checks only host, from and to; MAX needs URL, token and chat id. The events text given
    /// here replaces the one passed when the card was built.
    /// </summary>
    private void UpdateNotificationCardsUi()
    {
        if (_config is null || _notificationChannelCards.Count == 0)
        {
            return;
        }

        var settings = _config.Notifications;
        UpdateNotificationChannel("Telegram",
            settings.TelegramEnabled,
            HasSecret(settings.TelegramBotTokenProtected) && !string.IsNullOrWhiteSpace(settings.TelegramChatId),
            "Тревоги, recovery, команды");
        UpdateNotificationChannel("Discord",
            settings.Discord.Enabled,
            HasSecret(settings.Discord.WebhookUrlProtected),
            "Тревоги, recovery, кнопки");
        UpdateNotificationChannel("Email",
            settings.Email.Enabled,
            !string.IsNullOrWhiteSpace(settings.Email.SmtpHost) &&
            !string.IsNullOrWhiteSpace(settings.Email.From) &&
            !string.IsNullOrWhiteSpace(settings.Email.To),
            "Тревоги и recovery на email");
        UpdateNotificationChannel("Webhook",
            settings.Webhook.Enabled,
            HasSecret(settings.Webhook.UrlProtected),
            "Тревоги, recovery, API");
        UpdateNotificationChannel("MAX",
            settings.Max.Enabled,
            !string.IsNullOrWhiteSpace(settings.Max.ApiUrl) &&
            HasSecret(settings.Max.TokenProtected) &&
            !string.IsNullOrWhiteSpace(settings.Max.ChatId),
            "Тревоги, recovery, кнопки");

        // The empty-state text depends only on whether any delivery exists at all, across every
        // channel.
        if (_notificationEmptyStateText is not null)
        {
            _notificationEmptyStateText.Visibility = _deliveries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing for a channel that has no card. A channel name that is not in the dictionary is
    /// skipped silently.
    /// </summary>
    private void UpdateNotificationChannel(string channel, bool enabled, bool configured, string eventsText)
    {
        if (!_notificationChannelCards.TryGetValue(channel, out var ui))
        {
            return;
        }

        // Deliveries are matched to the channel case-insensitively, and the newest by TimestampUtc
        // wins. The result is null when the channel has none.
        var lastDelivery = _deliveries
            .Where(delivery => delivery.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(delivery => delivery.TimestampUtc)
            .FirstOrDefault();
        // Arm order matters. Enabled and configured with a last Success of true, or null because
        // there is no delivery or no record, gives "Работает". The same pair with Success false
        // gives "Ошибка". Enabled but not configured gives "Не настроен". Any disabled channel
        // gives "Выключен", whether configured or not. Example: enabled, configured, and the
        // newest record failed, so the second arm applies. A configured channel that has never
        // sent anything still shows "Работает".
        var (status, statusBrush, chipBrush, borderBrush) = (enabled, configured, lastDelivery?.Record?.Success) switch
        {
            (true, true, not false) => ("Работает", Color.FromRgb(4, 120, 87), Color.FromRgb(232, 246, 238), Color.FromRgb(174, 223, 194)),
            (true, true, _) => ("Ошибка", Color.FromRgb(180, 35, 24), Color.FromRgb(254, 242, 242), Color.FromRgb(253, 162, 155)),
            (true, false, _) => ("Не настроен", Color.FromRgb(181, 71, 8), Color.FromRgb(255, 247, 237), Color.FromRgb(251, 213, 177)),
            _ => ("Выключен", Color.FromRgb(102, 112, 133), Color.FromRgb(248, 250, 252), Color.FromRgb(221, 230, 240))
        };
        ui.StatusText.Text = status;
        ui.StatusText.Foreground = new SolidColorBrush(statusBrush);
        ui.StatusChip.Background = new SolidColorBrush(chipBrush);
        ui.StatusChip.BorderBrush = new SolidColorBrush(borderBrush);
        ui.StatusChip.BorderThickness = new Thickness(1);
        ui.EventsText.Text = $"События: {eventsText}";
        // The UTC timestamp is converted to local time, shown as day.month hour:minute, and
        // followed by the delivery's Result after a dot separator.
        ui.LastCheckText.Text = lastDelivery is null
            ? "Проверка: не было"
            : $"Проверка: {lastDelivery.TimestampUtc.ToLocalTime():dd.MM HH:mm} · {lastDelivery.Result}";
        // Assigning null clears the tooltip when the channel has no delivery.
        ui.LastCheckText.ToolTip = lastDelivery?.Message;
    }

    /// <summary>
    /// Only checks that the stored protected string is non-blank. It does not unprotect or validate
    /// the secret.
    /// </summary>
    private static bool HasSecret(string protectedSecret)
    {
        return !string.IsNullOrWhiteSpace(protectedSecret);
    }

    /// <summary>
    /// The tab switch happens only when SettingsTab is enabled, yet the focus request is still
    /// queued when it is not. Senders without a string Tag are ignored.
    /// </summary>
    private void ConfigureNotificationChannel_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsTab.IsEnabled)
        {
            MainTabs.SelectedItem = SettingsTab;
            UpdateSidebarNavigationState();
            UpdateActionToolbarState();
        }

        if (sender is not FrameworkElement { Tag: string channel })
        {
            return;
        }

        // Deferred through the dispatcher so the focus call runs after the current handler
        // returns, once the tab selection change has been processed.
        Dispatcher.BeginInvoke(() => FocusChannelToggle(channel));
    }

    /// <summary>
    /// Does nothing unless the grid already has at least six columns. Column 4 gets only a header
    /// and width; its binding and cell style are left as they are.
    /// </summary>
    private void ConfigureNotificationDeliveryGridColumns()
    {
        if (NotificationDeliveriesGrid.Columns.Count < 6)
        {
            return;
        }

        var ellipsisStyle = TryFindResource("EllipsisTextBlockStyle") as Style;
        ConfigureColumn(0, "Время", "TimestampUtc", 150, 130);
        ConfigureColumn(1, "Канал", "Channel", 110, 90);
        ConfigureColumn(2, "Событие", "EventType", 150, 120);
        ConfigureColumn(3, "Адресат", "Target", 170, 130);
        NotificationDeliveriesGrid.Columns[4].Header = "Результат";
        NotificationDeliveriesGrid.Columns[4].Width = new DataGridLength(120);
        NotificationDeliveriesGrid.Columns[4].MinWidth = 110;
        // With fill set, the width argument 1 is ignored and the column takes a star share of the
        // remaining width. Turning off horizontal scrolling makes this column shrink to fit
        // instead of scrolling, down to its 260 px minimum.
        ConfigureColumn(5, "Сообщение / ошибка", "Message", 1, 260, fill: true);
        ScrollViewer.SetHorizontalScrollBarVisibility(NotificationDeliveriesGrid, ScrollBarVisibility.Disabled);

        void ConfigureColumn(
            int index,
            string header,
            string binding,
            double width,
            double minWidth,
            bool fill = false)
        {
            var column = NotificationDeliveriesGrid.Columns[index];
            column.Header = header;
            column.Width = fill
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : new DataGridLength(width);
            column.MinWidth = minWidth;
            // Only text columns get the one-way property-path binding and the ellipsis style.
            // Other column types keep just the header and widths.
            if (column is DataGridTextColumn textColumn)
            {
                textColumn.Binding = new System.Windows.Data.Binding(binding)
                {
                    Mode = System.Windows.Data.BindingMode.OneWay
                };
                textColumn.ElementStyle = ellipsisStyle;
            }
        }
    }

    /// <summary>
    /// Without a signed-in user the role falls back to Viewer and the actor name to "Панель".
    /// CurrentActor is written into config revisions and version packages.
    /// </summary>
    private UserRole CurrentRole => _currentUser?.Role ?? UserRole.Viewer;

    private string CurrentActor => _currentUser?.DisplayName ?? "Панель";

    private void RefreshGroupsUi()
    {
        // Selections are captured as strings before the collections are cleared, so they can be
        // matched again against the rebuilt lists.
        var oldSelection = GroupMaintenanceBox.SelectedItem?.ToString();
        var monitoringSelection = MonitoringGroupFilterBox.SelectedItem?.ToString();
        _groups.Clear();
        _monitoringGroups.Clear();
        _monitoringGroups.Add("Все группы");
        // Devices with blank groups are gathered under "Без группы". Distinct is case-insensitive,
        // so "Lab" and "lab" yield one entry, whichever spelling comes first. The monitoring list
        // always begins with "Все группы", so it is never empty.
        foreach (var group in _devices
            .Select(device => string.IsNullOrWhiteSpace(device.Group) ? "Без группы" : device.Group)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group))
        {
            _groups.Add(group);
            _monitoringGroups.Add(group);
        }

        // The old selection is restored only on an exact match in the rebuilt list; otherwise the
        // first group is selected. With no devices, the maintenance box gets no new selection.
        if (!string.IsNullOrWhiteSpace(oldSelection) && _groups.Contains(oldSelection))
        {
            GroupMaintenanceBox.SelectedItem = oldSelection;
        }
        else if (_groups.Count > 0)
        {
            GroupMaintenanceBox.SelectedIndex = 0;
        }

        if (!string.IsNullOrWhiteSpace(monitoringSelection) && _monitoringGroups.Contains(monitoringSelection))
        {
            MonitoringGroupFilterBox.SelectedItem = monitoringSelection;
        }
        else if (_monitoringGroups.Count > 0)
        {
            MonitoringGroupFilterBox.SelectedIndex = 0;
        }
    }

    private void RefreshUsersUi()
    {
        _users.Clear();
        // Fully repopulated from the config on every call, sorted by Username.
        foreach (var user in _config.App.Users.OrderBy(user => user.Username))
        {
            _users.Add(user);
        }
    }

    private void RefreshRolePermissionsUi()
    {
        _rolePermissions.Clear();
        // Adds one view model per UserRole value, in enum declaration order.
        foreach (var role in Enum.GetValues<UserRole>())
        {
            _rolePermissions.Add(new RolePermissionViewModel(AccessControl.GetPermissions(_config.App, role)));
        }
    }

    private void RefreshDeviceTemplatesUi()
    {
        // The selection is remembered by Id, because the template objects are re-added after
        // clearing.
        var selectedId = (DeviceTemplatesGrid.SelectedItem as DeviceTemplate)?.Id;
        _deviceTemplates.Clear();
        // OrderBy(!IsBuiltIn) puts built-in templates first, since false sorts before true; then
        // it orders by category and name.
        foreach (var template in _config.DeviceTemplates.OrderBy(template => !template.IsBuiltIn).ThenBy(template => template.Category).ThenBy(template => template.Name))
        {
            _deviceTemplates.Add(template);
        }

        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            // Reselects by case-insensitive Id. If that template no longer exists, FirstOrDefault
            // yields null and the fallback below selects the first template.
            DeviceTemplatesGrid.SelectedItem = _deviceTemplates.FirstOrDefault(template => template.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
        }
        if (DeviceTemplatesGrid.SelectedItem is null && _deviceTemplates.Count > 0)
        {
            DeviceTemplatesGrid.SelectedIndex = 0;
        }
        // The card view mirrors whichever item the grid ended up selecting.
        if (DeviceTemplateCards is not null)
        {
            DeviceTemplateCards.SelectedItem = DeviceTemplatesGrid.SelectedItem;
        }
    }

    /// <summary>
    /// Order matters. PrepareConfigRevision clears the checksum, Normalize runs before the package
    /// is built so the checksum covers the normalised config, and the checksum is copied into the
    /// config before saving. The engine restart flag needs a valid license and no service mode, and
    /// treats a missing engine as running.
    /// </summary>
    private async Task SaveConfigAndRebuildAsync(string comment = "Конфигурация изменена", bool bumpRevision = true)
    {
        if (bumpRevision)
        {
            PrepareConfigRevision(comment);
        }
        ConfigFileService.Normalize(_config);
        var package = ConfigPackageService.CreatePackage(_config, CurrentActor, comment, false);
        _config.App.ConfigChecksum = package.Checksum;
        await _storage.SaveConfigAsync(_config);
        await _storage.SaveConfigVersionAsync(package);
        await RebuildEngineAsync(_licenseState.IsValid && !_serviceMode && (_engine?.IsRunning ?? true));
    }

    /// <summary>
    /// Writes an initial snapshot attributed to "system" only when no version is stored yet. It
    /// does not bump the revision, so the stored revision number stays as loaded.
    /// </summary>
    private async Task EnsureConfigVersionHistoryAsync()
    {
        var latest = await _storage.LoadRecentConfigVersionsAsync(1);
        if (latest.Count > 0)
        {
            return;
        }

        ConfigFileService.Normalize(_config);
        var package = ConfigPackageService.CreatePackage(_config, "system", "Initial v5 snapshot", false);
        _config.App.ConfigChecksum = package.Checksum;
        await _storage.SaveConfigAsync(_config);
        await _storage.SaveConfigVersionAsync(package);
    }

    private void PrepareConfigRevision(string comment)
    {
        // The revision is raised to at least 2: a stored 0 or 1 becomes 2, and 5 becomes 6. The
        // checksum is blanked so a package built afterwards sets it anew.
        _config.App.ConfigRevisionNumber = Math.Max(1, _config.App.ConfigRevisionNumber) + 1;
        _config.App.ConfigUpdatedAtUtc = DateTimeOffset.UtcNow;
        _config.App.ConfigUpdatedBy = CurrentActor;
        _config.App.ConfigSourceInstallationId = _config.App.InstallationId;
        _config.App.ConfigComment = string.IsNullOrWhiteSpace(comment) ? "Конфигурация изменена" : comment;
        _config.App.ConfigChecksum = "";
    }

    /// <summary>
    /// The timer is always stopped first, so an invalid license, disabled sync or blank API URL
    /// leaves it stopped.
    /// </summary>
    private void RestartCloudTimer()
    {
        _cloudTimer.Stop();
        if (!_licenseState.IsValid || !_config.App.CloudSyncEnabled || string.IsNullOrWhiteSpace(_config.App.CloudApiUrl))
        {
            return;
        }

        // The heartbeat interval is clamped to 15–300 seconds: a configured 5 becomes 15, and 600
        // becomes 300.
        _cloudTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(_config.App.CloudHeartbeatIntervalSec, 15, 300));
        _cloudTimer.Start();
    }

    private async Task RunCloudSyncOnceAsync()
    {
        // _cloudSyncInProgress makes a second call, such as a timer tick during an await, return
        // at once. The flag is set only after all checks pass and is cleared in finally.
        if (_cloudSyncInProgress || !_licenseState.IsValid || _storage is null || _config is null || !_config.App.CloudSyncEnabled || string.IsNullOrWhiteSpace(_config.App.CloudApiUrl))
        {
            return;
        }

        _cloudSyncInProgress = true;
        try
        {
            // The newest stored version package, or null when no history exists, is passed along
            // to the sync service.
            var lastPackage = (await _storage.LoadRecentConfigVersionsAsync(1)).FirstOrDefault();
            var result = await _cloudSyncService.SyncAsync(_config, _licenseService, BuildCloudSyncSnapshot(), lastPackage);
            // A skipped result changes nothing: no config fields are updated and nothing is saved.
            if (result.Skipped)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.ClubId))
            {
                _config.App.ClubId = result.ClubId;
            }
            if (!string.IsNullOrWhiteSpace(result.UploadedChecksum))
            {
                _config.App.CloudLastUploadedChecksum = result.UploadedChecksum;
            }
            // Server time is preferred over local UTC. A successful sync clears the stored error;
            // a failed one stores the result message.
            _config.App.CloudLastSyncUtc = result.ServerUtc ?? DateTimeOffset.UtcNow;
            _config.App.CloudLastError = result.Success ? "" : result.Message;

            // An assigned package is handed to ApplyCloudConfigPackageAsync. Otherwise the updated
            // sync fields are saved and the settings UI is reloaded from the config.
            if (result.AssignedPackage is not null)
            {
                await ApplyCloudConfigPackageAsync(result.AssignedPackage);
            }
            else
            {
                await _storage.SaveConfigAsync(_config);
                LoadSettingsIntoUi();
            }
        }
        catch (Exception ex)
        {
            // The exception text is recorded as the last cloud error. A failure of the follow-up
            // save is swallowed, so this method does not rethrow.
            _config.App.CloudLastError = ex.Message;
            try
            {
                await _storage.SaveConfigAsync(_config);
            }
            catch
            {
            }
        }
        finally
        {
            _cloudSyncInProgress = false;
        }
    }
}
