/*
 * Handles the main window's account login, license refresh and deactivation, alarm muting and
 * pausing, and device and template editing. The login and refresh handlers store their result in
 * the shared `_licenseState` field. `EnableMonitoringAfterLicenseAsync` or
 * `StopMonitoringWithoutLicenseAsync` then starts or stops the engine and timers to match. Device
 * and template handlers change `_config` lists in place, save through `_storage`, then rebuild or
 * refresh the UI. Templates pass through a JSON round-trip clone with fresh Ids, so an edit
 * changes a separate object. Most editing handlers first check the technical or operate mode and
 * return quietly if that check fails.
 */
using System.Diagnostics;
using EventLogEntry = TelsaRel.App.Models.EventLogEntry;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.App.Windows;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the button's own context menu as a dropdown on a normal click. A sender that is not a
    /// Button, or has no ContextMenu, is ignored.
    /// </summary>
    private void OpenMaintenanceMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        // Setting PlacementTarget first makes the Bottom placement line up under this button.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private async void RefreshMonitoring_Click(object sender, RoutedEventArgs e)
    {
        await RefreshUiFromStorageAsync();
    }

    /// <summary>
    /// Switches technical mode. Leaving it needs no prompt and clears the current user. Entering it
    /// needs the password dialog to return true; a cancelled dialog leaves mode and user unchanged.
    /// </summary>
    private void Technical_Click(object sender, RoutedEventArgs e)
    {
        if (_technicalMode)
        {
            _technicalMode = false;
            _currentUser = null;
            UpdateTechnicalUi();
            UpdateCounts();
            return;
        }

        var dialog = new PasswordDialog(_config.App) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _technicalMode = true;
            _currentUser = dialog.User;
            // The dialog can accept with a null User. Technical mode is still switched on, but
            // IncidentAdminBox keeps its old text.
            if (_currentUser is not null)
            {
                IncidentAdminBox.Text = _currentUser.DisplayName;
            }

            UpdateTechnicalUi();
            UpdateCounts();
        }
    }

    /// <summary>
    /// Runs the account login: checks the form, asks the license service for a license, saves the
    /// connection details, installs the license, and only then enables monitoring. The config is
    /// saved before InstallLicense runs, so the URL, email and grace data stay stored even if the
    /// installed license is then rejected.
    /// </summary>
    private async void AccountLicenseLogin_Click(object sender, RoutedEventArgs e)
    {
        var serverUrl = AccountLicenseServerUrlBox.Text.Trim();
        var email = AccountLicenseEmailBox.Text.Trim();
        var password = AccountLicensePasswordBox.Password;
        // A blank club name in the config falls back to a fixed name for the request.
        var clubName = string.IsNullOrWhiteSpace(_config.App.ClubName) ? "RENVETRA" : _config.App.ClubName;

        // The email is trimmed and the password is not. A whitespace-only value in either field
        // stops here without a request.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show(this, "Укажите email и пароль от личного кабинета.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetAccountLicenseBusy(true, "Выполняю вход и получаю лицензию...");
        try
        {
            var result = await _licenseService.LoginAccountLicenseAsync(serverUrl, email, password, clubName);
            AccountLicenseStatusText.Text = result.Message;
            // Both a success flag and non-empty license text are required. If either is missing,
            // the server message is shown and `_config` is left untouched.
            if (!result.Success || string.IsNullOrWhiteSpace(result.LicenseText))
            {
                MessageBox.Show(this, result.Message, "Лицензия не получена", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _config.App.LicenseServerUrl = serverUrl;
            _config.App.TrialEmail = email;
            _config.App.TrialContactName = "";
            _config.App.LastLicenseOnlineCheckUtc = DateTimeOffset.UtcNow;
            // The grace period and token from the server response are stored with the check time,
            // so the next validation can use them.
            _config.App.LicenseGraceUntilUtc = result.GraceUntilUtc;
            _config.App.LicenseGraceToken = result.GraceToken;
            ConfigFileService.Normalize(_config);
            await _storage.SaveConfigAsync(_config);

            var validation = _licenseService.InstallLicense(result.LicenseText);
            // `_licenseState` is replaced before UpdateLicenseUi and UpdateCounts run, so both
            // show the newly installed license.
            _licenseState = validation;
            UpdateLicenseUi();
            UpdateCounts();
            if (!validation.IsValid)
            {
                MessageBox.Show(this, validation.Message, "Лицензия не принята", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Monitoring starts only for a license that passed validation. A rejected license
            // returns early above.
            await EnableMonitoringAfterLicenseAsync();
            AccountLicenseStatusText.Text = "Лицензия получена и активирована.";
            MessageBox.Show(this, "Лицензия получена из личного кабинета. Мониторинг доступен.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AccountLicenseStatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Ошибка входа в личный кабинет", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit, including the early returns and the catch, so the buttons never
            // stay disabled.
            SetAccountLicenseBusy(false);
        }
    }

    /// <summary>
    /// Copies the form's URL and email into the config, then forces a fresh validation. The config
    /// is saved only after validation returns. If validation throws, the normalized values stay in
    /// memory without being saved.
    /// </summary>
    private async void RefreshAccountLicense_Click(object sender, RoutedEventArgs e)
    {
        _config.App.LicenseServerUrl = AccountLicenseServerUrlBox.Text.Trim();
        _config.App.TrialEmail = AccountLicenseEmailBox.Text.Trim();
        ConfigFileService.Normalize(_config);

        SetAccountLicenseBusy(true, "Проверяю статус лицензии...");
        try
        {
            _licenseState = await _licenseService.ValidateInstalledLicenseAsync(_config.App, force: true);
            await _storage.SaveConfigAsync(_config);
            UpdateLicenseUi();
            // There are three outcomes. A valid license with no engine starts monitoring. A valid
            // license with an existing engine changes nothing. An invalid license stops the timers
            // and the engine.
            if (_licenseState.IsValid && _engine is null)
            {
                await EnableMonitoringAfterLicenseAsync();
            }
            else if (!_licenseState.IsValid)
            {
                await StopMonitoringWithoutLicenseAsync();
            }

            UpdateCounts();
            AccountLicenseStatusText.Text = _licenseState.IsValid ? "Статус лицензии обновлен." : _licenseState.Message;
        }
        catch (Exception ex)
        {
            AccountLicenseStatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Ошибка проверки лицензии", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetAccountLicenseBusy(false);
        }
    }

    /// <summary>
    /// Deactivates after an OK confirmation. It deletes the local license file, clears the stored
    /// online-check time and grace data, saves the config, and marks the license invalid so
    /// monitoring stops.
    /// </summary>
    private async void DeactivateInstallation_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            this,
            "Отключить эту установку на этом компьютере? Локальный файл лицензии будет удален, а мониторинг станет недоступен до новой активации.",
            "Отключить установку",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            if (File.Exists(AppPaths.LicensePath))
            {
                File.Delete(AppPaths.LicensePath);
            }

            _config.App.LastLicenseOnlineCheckUtc = null;
            _config.App.LicenseGraceUntilUtc = null;
            _config.App.LicenseGraceToken = "";
            await _storage.SaveConfigAsync(_config);
            // The state is set to invalid before monitoring is stopped and the UI is refreshed, so
            // every view reads "not activated".
            _licenseState = LicenseValidationResult.Invalid("Программа не активирована.");
            await StopMonitoringWithoutLicenseAsync();

            UpdateLicenseUi();
            UpdateCounts();
            AccountLicenseStatusText.Text = "Эта установка отключена. Войдите в личный кабинет для повторной активации.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Не удалось отключить установку", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A non-blank server box wins over the saved URL. Otherwise the account page is built from
    /// `_config.App.LicenseServerUrl`.
    /// </summary>
    private void OpenAccountCabinet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var serverUrl = string.IsNullOrWhiteSpace(AccountLicenseServerUrlBox.Text)
                ? _config.App.LicenseServerUrl
                : AccountLicenseServerUrlBox.Text.Trim();
            // UseShellExecute must be true to open a URL in the default browser. Without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = BuildAccountCabinetUrl(serverUrl),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Не удалось открыть кабинет", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenAccountRegister_Click(object sender, RoutedEventArgs e)
    {
        OpenLicenseServerPath("account/register", "Не удалось открыть регистрацию");
    }

    private void OpenLicenseBuy_Click(object sender, RoutedEventArgs e)
    {
        OpenLicenseServerPath("account/billing", "Не удалось открыть покупку лицензии");
    }

    /// <summary>
    /// Shared by the register and buy buttons. It resolves the server URL the same way as
    /// OpenAccountCabinet_Click, and any launch or URL error is shown under the given title.
    /// </summary>
    private void OpenLicenseServerPath(string relativePath, string errorTitle)
    {
        try
        {
            var serverUrl = string.IsNullOrWhiteSpace(AccountLicenseServerUrlBox.Text)
                ? _config.App.LicenseServerUrl
                : AccountLicenseServerUrlBox.Text.Trim();
            Process.Start(new ProcessStartInfo
            {
                FileName = BuildLicenseServerUrl(serverUrl, relativePath),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks whether the Windows service is running, then builds the engine with local checking
    /// only when it is not. Incidents and uptime are refreshed before the timers restart, so the
    /// first tick works with current data.
    /// </summary>
    private async Task EnableMonitoringAfterLicenseAsync()
    {
        _serviceMode = WindowsServiceState.IsMonitorServiceRunning();
        await RebuildEngineAsync(!_serviceMode);
        await RefreshIncidentsAsync();
        await RefreshUptimeAsync();
        _statsTimer.Start();
        RestartCloudTimer();
        RestartDiscoveryAutoScanTimer();
        UpdateCounts();
    }

    /// <summary>
    /// Stops the timers before the engine, so no tick reaches an engine that is shutting down. The
    /// `_engine` reference is kept, which is why a later refresh with a valid license does not
    /// rebuild it.
    /// </summary>
    private async Task StopMonitoringWithoutLicenseAsync()
    {
        _statsTimer.Stop();
        _cloudTimer.Stop();
        _discoveryAutoScanTimer.Stop();
        if (_engine is not null)
        {
            await _engine.StopAsync();
        }
    }

    /// <summary>
    /// Turns the license buttons off or on together. The buttons held in fields can be null and are
    /// skipped. An empty status keeps the current status text.
    /// </summary>
    private void SetAccountLicenseBusy(bool isBusy, string status = "")
    {
        AccountLicenseLoginButton.IsEnabled = !isBusy;
        AccountLicenseRefreshButton.IsEnabled = !isBusy;
        if (_licenseStartTrialButton is not null)
        {
            _licenseStartTrialButton.IsEnabled = !isBusy;
        }

        if (_licenseDeactivateButton is not null)
        {
            _licenseDeactivateButton.IsEnabled = !isBusy;
        }

        if (_licenseCreateAccountButton is not null)
        {
            _licenseCreateAccountButton.IsEnabled = !isBusy;
        }

        if (_licenseBuyButton is not null)
        {
            _licenseBuyButton.IsEnabled = !isBusy;
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            AccountLicenseStatusText.Text = status;
        }
    }

    private static string BuildAccountCabinetUrl(string serverUrl)
    {
        return BuildLicenseServerUrl(serverUrl, "account");
    }

    private static string BuildLicenseServerUrl(string serverUrl, string relativePath)
    {
        // A blank server URL falls back to a built-in base address.
        var baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? "https://licenses.example" : serverUrl.Trim();
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
        {
            baseUrl += "/";
        }

        return new Uri(new Uri(baseUrl, UriKind.Absolute), relativePath.TrimStart('/')).ToString();
    }

    private void HideToTray_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    /// <summary>
    /// Sound is allowed when no mute is set, or when the mute end has been reached. The exact end
    /// moment counts as unmuted.
    /// </summary>
    private bool IsSoundAllowed()
    {
        return !_soundMutedUntilUtc.HasValue || DateTimeOffset.UtcNow >= _soundMutedUntilUtc.Value;
    }

    /// <summary>
    /// Each call sets the end to now plus 15 minutes. Repeated calls restart the window instead of
    /// adding time.
    /// </summary>
    private void MuteSoundFor15Minutes()
    {
        _soundMutedUntilUtc = DateTimeOffset.UtcNow.AddMinutes(15);
        _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", "Звук тревог заглушен на 15 минут.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Puts each device the engine holds into maintenance for 15 minutes, one at a time, recorded
    /// under CurrentActor. It does nothing outside operate mode or with no engine.
    /// </summary>
    private async Task PauseAllAlertsFor15MinutesAsync()
    {
        if (!EnsureOperateMode())
        {
            return;
        }
        if (_engine is null)
        {
            return;
        }

        foreach (var device in _engine.DeviceStates)
        {
            await _engine.SetMaintenanceAsync(device, TimeSpan.FromMinutes(15), CurrentActor);
        }

        await RefreshUptimeAsync();
        UpdateCounts();
        _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", "Все устройства поставлены в обслуживание на 15 минут.", System.Windows.Forms.ToolTipIcon.Info);
    }

    private async Task ForceCheckAllAsync()
    {
        if (!EnsureOperateMode())
        {
            return;
        }
        // Service mode is checked again on every call, and counts only with a valid license. When
        // the service is doing the checks, manual checks are refused with a tray notice.
        _serviceMode = _licenseState.IsValid && WindowsServiceState.IsMonitorServiceRunning();
        if (_serviceMode)
        {
            _trayIcon?.ShowBalloonTip(3000, "RENVETRA NetWatch", "Проверки выполняет Windows Service. Ручной запуск из панели недоступен.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }
        if (_engine is null)
        {
            return;
        }
        // Checks run one after another. Uptime and counts refresh only after the last check
        // finishes.
        foreach (var device in _engine.DeviceStates)
        {
            await _engine.ForceCheckAsync(device);
        }

        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private void ShowAbout()
    {
        // Shows the customer and license type only for a valid license that has details. Otherwise
        // it shows the validation message.
        var status = _licenseState.IsValid && _licenseState.License is not null
            ? $"{_licenseState.License.CustomerName}, {_licenseState.License.LicenseType}"
            : _licenseState.Message;
        MessageBox.Show(
            this,
            $"RENVETRA NetWatch 1.0.0\nЛицензия: {status}\nБаза: {AppPaths.DatabasePath}",
            "О программе",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Starts the editor on a new device with one Ping check. Its interval and thresholds come from
    /// the app defaults, and FailThreshold takes CriticalAfter. Nothing is added unless the dialog
    /// returns true.
    /// </summary>
    private async void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }
        var device = new DeviceConfig
        {
            Name = "Новое устройство",
            Group = "Без группы",
            Host = "192.168.1.1",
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
            // The device returned by the dialog is added, not the starting object. A check is
            // forced right after the config is rebuilt.
            _config.Devices.Add(dialog.Device);
            await SaveConfigAndRebuildAsync("Конфигурация изменена");
            await ForceCheckAfterEditorSaveAsync(dialog);
        }
    }

    private async void EditDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }
        if (DevicesGrid.SelectedItem is not DeviceRuntimeState state)
        {
            return;
        }

        var dialog = new DeviceEditorWindow(state.Device, _config.Devices) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // The edited device replaces the entry with the same Id. If no entry matches, index is
            // -1 and the edit is dropped without saving.
            var index = _config.Devices.FindIndex(device => device.Id == state.Device.Id);
            if (index >= 0)
            {
                _config.Devices[index] = dialog.Device;
                await SaveConfigAndRebuildAsync("Конфигурация изменена");
                await ForceCheckAfterEditorSaveAsync(dialog);
            }
        }
    }

    private async void DeleteDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }
        if (DevicesGrid.SelectedItem is not DeviceRuntimeState state)
        {
            return;
        }
        var answer = MessageBox.Show(this, $"Удалить устройство \"{state.Device.Name}\"? История инцидентов останется в журнале.", "RENVETRA NetWatch", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Removes the device by Id. Its Id is also removed from every other device's DependsOn,
        // ignoring case, so no dependency points at a missing device.
        _config.Devices.RemoveAll(device => device.Id == state.Device.Id);
        foreach (var device in _config.Devices)
        {
            device.DependsOn.RemoveAll(id => id.Equals(state.Device.Id, StringComparison.OrdinalIgnoreCase));
        }
        await SaveConfigAndRebuildAsync("Настройки изменены");
    }

    private async void CreateDeviceFromTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The template is read before the mode check. A Tag-based action therefore syncs the grid
        // and card selection even when the mode check then fails.
        var template = GetTemplateFromAction(sender);
        if (!EnsureTechnicalMode() || template is null)
        {
            return;
        }

        var device = CreateDeviceFromTemplate(template);
        var dialog = new DeviceEditorWindow(device, _config.Devices) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _config.Devices.Add(dialog.Device);
            await SaveConfigAndRebuildAsync("Конфигурация изменена");
            // After saving, the view switches to the Monitoring tab before the forced check, so
            // the new device's first result can be seen there.
            MainTabs.SelectedItem = MonitoringTab;
            await ForceCheckAfterEditorSaveAsync(dialog);
        }
    }

    private async void SaveTemplateFromDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTechnicalMode())
        {
            return;
        }
        if (DevicesGrid.SelectedItem is not DeviceRuntimeState state)
        {
            return;
        }

        // The template gets a copy of the device with new Ids. The Id of the new template is
        // passed on, so it is selected after the save.
        var template = BuildTemplateFromDevice(state.Device);
        _config.DeviceTemplates.Add(template);
        await SaveTemplatesAsync(template.Id);
        MainTabs.SelectedItem = DeviceTemplatesTab;
    }

    private async void EditTemplate_Click(object sender, RoutedEventArgs e)
    {
        var template = GetTemplateFromAction(sender);
        if (!EnsureTechnicalMode() || template is null)
        {
            return;
        }

        // The editor works on a clone with new Ids and sees only that clone as its device list.
        // Flags such as muting and maintenance are kept here and reset later by
        // PrepareDeviceForTemplate.
        var templateDevice = PrepareTemplateDeviceForEditing(template.Device);
        var dialog = new DeviceEditorWindow(templateDevice, new[] { templateDevice }) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var editedDevice = PrepareDeviceForTemplate(dialog.Device);
        // A built-in template is never changed. The edit is saved as a new template named after
        // the original with "- копия" added, keeping the original category and description.
        if (template.IsBuiltIn)
        {
            var copyTemplate = BuildTemplateFromDevice(editedDevice);
            copyTemplate.Name = template.Name + " - копия";
            copyTemplate.Category = template.Category;
            copyTemplate.Description = template.Description;
            _config.DeviceTemplates.Add(copyTemplate);
            await SaveTemplatesAsync(copyTemplate.Id);
            return;
        }

        template.Device = editedDevice;
        // A user template is updated in place. Its category follows the device group when one is
        // set. Its name is rebuilt as "Type: Name" only when both values are non-empty.
        template.Category = string.IsNullOrWhiteSpace(editedDevice.Group) ? template.Category : editedDevice.Group;
        template.Description = editedDevice.Description;
        if (!string.IsNullOrWhiteSpace(editedDevice.Type) && !string.IsNullOrWhiteSpace(editedDevice.Name))
        {
            template.Name = $"{editedDevice.Type}: {editedDevice.Name}";
        }

        await SaveTemplatesAsync(template.Id);
    }

    private async void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        var template = GetTemplateFromAction(sender);
        if (!EnsureTechnicalMode() || template is null)
        {
            return;
        }

        // Built-in templates cannot be deleted, only copied through editing.
        if (template.IsBuiltIn)
        {
            MessageBox.Show(this, "Встроенный шаблон удалить нельзя. Можно открыть его на редактирование и сохранить копию.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(this, $"Удалить шаблон \"{template.Name}\"?", "RENVETRA NetWatch", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Removes every template whose Id matches, ignoring case, then saves with no selection to
        // restore.
        _config.DeviceTemplates.RemoveAll(item => item.Id.Equals(template.Id, StringComparison.OrdinalIgnoreCase));
        await SaveTemplatesAsync();
    }

    /// <summary>
    /// Keeps the grid and card views on the same item. The ReferenceEquals check skips assigning
    /// the item that is already selected, so the two handlers do not keep setting each other. The
    /// null check covers a cards control that does not exist yet.
    /// </summary>
    private void DeviceTemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceTemplateCards is not null && !ReferenceEquals(DeviceTemplateCards.SelectedItem, DeviceTemplatesGrid.SelectedItem))
        {
            DeviceTemplateCards.SelectedItem = DeviceTemplatesGrid.SelectedItem;
        }

        UpdateTechnicalUi();
    }

    private void DeviceTemplateCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a DeviceTemplate selection is copied to the grid. Clearing the cards selection
        // leaves the grid as it is.
        if (DeviceTemplateCards.SelectedItem is DeviceTemplate template &&
            !ReferenceEquals(DeviceTemplatesGrid.SelectedItem, template))
        {
            DeviceTemplatesGrid.SelectedItem = template;
        }

        UpdateTechnicalUi();
    }

    /// <summary>
    /// A button whose Tag holds a template takes priority, and that template is selected in both
    /// views. Other senders use the grid's current selection, which may be null.
    /// </summary>
    private DeviceTemplate? GetTemplateFromAction(object sender)
    {
        if (sender is Button { Tag: DeviceTemplate template })
        {
            DeviceTemplatesGrid.SelectedItem = template;
            DeviceTemplateCards.SelectedItem = template;
            return template;
        }

        return DeviceTemplatesGrid.SelectedItem as DeviceTemplate;
    }

    /// <summary>
    /// Saves, rebuilds the template lists, then selects again by Id, ignoring case, from
    /// `_deviceTemplates`. This picks the item from the rebuilt list by Id, not the instance held
    /// before saving. An empty Id leaves the selection as the refresh left it.
    /// </summary>
    private async Task SaveTemplatesAsync(string selectedId = "")
    {
        ConfigFileService.Normalize(_config);
        await _storage.SaveConfigAsync(_config);
        RefreshDeviceTemplatesUi();
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            DeviceTemplatesGrid.SelectedItem = _deviceTemplates.FirstOrDefault(template =>
                template.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
        }

        UpdateTechnicalUi();
    }

    /// <summary>
    /// The name becomes "Type: Name", or just Name when Type is blank. A blank group gives the
    /// category "Общее".
    /// </summary>
    private static DeviceTemplate BuildTemplateFromDevice(DeviceConfig source)
    {
        var device = PrepareDeviceForTemplate(source);
        return new DeviceTemplate
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(device.Type) ? device.Name : $"{device.Type}: {device.Name}",
            Category = string.IsNullOrWhiteSpace(device.Group) ? "Общее" : device.Group,
            Description = device.Description,
            IsBuiltIn = false,
            Device = device
        };
    }

    /// <summary>
    /// Makes a device from a template: a clone with new device and check Ids, the template name
    /// when the device has none, and enabled, unmuted, maintenance-free state. DependsOn is
    /// cleared, so the new device starts with no dependencies.
    /// </summary>
    private static DeviceConfig CreateDeviceFromTemplate(DeviceTemplate template)
    {
        var device = CloneDevice(template.Device);
        device.Id = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(device.Name))
        {
            device.Name = template.Name;
        }

        device.IsEnabled = true;
        device.IsMuted = false;
        device.ManualMaintenance = false;
        device.MaintenanceUntilUtc = null;
        device.MaintenanceBy = "";
        device.DependsOn = new List<string>();
        foreach (var check in device.Checks)
        {
            check.Id = Guid.NewGuid().ToString("N");
        }

        return device;
    }

    /// <summary>
    /// Resets the same fields as CreateDeviceFromTemplate but keeps a blank name. Stored templates
    /// therefore never carry maintenance, muting, dependencies or reused Ids.
    /// </summary>
    private static DeviceConfig PrepareDeviceForTemplate(DeviceConfig source)
    {
        var device = CloneDevice(source);
        device.Id = Guid.NewGuid().ToString("N");
        device.IsEnabled = true;
        device.IsMuted = false;
        device.ManualMaintenance = false;
        device.MaintenanceUntilUtc = null;
        device.MaintenanceBy = "";
        device.DependsOn = new List<string>();
        foreach (var check in device.Checks)
        {
            check.Id = Guid.NewGuid().ToString("N");
        }

        return device;
    }

    private static DeviceConfig PrepareTemplateDeviceForEditing(DeviceConfig source)
    {
        var device = CloneDevice(source);
        device.Id = Guid.NewGuid().ToString("N");
        device.DependsOn = new List<string>();
        foreach (var check in device.Checks)
        {
            check.Id = Guid.NewGuid().ToString("N");
        }

        return device;
    }

    /// <summary>
    /// Copies the device by serializing it to JSON and reading it back with the shared options, so
    /// only members the serializer handles are copied. A null result gives an empty DeviceConfig.
    /// </summary>
    private static DeviceConfig CloneDevice(DeviceConfig device)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(device, JsonConfigSerializer.Options);
        return System.Text.Json.JsonSerializer.Deserialize<DeviceConfig>(json, JsonConfigSerializer.Options) ?? new DeviceConfig();
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Either the configure right or the manage-users right is enough. A user with neither gets
        // an information message and nothing is read from the form.
        if (!AccessControl.CanConfigure(_config.App, CurrentRole) &&
            !AccessControl.CanManageUsers(_config.App, CurrentRole))
        {
            MessageBox.Show(this, "Для сохранения настроек или прав ролей войдите пользователем с подходящими правами.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // If the form values cannot be applied to the config, the handler stops before saving.
        if (!TryApplySettingsFromUi())
        {
            return;
        }

        await SaveAndApplyConfigAsync(true, "Конфигурация изменена");
    }
}
