/*
 * Builds and fills the settings area of the main window. Small factory methods make styled WPF
 * panels, hint text, warning blocks and data grids, and fall back to fixed brushes when a theme
 * resource is missing. LoadSettingsIntoUi copies the loaded configuration into the settings
 * controls while a loading flag is set, so preview handlers ignore those writes. The preview
 * handlers build a throwaway AppSettings from the current controls and apply it through
 * ThemeManager without touching the saved config. SaveDiscoverySettings_Click works the other way:
 * it reads the discovery controls back into the config, normalizes and saves it, then restarts the
 * discovery timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Puts the given elements in a WrapPanel so they flow onto new lines when the settings
        /// area is narrow. Each FrameworkElement gets an 8-unit right and bottom margin, which
        /// replaces any margin it already had. A plain UIElement is added unchanged.
        /// </summary>
        private WrapPanel CreateSettingsInline(params UIElement[] items)
        {
            var panel = new WrapPanel();
            foreach (var item in items)
            {
                if (item is FrameworkElement element)
                    element.Margin = new Thickness(0, 0, 8, 8);

                panel.Children.Add(item);
            }

            return panel;
        }

        /// <summary>
        /// Unlike CreateSettingsInline, this keeps each button's own margin and only gives the
        /// panel a 2-unit top offset.
        /// </summary>
        private WrapPanel CreateSettingsButtonRow(params UIElement[] buttons)
        {
            var panel = new WrapPanel
            {
                Margin = new Thickness(0, 2, 0, 0)
            };

            foreach (var button in buttons)
                panel.Children.Add(button);

            return panel;
        }

        /// <summary>
        /// The text defaults to empty so a hint can be created first and filled later. The
        /// foreground is MutedTextBrush when the current resources hold a Brush under that key,
        /// otherwise DimGray.
        /// </summary>
        private TextBlock CreateSettingsHintText(string text = "")
        {
            var hint = new TextBlock
            {
                Text = text,
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };

            return hint;
        }

        private TextBlock CreateSettingsSubheading(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 8)
            };
        }

        /// <summary>
        /// Groups a bold title, a wrapped description and the caller's button in a rounded,
        /// bordered box. The title colour and the border both use WarningBrush, with DarkOrange as
        /// the fallback, so the block stays marked even when the theme lacks that key.
        /// </summary>
        private Border CreateSettingsDangerBlock(string title, string description, Button actionButton)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("WarningBrush") as Brush ?? Brushes.DarkOrange
            });
            stack.Children.Add(CreateSettingsHintText(description));
            // The button is added exactly as passed; this method sets none of its content, margin
            // or Click handler.
            stack.Children.Add(actionButton);

            var border = new Border
            {
                Background = TryFindResource("ControlBackgroundBrush") as Brush ?? Brushes.White,
                BorderBrush = TryFindResource("WarningBrush") as Brush ?? Brushes.DarkOrange,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                Child = stack
            };

            return border;
        }

        /// <summary>
        /// Builds a list of users whose columns bind by name to Username, DisplayName, Role and
        /// IsEnabled on whatever rows the caller assigns as ItemsSource. The name column takes the
        /// remaining width through a star size but never shrinks below 180.
        /// </summary>
        private DataGrid CreateUsersSettingsGrid()
        {
            var grid = CreateSettingsDataGrid(minHeight: 190);
            // Setting the whole grid read-only overrides the shared default of false, so the
            // enabled check box only shows state and cannot be toggled here.
            grid.IsReadOnly = true;
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Логин",
                Binding = new System.Windows.Data.Binding("Username"),
                Width = new DataGridLength(150),
                ElementStyle = TryFindResource("EllipsisTextBlockStyle") as Style
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Имя",
                Binding = new System.Windows.Data.Binding("DisplayName"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 180,
                ElementStyle = TryFindResource("EllipsisTextBlockStyle") as Style
            });
            // Role passes through the RoleLabel converter when that resource exists. Otherwise the
            // cast yields null and the raw Role value is shown.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Роль",
                Binding = new System.Windows.Data.Binding("Role")
                {
                    Converter = TryFindResource("RoleLabel") as IValueConverter
                },
                Width = new DataGridLength(150),
                ElementStyle = TryFindResource("EllipsisTextBlockStyle") as Style
            });
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Вкл",
                Binding = new System.Windows.Data.Binding("IsEnabled"),
                Width = new DataGridLength(70)
            });

            return grid;
        }

        /// <summary>
        /// The grid itself stays editable. Only the role name column is read-only, and each of the
        /// four permission check boxes binds TwoWay to a flag on the row object.
        /// </summary>
        private DataGrid CreateRolePermissionsSettingsGrid()
        {
            var grid = CreateSettingsDataGrid(minHeight: 180);
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Роль",
                Binding = new System.Windows.Data.Binding("RoleText"),
                IsReadOnly = true,
                Width = new DataGridLength(160),
                ElementStyle = TryFindResource("EllipsisTextBlockStyle") as Style
            });
            // With PropertyChanged, the flag is written to the row object on each tick instead of
            // on the binding's default trigger. The three columns below repeat this setting.
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Просмотр",
                Binding = new System.Windows.Data.Binding("CanViewDashboard")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(110)
            });
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Управлять",
                Binding = new System.Windows.Data.Binding("CanOperate")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(120)
            });
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Настраивать",
                Binding = new System.Windows.Data.Binding("CanConfigure")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(130)
            });
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Пользователи",
                Binding = new System.Windows.Data.Binding("CanManageUsers")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(130)
            });

            return grid;
        }

        /// <summary>
        /// Shared base for both settings grids; the callers add the columns. Users cannot add blank
        /// rows, only one row can be selected, and the height stays between minHeight and 260, so a
        /// long list scrolls inside the grid.
        /// </summary>
        private DataGrid CreateSettingsDataGrid(double minHeight)
        {
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                IsReadOnly = false,
                MinHeight = minHeight,
                MaxHeight = 260,
                SelectionMode = DataGridSelectionMode.Single,
                Background = TryFindResource("PanelBackgroundBrush") as Brush ?? Brushes.White,
                BorderBrush = TryFindResource("PanelBorderBrush") as Brush ?? Brushes.LightGray,
                BorderThickness = new Thickness(1)
            };

            return grid;
        }

        /// <summary>
        /// Copies the settings from _config into the controls. _loadingSettingsUi stays true for
        /// the whole pass, so change handlers such as ApplyInterfacePreview return early instead of
        /// acting on half-loaded values.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            _loadingSettingsUi = true;
            // Shows at most the first 12 characters of the checksum, or "нет" (none) when it is
            // blank. For example, a 64-character string shows only its first 12 characters, while
            // a 5-character one is shown in full.
            var stateChecksum = string.IsNullOrWhiteSpace(_config.App.ConfigChecksum)
                ? "нет"
                : _config.App.ConfigChecksum.Substring(0, Math.Min(12, _config.App.ConfigChecksum.Length));
            // Nested choice: when sync is off the text is "выключена"; when it is on with a
            // timestamp, that time is shown in local time as dd.MM.yyyy HH:mm; when it is on
            // without one, the text says no sync has happened yet.
            var lastCloudSync = _config.App.CloudSyncEnabled
                ? _config.App.CloudLastSyncUtc.HasValue
                    ? $"последняя синхронизация {_config.App.CloudLastSyncUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}"
                    : "включено, синхронизации еще не было"
                : "выключена";
            // A stored error is appended in every branch, even when sync is switched off.
            if (!string.IsNullOrWhiteSpace(_config.App.CloudLastError))
                lastCloudSync += $"; ошибка: {_config.App.CloudLastError}";

            ConfigVersionText.Text = $"ID конфигурации: {_config.App.ConfigId}\n" +
                $"Формат: v{_config.App.ConfigFormatVersion}, ревизия: {_config.App.ConfigRevisionNumber}, обновлено: {_config.App.ConfigUpdatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}\n" +
                $"Checksum: {stateChecksum}; Cloud sync: {lastCloudSync}";
            // Only the hint wording depends on the role here: it says whether export, import,
            // backup, check and rollback are open to the current login.
            ConfigAccessHintText.Text = AccessControl.CanConfigure(_config.App, CurrentRole)
                ? "Вы вошли с правом настройки: экспорт, импорт, backup, проверка и откат доступны."
                : "Для экспорта, импорта, backup, проверки и отката войдите как Техник или Администратор.";
            InstallationNameBox.Text = _config.App.InstallationName;
            SelectComboByTag(InstallationModeBox, _config.App.InstallationMode.ToString());
            CloudApiUrlBox.Text = _config.App.CloudApiUrl;
            CloudHeartbeatIntervalBox.Text = _config.App.CloudHeartbeatIntervalSec.ToString(System.Globalization.CultureInfo.InvariantCulture);
            CloudSyncEnabledBox.IsChecked = _config.App.CloudSyncEnabled;
            DefaultIntervalBox.Text = _config.App.CheckIntervalDefaultSec.ToString();
            WarningAfterBox.Text = _config.App.WarningAfter.ToString();
            CriticalAfterBox.Text = _config.App.CriticalAfter.ToString();
            RecoveryAfterBox.Text = _config.App.RecoveryAfter.ToString();
            RetentionDaysBox.Text = _config.App.LogRetentionDays.ToString();
            SelectComboByTag(ThemeBox, _config.App.UiTheme);
            SelectComboByTag(DensityBox, _config.App.UiDensity);
            // The "0.#" format keeps at most one decimal and drops a trailing zero, so 12 becomes
            // "12", 12.5 stays "12.5" and 12.75 becomes "12.8". Invariant culture keeps a dot as
            // the separator whatever the system locale.
            UiFontSizeBox.Text = _config.App.UiFontSize.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            WebPanelEnabledBox.IsChecked = _config.App.WebPanelEnabled;
            WebPanelPortBox.Text = _config.App.WebPanelPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            UpdateCheckEnabledBox.IsChecked = _config.App.UpdateCheckEnabled;
            UpdateCheckUrlBox.Text = _config.App.UpdateCheckUrl;
            BrandNameBox.Text = _config.App.BrandDisplayName;
            BrandSubtitleBox.Text = _config.App.BrandSubtitle;
            BrandLogoPathBox.Text = _config.App.BrandLogoPath;
            BrandAvatarPathBox.Text = _config.App.BrandAvatarPath;
            // Runs after the brand text boxes are filled. It only sets the licence message and
            // tooltips, and does nothing if any of the named branding controls is still null.
            RefreshBrandingSettingsState();
            SoundEnabledBox.IsChecked = _config.Notifications.SoundEnabled;
            // The autostart state comes from _autostartService, not from a field stored in the
            // config.
            AutostartBox.IsChecked = _autostartService.IsEnabled();
            TelegramEnabledBox.IsChecked = _config.Notifications.TelegramEnabled;
            // Secret boxes receive what MaskSecret returns for the protected value, not the stored
            // value itself. The Discord webhook, email password, webhook URL and secret, and Max
            // token below follow the same pattern.
            TelegramTokenBox.Password = MaskSecret(_config.Notifications.TelegramBotTokenProtected);
            TelegramChatBox.Text = _config.Notifications.TelegramChatId;
            DiscordEnabledBox.IsChecked = _config.Notifications.Discord.Enabled;
            DiscordWebhookBox.Password = MaskSecret(_config.Notifications.Discord.WebhookUrlProtected);
            DiscordPublicKeyBox.Text = _config.Notifications.Discord.PublicKey;
            EmailEnabledBox.IsChecked = _config.Notifications.Email.Enabled;
            EmailHostBox.Text = _config.Notifications.Email.SmtpHost;
            EmailPortBox.Text = _config.Notifications.Email.SmtpPort.ToString();
            EmailSslBox.IsChecked = _config.Notifications.Email.UseSsl;
            EmailFromBox.Text = _config.Notifications.Email.From;
            EmailToBox.Text = _config.Notifications.Email.To;
            EmailUserBox.Text = _config.Notifications.Email.Username;
            EmailPasswordBox.Password = MaskSecret(_config.Notifications.Email.PasswordProtected);
            WebhookEnabledBox.IsChecked = _config.Notifications.Webhook.Enabled;
            WebhookUrlBox.Password = MaskSecret(_config.Notifications.Webhook.UrlProtected);
            WebhookSecretBox.Password = MaskSecret(_config.Notifications.Webhook.SecretProtected);
            MaxEnabledBox.IsChecked = _config.Notifications.Max.Enabled;
            MaxApiUrlBox.Text = _config.Notifications.Max.ApiUrl;
            MaxChatBox.Text = _config.Notifications.Max.ChatId;
            MaxTokenBox.Password = MaskSecret(_config.Notifications.Max.TokenProtected);
            // These refreshes run while the loading flag is still true, so any change events they
            // raise are ignored by the preview handlers.
            ApplyBrandingUi();
            LoadDiscoverySettingsIntoUi();
            RefreshDeviceTemplatesUi();
            RefreshRolePermissionsUi();
            RefreshUsersUi();
            UpdateNotificationCardsUi();
            _loadingSettingsUi = false;
        }

        private void LoadDiscoverySettingsIntoUi()
        {
            DiscoveryAutoScanBox.IsChecked = _config.Discovery.AutoScanEnabled;
            DiscoveryStartupScanBox.IsChecked = _config.Discovery.ScanOnStartup;
            DiscoveryNetworkChangeScanBox.IsChecked = _config.Discovery.ScanOnNetworkChange;
            DiscoveryNotifyNewDevicesBox.IsChecked = _config.Discovery.NotifyAboutNewDevices;
            // A blank stored time is shown as 08:00; the config itself is not changed here.
            DiscoveryDailyTimeBox.Text = string.IsNullOrWhiteSpace(_config.Discovery.DailyScanTime) ? "08:00" : _config.Discovery.DailyScanTime;
            // The enum member name is passed as the tag to select in the schedule combo.
            SelectComboByTag(DiscoveryScheduleBox, _config.Discovery.ScheduleMode.ToString());
        }

        /// <summary>
        /// Applies the preview as soon as a theme, density or other hooked control changes.
        /// </summary>
        private void InterfacePreview_Changed(object sender, RoutedEventArgs e)
        {
            ApplyInterfacePreview();
        }

        /// <summary>
        /// For text input, pressing Enter applies the preview without waiting for the control to
        /// raise a change event.
        /// </summary>
        private void InterfacePreview_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ApplyInterfacePreview();
        }

        private void ApplyInterfacePreview()
        {
            // Skips the preview while LoadSettingsIntoUi is filling the controls, or before any
            // config exists.
            if (_loadingSettingsUi || _config == null)
                return;

            // If TryReadFontSize rejects the text, the preview uses the saved size, so a
            // half-typed value never reaches ThemeManager.
            var fontSize = TryReadFontSize(UiFontSizeBox.Text, out var previewFontSize)
                ? previewFontSize
                : _config.App.UiFontSize;

            // The preview is applied from a new AppSettings that holds only theme, density and
            // font size, and _config is not modified, so the change is lost unless it is saved.
            // The saved theme and density are passed to SelectedComboTag as fallbacks.
            ThemeManager.Apply(new AppSettings
            {
                UiTheme = SelectedComboTag(ThemeBox, _config.App.UiTheme),
                UiDensity = SelectedComboTag(DensityBox, _config.App.UiDensity),
                UiFontSize = fontSize
            });
        }

        private void RefreshBrandingSettingsState()
        {
            // Guards against being called before these controls exist; in that case it returns
            // without changing anything.
            if (BrandLicenseText == null ||
                BrandLogoButton == null ||
                BrandAvatarButton == null ||
                BrandResetButton == null)
                return;

            var hasRights = HasBrandingRights();
            // Editing needs both a valid licence and configure rights. hasRights, the branding
            // licence check, only chooses the message and the button tooltips.
            var canEditSettings = _licenseState.IsValid && AccessControl.CanConfigure(_config.App, CurrentRole);

            var message = hasRights
                ? "Брендирование доступно по текущей лицензии. Логотип и аватар сохраняются локально в ProgramData."
                : "Брендирование недоступно по текущей лицензии. Нужен модуль лицензии branding или white-label.";

            // When editing is not allowed, a sentence asking the user to log in with configure
            // rights is appended to either licence message.
            if (!canEditSettings)
                message += " Для изменения настроек войдите пользователем с правами настройки.";

            BrandLicenseText.Text = message;
            BrandNameBox.ToolTip = message;
            BrandSubtitleBox.ToolTip = message;
            BrandLogoPathBox.ToolTip = message;
            BrandAvatarPathBox.ToolTip = message;
            BrandLogoButton.ToolTip = hasRights ? "Загрузить логотип из файла." : message;
            BrandAvatarButton.ToolTip = hasRights ? "Загрузить аватар/иконку из файла." : message;
            BrandResetButton.ToolTip = hasRights ? "Сбросить локальные брендированные изображения и подписи." : message;

            // Keeps the tooltips visible on disabled controls, so the reason for a block can still
            // be read. Enabled state is not set here.
            ToolTipService.SetShowOnDisabled(BrandNameBox, true);
            ToolTipService.SetShowOnDisabled(BrandSubtitleBox, true);
            ToolTipService.SetShowOnDisabled(BrandLogoPathBox, true);
            ToolTipService.SetShowOnDisabled(BrandAvatarPathBox, true);
            ToolTipService.SetShowOnDisabled(BrandLogoButton, true);
            ToolTipService.SetShowOnDisabled(BrandAvatarButton, true);
            ToolTipService.SetShowOnDisabled(BrandResetButton, true);
        }

        /// <summary>
        /// Does nothing unless EnsureTechnicalMode passes. It then overwrites the discovery section
        /// from the controls, normalizes it, saves it and refreshes the discovery state.
        /// </summary>
        private async void SaveDiscoverySettings_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureTechnicalMode())
                return;

            // On every save the feature is forced on, auto-add is forced off and suggest-only is
            // forced on, whatever was stored before.
            _config.Discovery.FeatureEnabled = true;
            _config.Discovery.AutoScanEnabled = DiscoveryAutoScanBox.IsChecked == true;
            _config.Discovery.ScanOnStartup = DiscoveryStartupScanBox.IsChecked == true;
            _config.Discovery.ScanOnNetworkChange = DiscoveryNetworkChangeScanBox.IsChecked == true;
            _config.Discovery.NotifyAboutNewDevices = DiscoveryNotifyNewDevicesBox.IsChecked == true;
            // Parses the selected tag without regard to case. A tag that is not a member name
            // falls back to ManualOnly.
            _config.Discovery.ScheduleMode = Enum.TryParse<DiscoveryScheduleMode>(
                SelectedComboTag(DiscoveryScheduleBox, DiscoveryScheduleMode.ManualOnly.ToString()),
                true,
                out var schedule)
                    ? schedule
                    : DiscoveryScheduleMode.ManualOnly;
            // The time is only trimmed; it is not validated here. ConfigFileService.Normalize runs
            // next, before the save.
            _config.Discovery.DailyScanTime = DiscoveryDailyTimeBox.Text.Trim();
            _config.Discovery.AutoAddDevices = false;
            _config.Discovery.OnlySuggestDevices = true;
            ConfigFileService.Normalize(_config);

            // The status text, timer restart and UI refresh run only after the save completes, and
            // read AutoScanEnabled as Normalize and the save left it.
            await SaveConfigAndRebuildAsync("Настройки Discovery изменены", true);
            DiscoveryStatusText.Text = _config.Discovery.AutoScanEnabled
                ? "Автопоиск сохранен. Устройства будут только предлагаться, автодобавление выключено."
                : "Настройки сохранены. Автопоиск выключен, ручной быстрый поиск доступен.";
            RestartDiscoveryAutoScanTimer();
            RefreshDiscoveryUiState();
        }

        /// <summary>
        /// Fills the licence account fields. The password box and status text are cleared on each
        /// call, so an earlier entry or message does not remain.
        /// </summary>
        private void LoadLicenseIntoUi()
        {
            AccountLicenseServerUrlBox.Text = _config.App.LicenseServerUrl;
            AccountLicenseEmailBox.Text = _config.App.TrialEmail;
            AccountLicensePasswordBox.Password = "";
            AccountLicenseStatusText.Text = "";
        }
    }
}
