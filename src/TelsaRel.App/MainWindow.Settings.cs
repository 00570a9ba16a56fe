/*
 * Settings-tab handlers for the main window. They copy the on-screen form into the shared
 * `_config` and handle branding images, config import, export, backup, validation and rollback,
 * notification tests and event-log export. Every handler that replaces or edits `_config` ends by
 * saving it and refreshing the window. Import and rollback follow the same order: check for
 * dependency cycles, show a diff, ask for confirmation, back up, carry secrets over from the
 * current config, swap `_config`, then save with a revision bump and reload the UI. Handlers that
 * change state first pass `EnsureTechnicalMode`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;

namespace TelsaRel.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies every settings control into `_config`, then normalizes it and applies the theme. It
    /// returns false and leaves `_config` untouched if any numeric box fails to parse. Nothing is
    /// saved here; callers such as `TestNotification_Click` persist the result themselves.
    /// </summary>
    private bool TryApplySettingsFromUi()
    {
        // All numeric fields are parsed before anything is assigned. Because `||` short-circuits
        // on the first failure, a bad value in any box means no field of `_config` is written, so
        // the config is never left half-updated.
        if (!TryReadPositive(DefaultIntervalBox.Text, out var interval) ||
            !TryReadPositive(WarningAfterBox.Text, out var warning) ||
            !TryReadPositive(CriticalAfterBox.Text, out var critical) ||
            !TryReadPositive(RecoveryAfterBox.Text, out var recovery) ||
            !TryReadPositive(RetentionDaysBox.Text, out var retention) ||
            !TryReadPositive(CloudHeartbeatIntervalBox.Text, out var cloudHeartbeatInterval) ||
            !TryReadFontSize(UiFontSizeBox.Text, out var fontSize) ||
            !TryReadPort(WebPanelPortBox.Text, out var webPort) ||
            !TryReadPositive(EmailPortBox.Text, out var emailPort))
        {
            MessageBox.Show(this, "Проверьте числовые настройки.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _config.App.CheckIntervalDefaultSec = interval;
        _config.App.WarningAfter = warning;
        _config.App.CriticalAfter = critical;
        _config.App.RecoveryAfter = recovery;
        _config.App.LogRetentionDays = retention;
        _config.App.InstallationName = InstallationNameBox.Text.Trim();
        // The combo tag is parsed ignoring case. A missing or unknown tag falls back to `Primary`,
        // so this field always ends up with a defined enum value.
        _config.App.InstallationMode = Enum.TryParse<InstallationMode>(
            SelectedComboTag(InstallationModeBox, InstallationMode.Primary.ToString()),
            true,
            out var mode)
            ? mode
            : InstallationMode.Primary;
        _config.App.CloudApiUrl = CloudApiUrlBox.Text.Trim();
        // Clamps the heartbeat interval to the 15–300 second range. An entry of 10 is stored as
        // 15, 500 is stored as 300, and 60 is kept as is.
        _config.App.CloudHeartbeatIntervalSec = Math.Clamp(cloudHeartbeatInterval, 15, 300);
        _config.App.CloudSyncEnabled = CloudSyncEnabledBox.IsChecked == true;
        _config.App.UiTheme = SelectedComboTag(ThemeBox, "Light");
        _config.App.UiDensity = SelectedComboTag(DensityBox, "Comfortable");
        _config.App.UiFontSize = fontSize;
        _config.App.WebPanelEnabled = WebPanelEnabledBox.IsChecked == true;
        _config.App.WebPanelPort = webPort;
        _config.App.UpdateCheckEnabled = UpdateCheckEnabledBox.IsChecked == true;
        _config.App.UpdateCheckUrl = UpdateCheckUrlBox.Text.Trim();
        // Brand name and subtitle are only taken from the form when branding rights are held.
        // Without them the stored values stay as they were, whatever the boxes contain.
        if (HasBrandingRights())
        {
            _config.App.BrandDisplayName = BrandNameBox.Text.Trim();
            _config.App.BrandSubtitle = BrandSubtitleBox.Text.Trim();
        }
        _config.Notifications.SoundEnabled = SoundEnabledBox.IsChecked == true;
        _config.Notifications.TelegramEnabled = TelegramEnabledBox.IsChecked == true;
        // Each protected field is passed to `ReadSecret` together with its current stored value,
        // and whatever comes back replaces the stored value.
        _config.Notifications.TelegramBotTokenProtected = ReadSecret(TelegramTokenBox, _config.Notifications.TelegramBotTokenProtected);
        _config.Notifications.TelegramChatId = TelegramChatBox.Text.Trim();
        _config.Notifications.Discord.Enabled = DiscordEnabledBox.IsChecked == true;
        _config.Notifications.Discord.WebhookUrlProtected = ReadSecret(DiscordWebhookBox, _config.Notifications.Discord.WebhookUrlProtected);
        _config.Notifications.Discord.PublicKey = DiscordPublicKeyBox.Text.Trim();
        _config.Notifications.Email.Enabled = EmailEnabledBox.IsChecked == true;
        _config.Notifications.Email.SmtpHost = EmailHostBox.Text.Trim();
        _config.Notifications.Email.SmtpPort = emailPort;
        _config.Notifications.Email.UseSsl = EmailSslBox.IsChecked == true;
        _config.Notifications.Email.From = EmailFromBox.Text.Trim();
        _config.Notifications.Email.To = EmailToBox.Text.Trim();
        _config.Notifications.Email.Username = EmailUserBox.Text.Trim();
        _config.Notifications.Email.PasswordProtected = ReadSecret(EmailPasswordBox, _config.Notifications.Email.PasswordProtected);
        _config.Notifications.Webhook.Enabled = WebhookEnabledBox.IsChecked == true;
        _config.Notifications.Webhook.UrlProtected = ReadSecret(WebhookUrlBox, _config.Notifications.Webhook.UrlProtected);
        _config.Notifications.Webhook.SecretProtected = ReadSecret(WebhookSecretBox, _config.Notifications.Webhook.SecretProtected);
        _config.Notifications.Max.Enabled = MaxEnabledBox.IsChecked == true;
        _config.Notifications.Max.ApiUrl = MaxApiUrlBox.Text.Trim();
        _config.Notifications.Max.ChatId = MaxChatBox.Text.Trim();
        _config.Notifications.Max.TokenProtected = ReadSecret(MaxTokenBox, _config.Notifications.Max.TokenProtected);
        ApplyRolePermissionsFromUi();
        // Role permissions are written before normalization, and the theme is applied after it, so
        // the theme sees the values as normalized.
        ConfigFileService.Normalize(_config);
        ThemeManager.Apply(_config.App);
        return true;
    }

    private void ApplyRolePermissionsFromUi()
    {
        // Replaces the whole permission list with config copies built from the `_rolePermissions`
        // rows, so removed rows disappear from `_config` too.
        _config.App.RolePermissions = _rolePermissions
            .Select(permission => permission.ToConfig())
            .ToList();
    }

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        // WPF has already toggled `IsChecked` by the time `Click` fires. When the mode check
        // fails, the box is reset to the real autostart state so it does not show a change that
        // never happened.
        if (!EnsureTechnicalMode())
        {
            AutostartBox.IsChecked = _autostartService.IsEnabled();
            return;
        }

        try
        {
            _autostartService.SetEnabled(AutostartBox.IsChecked == true);
        }
        catch (Exception exception)
        {
            // On failure the error is shown and the checkbox is re-read from the service, so it
            // matches the actual autostart setting again.
            MessageBox.Show(this, exception.Message, "Не удалось изменить автозапуск", MessageBoxButton.OK, MessageBoxImage.Error);
            AutostartBox.IsChecked = _autostartService.IsEnabled();
        }
    }

    /// <summary>
    /// Async void event handler: every failure from copying or saving is caught and shown as a
    /// warning, so nothing escapes into the dispatcher. The chosen image is copied into the
    /// branding folder, and that copy's path is what gets saved.
    /// </summary>
    private async void BrandLogo_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureBrandingMode())
        {
            return;
        }

        // An empty string means the dialog was cancelled.
        var path = SelectBrandingImage();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            _config.App.BrandLogoPath = CopyBrandingAsset(path, "logo");
            await SaveBrandingConfigAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Брендирование", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Same flow as `BrandLogo_Click`, but the file is stored under the base name `avatar` and
    /// written to `BrandAvatarPath`.
    /// </summary>
    private async void BrandAvatar_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureBrandingMode())
        {
            return;
        }

        var path = SelectBrandingImage();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            _config.App.BrandAvatarPath = CopyBrandingAsset(path, "avatar");
            await SaveBrandingConfigAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Брендирование", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Deletes both branding files, then clears the name and subtitle boxes before saving. The
    /// boxes must be cleared first because `SaveBrandingConfigAsync` reads those two values from
    /// the boxes, not from `_config`.
    /// </summary>
    private async void BrandReset_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureBrandingMode())
        {
            return;
        }

        DeleteBrandingAsset(_config.App.BrandLogoPath);
        DeleteBrandingAsset(_config.App.BrandAvatarPath);
        BrandNameBox.Text = "";
        BrandSubtitleBox.Text = "";
        _config.App.BrandLogoPath = "";
        _config.App.BrandAvatarPath = "";
        await SaveBrandingConfigAsync();
    }

    /// <summary>
    /// Passes only when the technical-mode check succeeds and branding rights are present. The
    /// rights check runs second and shows an information box when it fails.
    /// </summary>
    private bool EnsureBrandingMode()
    {
        if (!EnsureTechnicalMode())
        {
            return false;
        }

        if (HasBrandingRights())
        {
            return true;
        }

        MessageBox.Show(
            this,
            "Брендирование недоступно по текущей лицензии. Нужен модуль branding или white-label.",
            "RENVETRA NetWatch",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Returns the chosen file path, or an empty string when the dialog is closed without a choice.
    /// The filter offers an "all files" option, so `CopyBrandingAsset` checks the extension again.
    /// </summary>
    private static string SelectBrandingImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите изображение для брендирования",
            Filter = "Изображения (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico|Все файлы (*.*)|*.*"
        };

        return dialog.ShowDialog() == true ? dialog.FileName : "";
    }

    /// <summary>
    /// Copies a chosen image into the branding folder under a fixed base name plus the source's
    /// lowercased extension, and returns the new path. For example, `C:\pics\Logo.PNG` with name
    /// `logo` becomes `logo.png` in that folder. It throws `InvalidOperationException` for other
    /// extensions or for files over 5 MB, and callers show that exception's message to the user.
    /// </summary>
    private static string CopyBrandingAsset(string sourcePath, string name)
    {
        var extension = System.IO.Path.GetExtension(sourcePath).ToLowerInvariant();
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".ico"
        };
        if (!allowed.Contains(extension))
        {
            throw new InvalidOperationException("Неподдерживаемый тип изображения. Используйте PNG, JPG, JPEG, BMP, GIF или ICO.");
        }

        var info = new System.IO.FileInfo(sourcePath);
        // The limit is 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly that size is accepted.
        // `FileInfo.Length` throws if the file no longer exists.
        if (info.Length > 5 * 1024 * 1024)
        {
            throw new InvalidOperationException("Изображение для брендирования должно быть не больше 5 МБ.");
        }

        // Creates the folder if it is missing; if it already exists, nothing changes.
        System.IO.Directory.CreateDirectory(AppPaths.BrandingDirectory);
        var target = System.IO.Path.Combine(AppPaths.BrandingDirectory, name + extension);
        // Skips the copy when the user picked the file that is already in the branding folder,
        // because copying a file onto itself fails. Otherwise an existing file with the same name
        // is overwritten.
        if (!sourcePath.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            System.IO.File.Copy(sourcePath, target, overwrite: true);
        }

        return target;
    }

    /// <summary>
    /// Deletes a branding file only if it exists and its full path starts with the full path of the
    /// branding folder. Empty paths, missing files and files elsewhere are ignored without error.
    /// </summary>
    private static void DeleteBrandingAsset(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return;
        }

        // Both paths are made absolute before the comparison, so a relative stored path is
        // compared in the same form as the folder.
        var fullPath = System.IO.Path.GetFullPath(path);
        var brandingDirectory = System.IO.Path.GetFullPath(AppPaths.BrandingDirectory);
        if (!fullPath.StartsWith(brandingDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        System.IO.File.Delete(fullPath);
    }

    /// <summary>
    /// Writes the name and subtitle from the boxes, normalizes and saves the config, then reloads
    /// the settings UI from `_config`. Saving comes before the reload, so the form shows the values
    /// as normalized and persisted.
    /// </summary>
    private async System.Threading.Tasks.Task SaveBrandingConfigAsync()
    {
        _config.App.BrandDisplayName = BrandNameBox.Text.Trim();
        _config.App.BrandSubtitle = BrandSubtitleBox.Text.Trim();
        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config);
        LoadSettingsIntoUi();
        UpdateTechnicalUi();
        UpdateCounts();
    }

    /// <summary>
    /// The imported config is checked for cycles and shown as a preview with a diff before anything
    /// changes. Only after the user confirms is a backup taken and `_config` replaced; any failure
    /// along the way ends in an error box.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Импорт конфигурации",
            Filter = "RENVETRA config (*.ultacfg;*.json)|*.ultacfg;*.json|JSON (*.json)|*.json|Все файлы (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var importedPackage = await ConfigPackageService.ImportAsync(dialog.FileName);
            // The cycle check runs on the imported config before the confirmation, so a config
            // with a dependency loop is rejected without a backup or any change.
            if (ConfigFileService.TryFindDependencyCycle(importedPackage.Config, out var importedCycle))
            {
                MessageBox.Show(
                    this,
                    "В импортируемой конфигурации есть циклическая зависимость: " + string.Join(" -> ", importedCycle) + ".",
                    "RENVETRA NetWatch",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // `Diff` receives clones of both configs, so neither the live config nor the imported
            // one is handed to it directly.
            var diff = ConfigPackageService.Diff(ConfigPackageService.Clone(_config), ConfigPackageService.Clone(importedPackage.Config));
            var diffText = diff.ToDisplayText();
            var apply = MessageBox.Show(
                this,
                $"{ConfigPackageService.BuildPreview(importedPackage)}{Environment.NewLine}{Environment.NewLine}Изменения:{Environment.NewLine}{diffText}{Environment.NewLine}{Environment.NewLine}" +
                "Перед импортом будет создан backup. Продолжить?",
                "Импорт конфигурации",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (apply != MessageBoxResult.OK)
            {
                return;
            }

            // The backup is taken before `_config` is replaced. A null path means no backup was
            // made, and the event log then records that fact instead of a path.
            var backupPath = BackupService.CreateBackup("before_import");
            // Runs while `_config` still holds the current settings, so protected values the
            // imported config lacks can be taken from it. Packages written by `Export_Click`
            // contain no protected secrets, so without this step importing one would lose them.
            ConfigPackageService.MergeMissingProtectedSecrets(importedPackage.Config, _config);
            _config = importedPackage.Config;
            // The import is saved as a new revision, and the settings form is reloaded afterwards
            // so it shows the imported values.
            await SaveConfigAndRebuildAsync("Импорт конфигурации", bumpRevision: true);
            LoadSettingsIntoUi();
            UpdateTechnicalUi();
            await _storage.AddEventAsync(new EventLogEntry
            {
                Level = EventLevel.Info,
                Message = "Конфигурация импортирована",
                Details = System.IO.Path.GetFileName(dialog.FileName) + "; backup: " + (backupPath ?? "не создан")
            });
            await LoadRecentEventsAsync();
            MessageBox.Show(this, "Конфигурация импортирована.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Импорт конфигурации", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces the entire device list with the devices read from the CSV; existing devices are not
    /// merged. The list is only applied if it forms no dependency cycle.
    /// </summary>
    private async void ImportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import devices CSV",
            Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var devices = await CsvDeviceImportService.ImportDevicesAsync(dialog.FileName);
            // A temporary config shares the current `App` and `Notifications` sections with the
            // imported devices. This lets the cycle check run without touching `_config.Devices`
            // until the list is known to be acyclic.
            if (ConfigFileService.TryFindDependencyCycle(
                new AppConfig
                {
                    App = _config.App,
                    Notifications = _config.Notifications,
                    Devices = devices
                },
                out var cyclePath))
            {
                MessageBox.Show(this, "CSV dependency cycle: " + string.Join(" -> ", cyclePath) + ".", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _config.Devices = devices;
            await SaveConfigAndRebuildAsync("Конфигурация изменена", bumpRevision: true);
            // Reports the count of the new list; for example, a CSV yielding 3 devices shows
            // "Imported devices: 3".
            MessageBox.Show(this, $"Imported devices: {devices.Count}", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, dialog.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the URL straight from the text box rather than from `_config`, so a URL that has not
    /// been saved yet can be tested. When an update is found the reply uses an information icon;
    /// otherwise it has no icon.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        var url = UpdateCheckUrlBox.Text.Trim();
        try
        {
            var result = await _updateCheckService.CheckAsync(url);
            var message = result.Message;
            if (!string.IsNullOrWhiteSpace(result.Url))
            {
                message += Environment.NewLine + result.Url;
            }

            MessageBox.Show(
                this,
                message,
                "RENVETRA NetWatch updates",
                MessageBoxButton.OK,
                result.IsUpdateAvailable ? MessageBoxImage.Information : MessageBoxImage.None);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "RENVETRA NetWatch updates", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Suggests a file name stamped with local time in `yyyyMMdd-HHmmss` form. The config is
    /// normalized first and exported with `includeProtectedSecrets: false`, which is why the
    /// success message says passwords and tokens were left out.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Экспорт конфигурации",
            Filter = "RENVETRA config (*.ultacfg)|*.ultacfg|JSON (*.json)|*.json",
            FileName = $"renvetra-netwatch-config-{DateTime.Now:yyyyMMdd-HHmmss}.ultacfg"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            ConfigFileService.Normalize(_config);
            await ConfigPackageService.ExportAsync(_config, dialog.FileName, CurrentActor, "Manual export", includeProtectedSecrets: false);
            MessageBox.Show(this, "Конфигурация экспортирована без паролей и токенов.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Экспорт конфигурации", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CreateConfigBackup_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        // A null path means there was nothing to back up; the message reports either that or where
        // the backup was written.
        var path = BackupService.CreateBackup("manual");
        MessageBox.Show(
            this,
            path is null ? "Нет данных для backup." : "Backup создан:" + Environment.NewLine + path,
            "RENVETRA NetWatch",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Ensures the app folders exist first, so there is a backups folder to open. `UseShellExecute`
    /// must be true for a folder path to open in the shell.
    /// </summary>
    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        AppPaths.Ensure();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = AppPaths.BackupsDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Normalizes `_config` in place and reports the first dependency cycle it finds. If there is
    /// none, it builds a package without secrets, used here only to show its summary counts and
    /// checksum.
    /// </summary>
    private void ValidateConfig_Click(object sender, RoutedEventArgs e)
    {
        ConfigFileService.Normalize(_config);
        if (ConfigFileService.TryFindDependencyCycle(_config, out var cyclePath))
        {
            MessageBox.Show(
                this,
                "Найдена циклическая зависимость: " + string.Join(" -> ", cyclePath) + ".",
                "RENVETRA NetWatch",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var package = ConfigPackageService.CreatePackage(_config, CurrentActor, "Validation preview", false);
        var summary = package.Summary;
        MessageBox.Show(
            this,
            $"Конфигурация корректна.{Environment.NewLine}" +
            $"Ревизия: {_config.App.ConfigRevisionNumber}{Environment.NewLine}" +
            $"Устройств: {summary.DeviceCount}{Environment.NewLine}" +
            $"Проверок: {summary.CheckCount}{Environment.NewLine}" +
            $"Checksum: {package.Checksum}",
            "RENVETRA NetWatch",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Rolls back to a recent stored version, following the same diff, confirm, backup and
    /// secret-merge steps as `Import_Click`. The rollback is saved as a new, bumped revision rather
    /// than reusing the old revision number.
    /// </summary>
    private async void RollbackConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }

        try
        {
            // Loads at most 20 versions and picks the first one, in the order the storage returns
            // them, whose checksum differs from the current config. For example, if the first
            // version has the current checksum A and the second has B, the second is used. If
            // every loaded version has checksum A, the user is told no previous version exists.
            var versions = await _storage.LoadRecentConfigVersionsAsync(20);
            var target = versions.FirstOrDefault(version =>
                !string.Equals(version.Checksum, _config.App.ConfigChecksum, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                MessageBox.Show(this, "Предыдущая версия конфигурации не найдена.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var diff = ConfigPackageService.Diff(ConfigPackageService.Clone(_config), ConfigPackageService.Clone(target.Config));
            var diffText = diff.ToDisplayText();
            var apply = MessageBox.Show(
                this,
                $"Откатить конфигурацию к ревизии {target.RevisionNumber} от {target.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}?" +
                Environment.NewLine + Environment.NewLine +
                diffText +
                Environment.NewLine + Environment.NewLine +
                "Перед откатом будет создан backup.",
                "Откат конфигурации",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (apply != MessageBoxResult.OK)
            {
                return;
            }

            var backupPath = BackupService.CreateBackup("before_rollback");
            ConfigPackageService.MergeMissingProtectedSecrets(target.Config, _config);
            _config = target.Config;
            await SaveConfigAndRebuildAsync($"Откат к ревизии {target.RevisionNumber}", bumpRevision: true);
            LoadSettingsIntoUi();
            UpdateTechnicalUi();
            await _storage.AddEventAsync(new EventLogEntry
            {
                Level = EventLevel.Info,
                Message = "Конфигурация откатана",
                Details = $"Revision {target.RevisionNumber}; backup: {backupPath ?? "не создан"}"
            });
            await LoadRecentEventsAsync();
            MessageBox.Show(this, "Конфигурация откатана.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Откат конфигурации", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs only in technical mode with a dispatcher present, and only when the sender is a
    /// `Button` whose `Tag` is a string; that string is passed as the channel.
    /// </summary>
    private async void TestNotification_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode() || _notificationDispatcher is null || sender is not Button { Tag: string channel })
        {
            return;
        }

        // Unsaved edits are applied to `_config` and persisted before dispatching. If any numeric
        // field is invalid, no test is sent.
        if (!TryApplySettingsFromUi())
        {
            return;
        }

        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config);
        var results = await _notificationDispatcher.DispatchTestAsync(channel);
        await RefreshNotificationDeliveriesAsync();
        // Builds one line per channel result. The icon is a warning if any result failed; an empty
        // result list counts as all successful and shows information.
        var message = string.Join(Environment.NewLine, results.Select(result =>
            $"{result.Channel}: {(result.Success ? "успешно" : "ошибка")} {result.Message}"));
        MessageBox.Show(this, message, "Тест " + channel, MessageBoxButton.OK,
            results.All(result => result.Success) ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void RefreshNotificationDeliveries_Click(object sender, RoutedEventArgs e)
    {
        await RefreshNotificationDeliveriesAsync();
    }

    /// <summary>
    /// The six export buttons below pass only a format string to a shared helper.
    /// </summary>
    private async void ExportEventsCsv_Click(object sender, RoutedEventArgs e)
    {
        await ExportEventsAsync("csv");
    }

    private async void ExportEventsJson_Click(object sender, RoutedEventArgs e)
    {
        await ExportEventsAsync("json");
    }

    private async void ExportStatsCsv_Click(object sender, RoutedEventArgs e)
    {
        await ExportStatsAsync("csv");
    }

    private async void ExportStatsJson_Click(object sender, RoutedEventArgs e)
    {
        await ExportStatsAsync("json");
    }

    private async void ExportHtmlReport_Click(object sender, RoutedEventArgs e)
    {
        await ExportReportAsync("html");
    }

    private async void ExportPdfReport_Click(object sender, RoutedEventArgs e)
    {
        await ExportReportAsync("pdf");
    }

    /// <summary>
    /// Asks for a target path whose suggested name carries a local-time stamp and the format as its
    /// extension. It returns quietly if storage is missing or no path is chosen.
    /// </summary>
    private async System.Threading.Tasks.Task ExportEventsAsync(string format)
    {
        if (_storage is null)
        {
            return;
        }

        var path = PromptExportPath($"netwatch-events-{DateTime.Now:yyyyMMdd-HHmmss}.{format}", format);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // `int.MaxValue` is used as the count so that, in effect, every stored event is
            // requested.
            var events = await _storage.LoadRecentEventsAsync(int.MaxValue);
            // Only "csv" (any case) produces CSV; every other format string writes JSON.
            if (format.Equals("csv", StringComparison.OrdinalIgnoreCase))
            {
                await ExportService.ExportEventsCsvAsync(path, events);
            }
            else
            {
                await ExportService.ExportEventsJsonAsync(path, events);
            }

            MessageBox.Show(this, "Журнал экспортирован.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Экспорт", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
