/*
 * Gates the main window's actions and screens on the licence, the logged-in user and that user's
 * role. It also drives the monitoring engine, the tray icon, alert toasts and the local web panel.
 * Most action handlers call EnsureAllowed before touching the engine, and EnsureAllowed checks the
 * licence, then offers login, then tests the role's right. UpdateLicenseUi and UpdateTechnicalUi
 * re-derive control state from _licenseState, _currentUser and _config, so the controls follow a
 * change only when one of them runs again. A running Windows service or a Mirror installation
 * blocks local start and stop.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.App.Windows;
using Forms = System.Windows.Forms;

namespace TelsaRel.App;

/// <summary>The window's shell: monitoring start and stop, rights checks, the tray, the licence screen and the web panel.</summary>
public partial class MainWindow
{
    /// <summary>
    /// A blocked licence counts as a connectivity failure only if the licence check's message
    /// begins with exactly this text. The match is ordinal, so any change in wording or case stops
    /// the offline screen and the start-up warning from appearing.
    /// </summary>
    private const string LicenseServerUnreachablePrefix = "Сервер лицензий недоступен";

    /// <summary>
    /// True only for an invalid licence whose message has that prefix. A licence that is invalid
    /// for another reason, or one that is valid but offline, gives false.
    /// </summary>
    private bool IsLicenseConnectivityBlock =>
        !_licenseState.IsValid && _licenseState.Message.StartsWith(LicenseServerUnreachablePrefix, StringComparison.Ordinal);

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        // Runs first, so an unlicensed or logged-out user gets the licence screen or the login
        // dialog before anything else happens.
        if (!EnsureOperateMode())
        {
            return;
        }

        // Read from Windows again on every click, since the service may have started or stopped
        // since the last read. The result is also kept in _serviceMode for other handlers.
        _serviceMode = WindowsServiceState.IsMonitorServiceRunning();
        // In either case checks belong to another process, so the button only explains this and
        // refreshes the counters.
        if (_serviceMode || _config.App.InstallationMode == InstallationMode.Mirror)
        {
            MessageBox.Show(this, _serviceMode
                    ? "Проверки выполняет Windows Service: запуск и пауза из панели недоступны."
                    : "В режиме Mirror эта установка только показывает данные.",
                "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateCounts();
            return;
        }

        // With no engine yet, one is built. Otherwise the button toggles: a running engine is
        // stopped and a stopped one is started.
        if (_engine is null)
        {
            await RebuildEngineAsync(true);
        }
        else if (_engine.IsRunning)
        {
            await _engine.StopAsync();
        }
        else
        {
            await _engine.StartAsync();
        }

        UpdateCounts();
    }

    private async void ForceCheck_Click(object sender, RoutedEventArgs e)
    {
        // With no device row selected, the button checks all devices instead, and does so before
        // any rights or service test in this handler.
        if (DevicesGrid.SelectedItem is not DeviceRuntimeState state)
        {
            await ForceCheckAllAsync();
            return;
        }

        if (!EnsureOperateMode() || _engine is null)
        {
            return;
        }

        _serviceMode = WindowsServiceState.IsMonitorServiceRunning();
        if (_serviceMode)
        {
            MessageBox.Show(this, "Проверки выполняет Windows Service. Ручной запуск из панели недоступен.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the selected device is checked; uptime is reloaded before the counters so they show
        // the new result.
        await _engine.ForceCheckAsync(state);
        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private async Task ForceCheckAfterEditorSaveAsync(DeviceEditorWindow dialog)
    {
        // Does nothing, without a message, unless the editor's check-after-save box was ticked and
        // local checks are possible: a valid licence, no service mode, an existing engine and not
        // Mirror. _serviceMode is used as last read, not queried again.
        if (!dialog.CheckAfterSave || !_licenseState.IsValid || _serviceMode || _engine is null ||
            _config.App.InstallationMode == InstallationMode.Mirror)
        {
            return;
        }

        // The engine's runtime state is found by the saved device's Id, ignoring case. A device
        // the engine does not list has no state, so it is not checked.
        var state = _engine.DeviceStates.FirstOrDefault(device => device.Id.Equals(dialog.Device.Id, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            return;
        }

        await _engine.ForceCheckAsync(state);
        await RefreshUptimeAsync();
        UpdateCounts();
    }

    private bool EnsureTechnicalMode() => EnsureAllowed(AccessControl.CanConfigure, "Изменять конфигурацию может Техник или Администратор.");

    private bool EnsureOperateMode() => EnsureAllowed(AccessControl.CanOperate, "Это действие доступно Оператору, Технику или Администратору.");

    private bool EnsureUserAdminMode() => EnsureAllowed(AccessControl.CanManageUsers, "Управлять пользователями может только Администратор.");

    /// <summary>Licence first, then a logged-in user (the login dialog is offered), then the role's right.</summary>
    private bool EnsureAllowed(Func<AppSettings, UserRole, bool> permission, string refusal)
    {
        // The licence test comes before login, so without a licence no login dialog appears and
        // the user is sent to the licence tab instead.
        if (!_licenseState.IsValid)
        {
            MessageBox.Show(this, "Действие недоступно без действующей лицензии. " + _licenseState.Message, "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            ShowTab(LicenseTab);
            return false;
        }

        if (_currentUser is null)
        {
            // Reached only when nobody is logged in. A cancelled dialog, or one that returns no
            // user, refuses the action without a further message.
            var dialog = new PasswordDialog(_config.App) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.User is null)
            {
                return false;
            }

            // A successful login sets the session user, puts the name into the incident admin
            // field and refreshes the rights-driven controls before the role is tested.
            _technicalMode = true;
            _currentUser = dialog.User;
            IncidentAdminBox.Text = _currentUser.DisplayName;
            UpdateTechnicalUi();
            UpdateCounts();
        }

        // The right is evaluated from the settings as well as the role, so role rights come from
        // configuration. If the role lacks the right, the refusal is followed by the current name
        // and role, and the user stays logged in.
        if (permission(_config.App, CurrentRole))
        {
            return true;
        }

        MessageBox.Show(this, $"{refusal} Сейчас вы вошли как {_currentUser.DisplayName} ({AccessControl.RoleLabel(CurrentRole)}).", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Enables what the current role and licence allow; the tabs follow the role's right to view the dashboard.</summary>
    private void UpdateTechnicalUi()
    {
        // Returns early while no configuration has been loaded.
        if (_config is null)
        {
            return;
        }

        var licensed = _licenseState.IsValid;
        // Viewing depends on the role alone, while operating, configuring and managing users also
        // need a valid licence.
        var canView = AccessControl.GetPermissions(_config.App, CurrentRole).CanViewDashboard;
        var canOperate = licensed && AccessControl.CanOperate(_config.App, CurrentRole);
        var canConfigure = licensed && AccessControl.CanConfigure(_config.App, CurrentRole);
        var canManageUsers = licensed && AccessControl.CanManageUsers(_config.App, CurrentRole);
        var canBrand = canConfigure && HasBrandingRights();

        TechnicalButton.Content = _currentUser is null
            ? "Войти"
            : $"Выйти: {_currentUser.DisplayName} ({AccessControl.RoleLabel(CurrentRole)})";

        foreach (var tab in MainTabs.Items.OfType<TabItem>())
        {
            // The licence and settings tabs are enabled in every case, so activation and settings
            // stay reachable.
            tab.IsEnabled = tab == LicenseTab || tab == SettingsTab || canView;
        }

        foreach (var toggle in SidebarNavPanel.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
        {
            // A sidebar toggle is disabled only when its Tag names a TabItem that is itself
            // disabled. A toggle without a string Tag, or whose Tag finds no tab, stays enabled.
            toggle.IsEnabled = toggle.Tag is not string tabName || FindName(tabName) is not TabItem tab || tab.IsEnabled;
        }

        // If the tab in view has just become disabled, the view moves to the licence tab, which is
        // always enabled.
        if (MainTabs.SelectedItem is TabItem { IsEnabled: false })
        {
            MainTabs.SelectedItem = LicenseTab;
        }

        foreach (var control in new Control[]
                 {
                     InstallationNameBox, InstallationModeBox, CloudApiUrlBox, CloudHeartbeatIntervalBox, CloudSyncEnabledBox,
                     ExportConfigButton, ImportButton, BackupConfigButton, ValidateConfigButton, RollbackConfigButton, ImportCsvButton,
                     DefaultIntervalBox, WarningAfterBox, CriticalAfterBox, RecoveryAfterBox, RetentionDaysBox,
                     ThemeBox, DensityBox, UiFontSizeBox, WebPanelEnabledBox, WebPanelPortBox, UpdateCheckEnabledBox, UpdateCheckUrlBox,
                     SoundEnabledBox, AutostartBox,
                     TelegramEnabledBox, TelegramTokenBox, TelegramChatBox, DiscordEnabledBox, DiscordWebhookBox, DiscordPublicKeyBox,
                     EmailEnabledBox, EmailHostBox, EmailPortBox, EmailSslBox, EmailFromBox, EmailToBox, EmailUserBox, EmailPasswordBox,
                     WebhookEnabledBox, WebhookUrlBox, WebhookSecretBox, MaxEnabledBox, MaxApiUrlBox, MaxChatBox, MaxTokenBox
                 })
        {
            control.IsEnabled = canConfigure;
        }

        foreach (var button in _notificationTestButtons)
        {
            button.IsEnabled = canConfigure;
        }

        foreach (var control in new Control[] { BrandNameBox, BrandSubtitleBox, BrandLogoButton, BrandAvatarButton, BrandResetButton })
        {
            control.IsEnabled = canBrand;
        }

        AddUserButton.IsEnabled = canManageUsers;
        EditUserButton.IsEnabled = canManageUsers;
        DeleteUserButton.IsEnabled = canManageUsers;
        RolePermissionsGrid.IsReadOnly = !canManageUsers;
        // Saving is allowed with either configure rights or user-management rights.
        SaveSettingsButton.IsEnabled = canConfigure || canManageUsers;

        var template = DeviceTemplatesGrid.SelectedItem as DeviceTemplate;
        CreateDeviceFromTemplateButton.IsEnabled = canConfigure && template is not null;
        EditTemplateButton.IsEnabled = canConfigure && template is not null;
        // Built-in templates can be used and edited but not deleted.
        DeleteTemplateButton.IsEnabled = canConfigure && template is { IsBuiltIn: false };
        SaveTemplateFromDeviceButton.IsEnabled = canConfigure && DevicesGrid.SelectedItem is DeviceRuntimeState;

        var treeSelected = NetworkTree.SelectedItem is NetworkTreeNode;
        // Opening a tree node needs only a selection; editing it, adding a child and maintenance
        // also need rights.
        OpenTreeDeviceButton.IsEnabled = treeSelected;
        EditTreeDeviceButton.IsEnabled = canConfigure && treeSelected;
        AddChildTreeDeviceButton.IsEnabled = canConfigure && treeSelected;
        // Maintenance buttons need operate rights, not configure rights.
        foreach (var button in new[] { TreeMaintenanceButton, BranchMaintenance15Button, BranchMaintenance60Button, BranchMaintenanceManualButton, BranchMaintenanceOffButton })
        {
            button.IsEnabled = canOperate && treeSelected;
        }

        foreach (var button in new[] { GroupMaintenance15Button, GroupMaintenance60Button, GroupMaintenanceManualButton, GroupMaintenanceOffButton })
        {
            button.IsEnabled = canOperate;
        }

        RefreshBrandingSettingsState();
        RefreshDiscoveryUiState();
        UpdateIncidentDetailsState();
        UpdateActionToolbarState();
        UpdateSidebarNavigationState();
    }

    /// <summary>Fills the licence cards built by <see cref="BuildLicenseScreenUi"/> and shows the ones that fit the licence's state.</summary>
    private void UpdateLicenseUi()
    {
        var license = _licenseState.License;
        var settings = _config.App;
        // Offline grace requires a valid licence whose last successful server check is at least
        // the configured interval old. For example, with a 24-hour interval and a check 30 hours
        // ago it is true. No recorded check gives false.
        var offlineGrace = _licenseState.IsValid && settings.LastLicenseOnlineCheckUtc is { } lastCheck &&
                           DateTimeOffset.UtcNow - lastCheck >= TimeSpan.FromHours(settings.LicenseOnlineCheckIntervalHours);

        LicenseStatusText.Text = _licenseState.IsValid ? "Лицензия активна" : "Программа не активирована";
        LicenseDetailsText.Text = _licenseState.Message;

        // These panel fields are set by BuildLicenseScreenUi, so this method must run after it.
        _licenseActivePanel!.Visibility = _licenseState.IsValid ? Visibility.Visible : Visibility.Collapsed;
        _licenseInactivePanel!.Visibility = _licenseState.IsValid ? Visibility.Collapsed : Visibility.Visible;
        _licenseLegacyPanel!.Visibility = Visibility.Collapsed;
        // The offline panel covers two cases. A licence blocked by an unreachable server shows the
        // block message; a valid licence in offline grace shows the last check time and the grace
        // deadline.
        _licenseOfflinePanel!.Visibility = IsLicenseConnectivityBlock || offlineGrace ? Visibility.Visible : Visibility.Collapsed;
        _licenseOfflineTitleText!.Text = IsLicenseConnectivityBlock
            ? "Нет связи с сервером лицензий"
            : "Автономная работа без связи с сервером лицензий";
        _licenseOfflineDetailsText!.Text = IsLicenseConnectivityBlock
            ? _licenseState.Message
            : $"Последняя успешная проверка: {FormatLocal(settings.LastLicenseOnlineCheckUtc)}. Работа без связи разрешена до {FormatLocal(settings.LicenseGraceUntilUtc)}.";

        _licenseAccountText!.Text = string.IsNullOrWhiteSpace(settings.TrialEmail) ? "нет данных" : settings.TrialEmail;
        // A non-empty customer name from the licence takes precedence over the club name from
        // settings.
        _licenseClubText!.Text = license?.CustomerName is { Length: > 0 } customer ? customer : settings.ClubName;
        _licenseInstallationText!.Text = string.IsNullOrWhiteSpace(settings.InstallationName)
            ? settings.InstallationId
            : $"{settings.InstallationName} ({settings.InstallationId})";
        _licenseModeText!.Text = settings.InstallationMode switch
        {
            InstallationMode.Mirror => "Зеркало: только просмотр",
            InstallationMode.VpnDuplicate => "Дубль через VPN",
            _ => "Основная установка"
        };
        _licensePlanText!.Text = string.IsNullOrWhiteSpace(license?.LicenseType) ? "нет данных" : license.LicenseType;
        // With no licence this shows no data, and a licence without an expiry date shows as
        // unlimited.
        _licenseExpiresText!.Text = license is null ? "нет данных" : license.ExpiresUtc is null ? "бессрочно" : FormatLocal(license.ExpiresUtc);
        // A MaxDevices of zero or less means no limit. For example, 12 devices with MaxDevices 20
        // shows as 12 of 20.
        _licenseDeviceLimitText!.Text = license is null
            ? "нет данных"
            : license.MaxDevices > 0 ? $"{_config.Devices.Count} из {license.MaxDevices}" : $"{_config.Devices.Count}, без ограничения";
        _licenseLastServerCheckText!.Text = FormatLocal(settings.LastLicenseOnlineCheckUtc);
        _licenseOfflineGraceText!.Text = FormatLocal(settings.LicenseGraceUntilUtc);
        // Falls back to 1.0.0 when the assembly has no version.
        _licenseVersionText!.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

        // Both depend on licence validity: the web panel is started or stopped, and the
        // rights-driven controls are re-enabled or disabled.
        RefreshWebPanelServer();
        UpdateTechnicalUi();

        // A missing time shows as no data; any other is shown in local time to the minute.
        static string FormatLocal(DateTimeOffset? value) => value is null ? "нет данных" : value.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>When the licence could not be confirmed because its server is out of reach, says so at start and opens the licence screen.</summary>
    private void NotifyLicenseConnectivityBlockIfNeeded()
    {
        if (!IsLicenseConnectivityBlock)
        {
            return;
        }

        // Opens the licence tab and warns three ways: in the log, through a 10-second tray balloon
        // if the tray icon exists, and with a Windows toast.
        ShowTab(LicenseTab);
        Log.Warning("Monitoring blocked: {Message}", _licenseState.Message);
        _trayIcon?.ShowBalloonTip(10000, "RENVETRA NetWatch: нет связи с сервером лицензий", _licenseState.Message, Forms.ToolTipIcon.Warning);
        WindowsToastService.ShowInfo("RENVETRA NetWatch: нет связи с сервером лицензий", _licenseState.Message, "license-offline");
    }

    private async Task AcknowledgeIncidentFromAlertAsync(IncidentRecord incident)
    {
        // The engine test comes before the rights test, so with no engine no login dialog is
        // shown. The incident's existing admin comment is passed along unchanged.
        if (_engine is null || !EnsureOperateMode())
        {
            return;
        }

        await _engine.AcknowledgeIncidentAsync(incident, CurrentActor, incident.AdminComment);
        UpdateIncidentDetailsState();
        UpdateIncidentFiltersUi();
        UpdateCounts();
    }

    /// <summary>An alert toast clicked while the app runs: "Принял" acknowledges as the alert window does; then, as after "Открыть", the incident is shown selected.</summary>
    private void AlertToast_Activated(string action, string incidentId) => Dispatcher.InvokeAsync(async () =>
    {
        // Runs on the window's dispatcher, so the lookup and all control changes happen on the UI
        // thread. The incident is found by Id, ignoring case.
        var incident = _incidents.FirstOrDefault(item => item.Id.Equals(incidentId, StringComparison.OrdinalIgnoreCase));
        // Acknowledging still goes through the operate-rights test. The window and the incidents
        // tab open afterwards even if acknowledgement is refused or the incident is unknown.
        if (action == "ack" && incident is not null)
        {
            await AcknowledgeIncidentFromAlertAsync(incident.Incident);
        }

        ShowMainWindow();
        ShowTab(IncidentsTab);
        if (incident is null)
        {
            return;
        }

        // An incident hidden by the current filter is made visible by switching the filter to
        // Resolved or Active, whichever matches its state, so the grid can select it.
        if (!_incidentsView.Contains(incident))
        {
            _incidentFilter = incident.IsResolved ? "Resolved" : "Active";
            _incidentsView.Refresh();
            UpdateIncidentFiltersUi();
        }

        IncidentsGrid.SelectedItem = incident;
        IncidentsGrid.ScrollIntoView(incident);
    });

    private void ShowMainWindow()
    {
        Show();
        // A minimised window is restored to normal size before it is activated.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void ShowTab(TabItem tab)
    {
        // A disabled tab is not selected, but the sidebar and toolbar are refreshed in either
        // case.
        if (tab.IsEnabled)
        {
            MainTabs.SelectedItem = tab;
        }

        UpdateSidebarNavigationState();
        UpdateActionToolbarState();
    }

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть панель", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Проверить всё сейчас", null, async (_, _) => await ForceCheckAllAsync());
        menu.Items.Add("Пауза тревог на 15 минут", null, async (_, _) => await PauseAllAlertsFor15MinutesAsync());
        menu.Items.Add("Без звука 15 минут", null, (_, _) => MuteSoundFor15Minutes());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("О программе", null, (_, _) => ShowAbout());
        menu.Items.Add("Выход", null, (_, _) =>
        {
            // The flag is set before Close, so it is already true while the window handles its
            // closing.
            _allowExit = true;
            Close();
        });

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = GetTrayStatusIcon("start", System.Drawing.Color.Gray),
            Text = "RENVETRA NetWatch",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    /// <summary>Creates, starts or stops the local web panel by the settings; its commands run on the current engine.</summary>
    private void RefreshWebPanelServer()
    {
        // Without a valid licence, or with the panel disabled, an existing server is stopped and
        // no new one is created.
        if (!_licenseState.IsValid || !_config.App.WebPanelEnabled)
        {
            _webPanel?.Stop();
            return;
        }

        // The server is created once and reused on later calls. It receives a delegate for the
        // configuration, so it reads the current _config rather than the one in place at creation.
        _webPanel ??= new WebPanelServer(_storage, () => _config)
        {
            CommandHandler = (request, cancellationToken) => _engine is null
                ? Task.FromResult(NotificationCommandResult.Failed("Мониторинг ещё не запущен."))
                : NotificationCommandProcessor.ExecuteAsync(request, _engine, _storage, cancellationToken)
        };
        // Start is called on every refresh. A failure is logged and shown in a 5-second tray
        // balloon rather than thrown.
        try
        {
            _webPanel.Start();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Web panel failed to start on port {Port}", _config.App.WebPanelPort);
            _trayIcon?.ShowBalloonTip(5000, "RENVETRA NetWatch", $"Веб-панель не запущена на порту {_config.App.WebPanelPort}: {ex.Message}", Forms.ToolTipIcon.Warning);
        }
    }
}
