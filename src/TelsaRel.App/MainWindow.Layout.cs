/*
 * Builds the whole main window in code instead of markup: InitializeComponent creates every
 * control, stores most in the fields below, and attaches the Click, SelectionChanged and
 * TextChanged handlers defined in the rest of the partial class. The small static factories give
 * rows, fields, grids and buttons shared margins and layout. Eleven tab pages are appended to
 * MainTabs in a fixed order, then named and registered in a fresh NameScope so the sidebar can
 * find them by name. Finally the header, sidebar and tab area are docked into one root panel that
 * becomes the window's Content.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Primitives = System.Windows.Controls.Primitives;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every field starts as null! and gets its control only inside InitializeComponent, so code
    /// that reads these fields before that call sees null.
    /// </summary>
    internal Controls.Border BrandLogoFrame = null!;
    internal Controls.Image BrandLogoImage = null!;
    internal Controls.TextBlock BrandTitleText = null!;
    internal Controls.TextBlock ClubNameText = null!;
    internal Controls.TextBlock MonitorStatusText = null!;
    internal Controls.Button StartStopButton = null!;
    internal Controls.Button ForceCheckButton = null!;
    internal Controls.Button TechnicalButton = null!;
    internal Controls.Border BrandAvatarFrame = null!;
    internal Controls.Image BrandAvatarImage = null!;
    /// <summary>
    /// First column of the body grid, created at 248 device-independent pixels wide; the sidebar
    /// toggle code changes this width.
    /// </summary>
    internal Controls.ColumnDefinition SidebarColumn = null!;
    internal Controls.Button SidebarCollapseButton = null!;
    /// <summary>
    /// Holds one ToggleButton per tab, in the same order as the tabs; each button's Tag is the
    /// registered name of its tab.
    /// </summary>
    internal Controls.StackPanel SidebarNavPanel = null!;
    internal Controls.StackPanel KpiSummaryPanel = null!;
    internal Controls.TextBlock TotalCountText = null!;
    internal Controls.TextBlock OnlineCountText = null!;
    internal Controls.TextBlock WarningCountText = null!;
    internal Controls.TextBlock CriticalCountText = null!;
    internal Controls.TextBlock OfflineCountText = null!;
    internal Controls.TextBlock SuppressedCountText = null!;
    internal Controls.TextBlock IncidentCountText = null!;
    internal Controls.Border DeviceActionsToolbar = null!;
    internal Controls.TextBlock DeviceActionsHintText = null!;
    internal Controls.Button AddDeviceButton = null!;
    internal Controls.Button EditDeviceButton = null!;
    internal Controls.Button DeleteDeviceButton = null!;
    internal Controls.Button ForceCheckActionButton = null!;
    internal Controls.Button MaintenanceMenuButton = null!;
    internal Controls.Button MuteDeviceActionButton = null!;
    internal Controls.Button RefreshMonitoringButton = null!;
    /// <summary>
    /// Items are added in the order of the tabNames array inside InitializeComponent, and the
    /// naming loop depends on that order.
    /// </summary>
    internal Controls.TabControl MainTabs = null!;
    internal Controls.TabItem MonitoringTab = null!;
    internal Controls.ComboBox MonitoringGroupFilterBox = null!;
    internal Controls.TextBox DeviceSearchBox = null!;
    internal Controls.DataGrid DevicesGrid = null!;
    internal Controls.TextBlock MonitoringFooterUpdatedText = null!;
    internal Controls.TextBlock MonitoringFooterAutoText = null!;
    internal Controls.TextBlock MonitoringFooterServiceText = null!;
    internal Controls.TabItem DiscoveryTab = null!;
    internal Controls.TextBox DiscoverySubnetBox = null!;
    internal Controls.Button EnableDiscoveryButton = null!;
    internal Controls.Button RunDiscoveryButton = null!;
    internal Controls.Button RunFullDiscoveryButton = null!;
    internal Controls.Button CancelDiscoveryButton = null!;
    internal Controls.CheckBox DiscoveryAutoScanBox = null!;
    internal Controls.ComboBox DiscoveryScheduleBox = null!;
    internal Controls.TextBox DiscoveryDailyTimeBox = null!;
    internal Controls.CheckBox DiscoveryStartupScanBox = null!;
    internal Controls.CheckBox DiscoveryNetworkChangeScanBox = null!;
    internal Controls.CheckBox DiscoveryNotifyNewDevicesBox = null!;
    internal Controls.Button SaveDiscoverySettingsButton = null!;
    internal Controls.TextBlock DiscoveryLastScanText = null!;
    internal Controls.TextBlock DiscoverySummaryText = null!;
    internal Controls.ProgressBar DiscoveryProgressBar = null!;
    internal Controls.TextBlock DiscoveryStatusText = null!;
    internal Controls.ComboBox DiscoveryFilterBox = null!;
    internal Controls.TextBox DiscoverySearchBox = null!;
    internal Controls.DataGrid DiscoveryResultsGrid = null!;
    internal Controls.Border DiscoveryEmptyStatePanel = null!;
    internal Controls.TextBlock DiscoveryEmptyStateTitle = null!;
    internal Controls.TextBlock DiscoveryEmptyStateText = null!;
    internal Controls.TabItem DeviceTemplatesTab = null!;
    /// <summary>
    /// Bound to _deviceTemplates, with each entry shown by its Name property.
    /// </summary>
    internal Controls.ListBox DeviceTemplateCards = null!;
    internal Controls.DataGrid DeviceTemplatesGrid = null!;
    internal Controls.Button CreateDeviceFromTemplateButton = null!;
    internal Controls.Button EditTemplateButton = null!;
    internal Controls.Button SaveTemplateFromDeviceButton = null!;
    internal Controls.Button DeleteTemplateButton = null!;
    internal Controls.TabItem NetworkTreeTab = null!;
    internal Controls.ComboBox GroupMaintenanceBox = null!;
    internal Controls.Button GroupMaintenance15Button = null!;
    internal Controls.Button GroupMaintenance60Button = null!;
    internal Controls.Button GroupMaintenanceManualButton = null!;
    internal Controls.Button GroupMaintenanceOffButton = null!;
    internal Controls.TreeView NetworkTree = null!;
    internal Controls.Border NetworkTreeEmptyPanel = null!;
    internal Controls.Button OpenTreeDeviceButton = null!;
    internal Controls.Button EditTreeDeviceButton = null!;
    internal Controls.Button TreeMaintenanceButton = null!;
    internal Controls.Button AddChildTreeDeviceButton = null!;
    internal Controls.Button BranchMaintenance15Button = null!;
    internal Controls.Button BranchMaintenance60Button = null!;
    internal Controls.Button BranchMaintenanceManualButton = null!;
    internal Controls.Button BranchMaintenanceOffButton = null!;
    internal Controls.TabItem ClubMapTab = null!;
    internal Controls.ScrollViewer ClubMapScrollViewer = null!;
    internal Controls.Canvas ClubMapCanvas = null!;
    /// <summary>
    /// Set as the canvas's LayoutTransform rather than its RenderTransform, so zooming also changes
    /// the canvas's layout size and the scroll viewer's extent follows the zoom; it starts at 1:1.
    /// </summary>
    internal ScaleTransform ClubMapScaleTransform = null!;
    internal Controls.Border ClubMapEmptyStatePanel = null!;
    internal Controls.TabItem IncidentsTab = null!;
    internal Controls.Button IncidentActiveFilterButton = null!;
    internal Controls.TextBlock IncidentActiveFilterCount = null!;
    internal Controls.Button IncidentCriticalFilterButton = null!;
    internal Controls.TextBlock IncidentCriticalFilterCount = null!;
    internal Controls.Button IncidentWarningFilterButton = null!;
    internal Controls.TextBlock IncidentWarningFilterCount = null!;
    internal Controls.Button IncidentAcknowledgedFilterButton = null!;
    internal Controls.TextBlock IncidentAcknowledgedFilterCount = null!;
    internal Controls.Button IncidentResolvedFilterButton = null!;
    internal Controls.TextBlock IncidentResolvedFilterCount = null!;
    internal Controls.DataGrid IncidentsGrid = null!;
    internal Controls.Border IncidentEmptyStatePanel = null!;
    internal Controls.TextBlock IncidentEmptyStateTitle = null!;
    internal Controls.Border IncidentRestoredPanel = null!;
    internal Controls.TextBox IncidentAdminBox = null!;
    internal Controls.TextBox IncidentCommentBox = null!;
    internal Controls.Button IncidentAcknowledgeButton = null!;
    internal Controls.Button IncidentAssignButton = null!;
    internal Controls.Button IncidentMute15Button = null!;
    internal Controls.Button IncidentOpenBranchButton = null!;
    internal Controls.Button IncidentMaintenanceButton = null!;
    internal Controls.TabItem EventsTab = null!;
    internal Controls.ComboBox EventPeriodFilterBox = null!;
    internal Controls.ComboBox EventLevelFilterBox = null!;
    internal Controls.ComboBox EventDeviceFilterBox = null!;
    internal Controls.TextBox EventSearchBox = null!;
    internal Controls.DataGrid EventsGrid = null!;
    internal Controls.TabItem StatsTab = null!;
    internal Controls.TextBlock StatsUptime24Text = null!;
    internal Controls.TextBlock StatsFailures24Text = null!;
    internal Controls.TextBlock StatsAverageLatencyText = null!;
    internal Controls.TextBlock StatsWorstDeviceText = null!;
    internal Controls.ComboBox LatencyPeriodBox = null!;
    internal Controls.DataGrid StatsGrid = null!;
    internal Controls.TextBlock LatencyChartTitle = null!;
    internal Controls.Canvas LatencyChartCanvas = null!;
    internal Controls.TabItem NotificationsTab = null!;
    /// <summary>
    /// All five test buttons share TestNotification_Click and differ only by their Tag ("telegram",
    /// "discord", "email", "webhook", "max"), which the handler can read to pick the channel.
    /// </summary>
    internal Controls.Button TestTelegramButton = null!;
    internal Controls.Button TestDiscordButton = null!;
    internal Controls.Button TestEmailButton = null!;
    internal Controls.Button TestWebhookButton = null!;
    internal Controls.Button TestMaxButton = null!;
    internal Controls.DataGrid NotificationDeliveriesGrid = null!;
    internal Controls.TabItem LicenseTab = null!;
    internal Controls.TextBlock LicenseStatusText = null!;
    internal Controls.TextBlock LicenseDetailsText = null!;
    internal Controls.TextBox AccountLicenseServerUrlBox = null!;
    internal Controls.TextBox AccountLicenseEmailBox = null!;
    internal Controls.PasswordBox AccountLicensePasswordBox = null!;
    internal Controls.Button AccountLicenseLoginButton = null!;
    internal Controls.Button AccountLicenseRefreshButton = null!;
    internal Controls.TextBlock AccountLicenseStatusText = null!;
    internal Controls.TabItem SettingsTab = null!;
    internal Controls.TextBlock ConfigVersionText = null!;
    internal Controls.TextBlock ConfigAccessHintText = null!;
    internal Controls.TextBox InstallationNameBox = null!;
    internal Controls.ComboBox InstallationModeBox = null!;
    internal Controls.TextBox CloudApiUrlBox = null!;
    internal Controls.TextBox CloudHeartbeatIntervalBox = null!;
    internal Controls.CheckBox CloudSyncEnabledBox = null!;
    internal Controls.Button ExportConfigButton = null!;
    internal Controls.Button ImportButton = null!;
    internal Controls.Button BackupConfigButton = null!;
    internal Controls.Button OpenBackupsButton = null!;
    internal Controls.Button ValidateConfigButton = null!;
    internal Controls.Button RollbackConfigButton = null!;
    internal Controls.TextBox DefaultIntervalBox = null!;
    internal Controls.TextBox WarningAfterBox = null!;
    internal Controls.TextBox CriticalAfterBox = null!;
    internal Controls.TextBox RecoveryAfterBox = null!;
    internal Controls.TextBox RetentionDaysBox = null!;
    internal Controls.ComboBox ThemeBox = null!;
    internal Controls.ComboBox DensityBox = null!;
    internal Controls.TextBox UiFontSizeBox = null!;
    internal Controls.CheckBox WebPanelEnabledBox = null!;
    internal Controls.TextBox WebPanelPortBox = null!;
    internal Controls.CheckBox UpdateCheckEnabledBox = null!;
    internal Controls.TextBox UpdateCheckUrlBox = null!;
    internal Controls.CheckBox SoundEnabledBox = null!;
    internal Controls.CheckBox AutostartBox = null!;
    internal Controls.TextBox BrandNameBox = null!;
    internal Controls.TextBox BrandSubtitleBox = null!;
    internal Controls.TextBox BrandLogoPathBox = null!;
    internal Controls.Button BrandLogoButton = null!;
    internal Controls.TextBox BrandAvatarPathBox = null!;
    internal Controls.Button BrandAvatarButton = null!;
    internal Controls.TextBlock BrandLicenseText = null!;
    internal Controls.Button BrandResetButton = null!;
    internal Controls.CheckBox TelegramEnabledBox = null!;
    /// <summary>
    /// Tokens, webhook URLs, secrets and passwords use PasswordBox, whose Password property is not
    /// a dependency property, so these values must be read and written in code rather than through
    /// bindings.
    /// </summary>
    internal Controls.PasswordBox TelegramTokenBox = null!;
    internal Controls.TextBox TelegramChatBox = null!;
    internal Controls.CheckBox DiscordEnabledBox = null!;
    internal Controls.PasswordBox DiscordWebhookBox = null!;
    internal Controls.TextBox DiscordPublicKeyBox = null!;
    internal Controls.CheckBox EmailEnabledBox = null!;
    internal Controls.TextBox EmailHostBox = null!;
    internal Controls.TextBox EmailPortBox = null!;
    internal Controls.TextBox EmailFromBox = null!;
    internal Controls.TextBox EmailToBox = null!;
    internal Controls.TextBox EmailUserBox = null!;
    internal Controls.PasswordBox EmailPasswordBox = null!;
    internal Controls.CheckBox EmailSslBox = null!;
    internal Controls.CheckBox WebhookEnabledBox = null!;
    internal Controls.PasswordBox WebhookUrlBox = null!;
    internal Controls.PasswordBox WebhookSecretBox = null!;
    internal Controls.CheckBox MaxEnabledBox = null!;
    internal Controls.TextBox MaxApiUrlBox = null!;
    internal Controls.TextBox MaxChatBox = null!;
    internal Controls.PasswordBox MaxTokenBox = null!;
    internal Controls.Button SaveSettingsButton = null!;
    internal Controls.Button ImportCsvButton = null!;
    /// <summary>
    /// Created as a plain DataGrid rather than through CreateTextGrid, so AutoGenerateColumns keeps
    /// its default of true and the columns come from the bound item type.
    /// </summary>
    internal Controls.DataGrid UsersGrid = null!;
    internal Controls.Button AddUserButton = null!;
    internal Controls.Button EditUserButton = null!;
    internal Controls.Button DeleteUserButton = null!;
    internal Controls.DataGrid RolePermissionsGrid = null!;

    /// <summary>
    /// Runs top to bottom, and the order matters in three places. navigationItems, tabNames and the
    /// MainTabs.Items.Add calls are parallel, so index i must mean the same tab in all three, or
    /// the naming loop casts or names the wrong item. navigationItems[index][..1] throws on an
    /// empty label. In each DockPanel the last child added fills the remaining space, which is why
    /// MainTabs, body and the brand row are added last.
    /// </summary>
    private void InitializeComponent()
    {
        // Header
        BrandLogoImage = new Controls.Image { Width = 40, Height = 40 };
        BrandLogoFrame = new Controls.Border { Child = BrandLogoImage, Margin = new Thickness(0, 0, 12, 0) };
        BrandTitleText = new Controls.TextBlock { FontSize = 18, FontWeight = FontWeights.Bold };
        ClubNameText = new Controls.TextBlock();
        MonitorStatusText = new Controls.TextBlock();
        StartStopButton = CreateButton("Старт / стоп", StartStop_Click);
        ForceCheckButton = CreateButton("Проверить сейчас", ForceCheck_Click);
        TechnicalButton = CreateButton("Техническое", Technical_Click);
        var hideToTrayButton = CreateButton("Свернуть в трей", HideToTray_Click);
        BrandAvatarImage = new Controls.Image { Width = 32, Height = 32 };
        BrandAvatarFrame = new Controls.Border { Child = BrandAvatarImage, Margin = new Thickness(6, 0, 0, 6) };

        var header = new Controls.DockPanel { Margin = new Thickness(12) };
        var headerActions = CreateRow(StartStopButton, ForceCheckButton, TechnicalButton, hideToTrayButton, BrandAvatarFrame);
        Controls.DockPanel.SetDock(headerActions, Controls.Dock.Right);
        header.Children.Add(headerActions);
        header.Children.Add(CreateRow(BrandLogoFrame, CreateColumn(BrandTitleText, ClubNameText, MonitorStatusText)));

        // Sidebar
        SidebarColumn = new Controls.ColumnDefinition { Width = new GridLength(248) };
        SidebarCollapseButton = CreateButton("‹", ToggleSidebar_Click);
        SidebarNavPanel = new Controls.StackPanel { Margin = new Thickness(12, 8, 12, 0) };
        string[] navigationItems =
        [
            "Мониторинг", "Поиск устройств", "Шаблоны", "Сеть", "Карта клуба", "Инциденты",
            "События", "Статистика", "Уведомления", "Лицензия", "Настройки"
        ];
        string[] tabNames =
        [
            "MonitoringTab", "DiscoveryTab", "DeviceTemplatesTab", "NetworkTreeTab", "ClubMapTab", "IncidentsTab",
            "EventsTab", "StatsTab", "NotificationsTab", "LicenseTab", "SettingsTab"
        ];
        for (var index = 0; index < navigationItems.Length; index++)
        {
            var navigationButton = new Primitives.ToggleButton
            {
                // ApplySidebarCollapsedState hides the TextBlock tagged "NavLabel" and leaves the first letter
                Content = CreateRow(
                    new Controls.TextBlock { Text = navigationItems[index][..1], Margin = new Thickness(0, 0, 8, 0) },
                    new Controls.TextBlock { Text = navigationItems[index], Tag = "NavLabel" }),
                ToolTip = navigationItems[index],
                Tag = tabNames[index],
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left
            };
            navigationButton.Click += NavigateTab_Click;
            SidebarNavPanel.Children.Add(navigationButton);
        }

        // KPI summary
        TotalCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        OnlineCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        WarningCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        CriticalCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        OfflineCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        SuppressedCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        IncidentCountText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        KpiSummaryPanel = CreateRow(
            CreateField("Всего", TotalCountText),
            CreateField("В сети", OnlineCountText),
            CreateField("Предупреждения", WarningCountText),
            CreateField("Критично", CriticalCountText),
            CreateField("Не в сети", OfflineCountText),
            CreateField("Заглушено", SuppressedCountText),
            CreateField("Инциденты", IncidentCountText));

        // Device actions
        DeviceActionsHintText = new Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) };
        AddDeviceButton = CreateButton("Добавить", AddDevice_Click);
        EditDeviceButton = CreateButton("Изменить", EditDevice_Click);
        DeleteDeviceButton = CreateButton("Удалить", DeleteDevice_Click);
        ForceCheckActionButton = CreateButton("Проверить", ForceCheck_Click);
        MaintenanceMenuButton = CreateButton("Обслуживание", OpenMaintenanceMenu_Click);
        var maintenanceMenu = new Controls.ContextMenu();
        maintenanceMenu.Items.Add(CreateMenuItem("15 минут", Maintenance15_Click));
        maintenanceMenu.Items.Add(CreateMenuItem("30 минут", Maintenance30_Click));
        maintenanceMenu.Items.Add(CreateMenuItem("60 минут", Maintenance60_Click));
        maintenanceMenu.Items.Add(CreateMenuItem("До ручного завершения", MaintenanceManual_Click));
        maintenanceMenu.Items.Add(CreateMenuItem("Завершить обслуживание", MaintenanceOff_Click));
        MaintenanceMenuButton.ContextMenu = maintenanceMenu;
        MuteDeviceActionButton = CreateButton("Заглушить", MuteDevice_Click);
        RefreshMonitoringButton = CreateButton("Обновить", RefreshMonitoring_Click);
        DeviceActionsToolbar = new Controls.Border
        {
            Margin = new Thickness(0, 8, 0, 8),
            Child = CreateRow(DeviceActionsHintText, AddDeviceButton, EditDeviceButton, DeleteDeviceButton,
                ForceCheckActionButton, MaintenanceMenuButton, MuteDeviceActionButton, RefreshMonitoringButton)
        };

        MainTabs = new Controls.TabControl();
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;

        // Monitoring
        MonitoringGroupFilterBox = new Controls.ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 6, 6) };
        MonitoringGroupFilterBox.SelectionChanged += MonitoringGroupFilter_Changed;
        DeviceSearchBox = new Controls.TextBox { MinWidth = 320, Margin = new Thickness(0, 0, 6, 6) };
        DeviceSearchBox.TextChanged += DeviceSearchBox_TextChanged;
        DevicesGrid = CreateTextGrid(("Устройство", "Name"), ("Группа", "Group"), ("Тип", "Type"), ("Адрес", "Host"),
            ("Статус", "StatusText"), ("Сообщение", "StatusMessage"), ("Отклик", "LastResponseText"), ("Проверено", "LastCheckedText"));
        DevicesGrid.SelectionChanged += DevicesGrid_SelectionChanged;
        MonitoringFooterUpdatedText = new Controls.TextBlock { Margin = new Thickness(0, 0, 16, 0) };
        MonitoringFooterAutoText = new Controls.TextBlock { Margin = new Thickness(0, 0, 16, 0) };
        MonitoringFooterServiceText = new Controls.TextBlock();
        MonitoringTab = new Controls.TabItem
        {
            Header = "Мониторинг",
            Content = CreatePage(
                [CreateRow(MonitoringGroupFilterBox, DeviceSearchBox, CreateButton("×", ClearDeviceSearch_Click))],
                DevicesGrid,
                CreateRow(MonitoringFooterUpdatedText, MonitoringFooterAutoText, MonitoringFooterServiceText))
        };
        MainTabs.Items.Add(MonitoringTab);

        // Discovery
        DiscoverySubnetBox = new Controls.TextBox { MinWidth = 200, Margin = new Thickness(0, 0, 6, 6) };
        EnableDiscoveryButton = CreateButton("Включить автоскан", EnableDiscovery_Click);
        RunDiscoveryButton = CreateButton("Найти устройства", RunDiscovery_Click);
        RunFullDiscoveryButton = CreateButton("Полный скан сети", RunFullDiscovery_Click);
        CancelDiscoveryButton = CreateButton("Отмена", CancelDiscovery_Click);
        var refreshDiscoveryButton = CreateButton("Обновить", RefreshDiscovery_Click);
        DiscoveryAutoScanBox = CreateCheckBox("Автоскан");
        DiscoveryAutoScanBox.Click += (_, _) => RefreshDiscoveryUiState(); // the schedule fields follow the box
        DiscoveryScheduleBox = CreateChoiceBox(("Только вручную", "ManualOnly"), ("Каждые 15 минут", "Every15Minutes"),
            ("Каждые 30 минут", "Every30Minutes"), ("Каждый час", "Hourly"), ("Раз в день", "Daily"), ("Ежедневно в указанное время", "DailyAtTime"));
        DiscoveryDailyTimeBox = new Controls.TextBox { MinWidth = 80, Margin = new Thickness(0, 0, 6, 6) };
        DiscoveryStartupScanBox = CreateCheckBox("При запуске");
        DiscoveryNetworkChangeScanBox = CreateCheckBox("При смене сети");
        DiscoveryNotifyNewDevicesBox = CreateCheckBox("Уведомлять о новых устройствах");
        SaveDiscoverySettingsButton = CreateButton("Сохранить", SaveDiscoverySettings_Click);
        DiscoveryLastScanText = new Controls.TextBlock();
        DiscoverySummaryText = new Controls.TextBlock();
        DiscoveryProgressBar = new Controls.ProgressBar { Height = 6, Margin = new Thickness(0, 4, 0, 4) };
        DiscoveryStatusText = new Controls.TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        DiscoveryFilterBox = CreateChoiceBox(["Все", "Новые", "Известные", "Изменились", "Уже добавлены", "Игнорируются", "Пропали",
            "Неизвестные", "Роутеры", "Серверы", "Камеры", "Только с web-интерфейсом", "Только с RDP"]);
        DiscoveryFilterBox.SelectionChanged += DiscoveryFilter_Changed;
        DiscoverySearchBox = new Controls.TextBox { MinWidth = 320, Margin = new Thickness(0, 0, 6, 6) };
        DiscoverySearchBox.TextChanged += DiscoverySearchBox_TextChanged;
        DiscoveryResultsGrid = CreateTextGrid(("IP", "IpAddress"), ("MAC", "MacAddress"), ("Имя", "Hostname"), ("Производитель", "Vendor"),
            ("Тип", "PredictedType"), ("Порты", "OpenPortsText"), ("В мониторинге", "MonitoringStatusText"), ("Виден", "LastSeenText"));
        DiscoveryResultsGrid.Columns.Add(CreateRowActionsColumn(
            ("PrimaryActionText", DiscoveryAdd_Click),
            ("=Запомнить", DiscoveryRemember_Click),
            ("IgnoreActionText", DiscoveryIgnore_Click),
            ("=Напомнить позже", DiscoveryRemindLater_Click),
            ("=Подробнее", DiscoveryDetails_Click)));
        DiscoveryEmptyStateTitle = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        DiscoveryEmptyStateText = new Controls.TextBlock { TextWrapping = TextWrapping.Wrap };
        DiscoveryEmptyStatePanel = new Controls.Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = CreateColumn(DiscoveryEmptyStateTitle, DiscoveryEmptyStateText)
        };
        DiscoveryTab = new Controls.TabItem
        {
            Header = "Поиск устройств",
            Content = CreatePage(
                [
                    CreateRow(DiscoverySubnetBox, EnableDiscoveryButton, RunDiscoveryButton, RunFullDiscoveryButton, CancelDiscoveryButton, refreshDiscoveryButton),
                    CreateRow(DiscoveryAutoScanBox, DiscoveryScheduleBox, DiscoveryDailyTimeBox, DiscoveryStartupScanBox,
                        DiscoveryNetworkChangeScanBox, DiscoveryNotifyNewDevicesBox, SaveDiscoverySettingsButton),
                    CreateColumn(DiscoveryLastScanText, DiscoverySummaryText, DiscoveryProgressBar, DiscoveryStatusText),
                    CreateRow(DiscoveryFilterBox, DiscoverySearchBox, CreateButton("×", ClearDiscoverySearch_Click))
                ],
                CreateOverlay(DiscoveryResultsGrid, DiscoveryEmptyStatePanel))
        };
        MainTabs.Items.Add(DiscoveryTab);

        // Device templates
        DeviceTemplateCards = new Controls.ListBox { MaxHeight = 200, Margin = new Thickness(0, 0, 0, 8), ItemsSource = _deviceTemplates, DisplayMemberPath = "Name" };
        DeviceTemplateCards.SelectionChanged += DeviceTemplateCards_SelectionChanged;
        DeviceTemplatesGrid = CreateTextGrid(("Шаблон", "Name"), ("Категория", "Category"), ("Описание", "Description"));
        DeviceTemplatesGrid.SelectionChanged += DeviceTemplatesGrid_SelectionChanged;
        CreateDeviceFromTemplateButton = CreateButton("Создать устройство", CreateDeviceFromTemplate_Click);
        EditTemplateButton = CreateButton("Изменить", EditTemplate_Click);
        SaveTemplateFromDeviceButton = CreateButton("Шаблон из устройства", SaveTemplateFromDevice_Click);
        DeleteTemplateButton = CreateButton("Удалить", DeleteTemplate_Click);
        DeviceTemplatesTab = new Controls.TabItem
        {
            Header = "Шаблоны",
            Content = CreatePage(
                [DeviceTemplateCards],
                DeviceTemplatesGrid,
                CreateRow(CreateDeviceFromTemplateButton, EditTemplateButton, SaveTemplateFromDeviceButton, DeleteTemplateButton))
        };
        MainTabs.Items.Add(DeviceTemplatesTab);

        // Network tree
        GroupMaintenanceBox = new Controls.ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 6, 6) };
        GroupMaintenance15Button = CreateButton("15 минут", GroupMaintenance15_Click);
        GroupMaintenance60Button = CreateButton("60 минут", GroupMaintenance60_Click);
        GroupMaintenanceManualButton = CreateButton("Вручную", GroupMaintenanceManual_Click);
        GroupMaintenanceOffButton = CreateButton("Завершить", GroupMaintenanceOff_Click);
        NetworkTree = new Controls.TreeView { ItemTemplate = CreateNetworkTreeTemplate() };
        NetworkTree.SelectedItemChanged += NetworkTree_SelectedItemChanged;
        NetworkTreeEmptyPanel = new Controls.Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Controls.TextBlock { Text = "Дерево устройств пусто" }
        };
        OpenTreeDeviceButton = CreateButton("Открыть", OpenTreeDevice_Click);
        EditTreeDeviceButton = CreateButton("Изменить", EditTreeDevice_Click);
        TreeMaintenanceButton = CreateButton("Обслуживание", BranchMaintenance15_Click);
        AddChildTreeDeviceButton = CreateButton("Добавить вложенное", AddChildTreeDevice_Click);
        BranchMaintenance15Button = CreateButton("Ветка: 15 минут", BranchMaintenance15_Click);
        BranchMaintenance60Button = CreateButton("Ветка: 60 минут", BranchMaintenance60_Click);
        BranchMaintenanceManualButton = CreateButton("Ветка: вручную", BranchMaintenanceManual_Click);
        BranchMaintenanceOffButton = CreateButton("Ветка: завершить", BranchMaintenanceOff_Click);
        NetworkTreeTab = new Controls.TabItem
        {
            Header = "Сеть",
            Content = CreatePage(
                [CreateRow(GroupMaintenanceBox, GroupMaintenance15Button, GroupMaintenance60Button, GroupMaintenanceManualButton, GroupMaintenanceOffButton)],
                CreateOverlay(NetworkTree, NetworkTreeEmptyPanel),
                CreateColumn(
                    CreateRow(OpenTreeDeviceButton, EditTreeDeviceButton, TreeMaintenanceButton, AddChildTreeDeviceButton),
                    CreateRow(BranchMaintenance15Button, BranchMaintenance60Button, BranchMaintenanceManualButton, BranchMaintenanceOffButton)))
        };
        MainTabs.Items.Add(NetworkTreeTab);

        // Club map
        ClubMapScaleTransform = new ScaleTransform(1, 1);
        ClubMapCanvas = new Controls.Canvas { LayoutTransform = ClubMapScaleTransform };
        ClubMapScrollViewer = new Controls.ScrollViewer
        {
            HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
            Content = ClubMapCanvas
        };
        ClubMapEmptyStatePanel = new Controls.Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Controls.TextBlock { Text = "На карте пока нет устройств" }
        };
        ClubMapTab = new Controls.TabItem
        {
            Header = "Карта клуба",
            Content = CreatePage(
                [
                    CreateRow(
                        CreateButton("−", MapZoomOut_Click),
                        CreateButton("+", MapZoomIn_Click),
                        CreateButton("100%", MapZoomReset_Click),
                        CreateButton("В начало", MapCenter_Click),
                        CreateButton("Обновить", RefreshMap_Click))
                ],
                CreateOverlay(ClubMapScrollViewer, ClubMapEmptyStatePanel))
        };
        MainTabs.Items.Add(ClubMapTab);

        // Incidents
        IncidentActiveFilterCount = new Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        IncidentActiveFilterButton = CreateFilterButton("Активные", "Active", IncidentActiveFilterCount);
        IncidentCriticalFilterCount = new Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        IncidentCriticalFilterButton = CreateFilterButton("Критичные", "Critical", IncidentCriticalFilterCount);
        IncidentWarningFilterCount = new Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        IncidentWarningFilterButton = CreateFilterButton("Предупреждения", "Warning", IncidentWarningFilterCount);
        IncidentAcknowledgedFilterCount = new Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        IncidentAcknowledgedFilterButton = CreateFilterButton("Принятые", "Acknowledged", IncidentAcknowledgedFilterCount);
        IncidentResolvedFilterCount = new Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        IncidentResolvedFilterButton = CreateFilterButton("Решённые", "Resolved", IncidentResolvedFilterCount);
        IncidentsGrid = CreateTextGrid(("Статус", "StateText"), ("Устройство", "DeviceName"), ("Корневая причина", "RootCauseDeviceName"),
            ("Затронуто", "AffectedDevicesText"), ("Проблема", "ProblemType"), ("Начало", "StartedText"), ("Длительность", "DurationText"));
        IncidentsGrid.SelectionChanged += IncidentsGrid_SelectionChanged;
        IncidentEmptyStateTitle = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        IncidentEmptyStatePanel = new Controls.Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = IncidentEmptyStateTitle
        };
        IncidentRestoredPanel = new Controls.Border
        {
            Margin = new Thickness(0, 8, 0, 8),
            Child = new Controls.TextBlock { Text = "Связь восстановлена" }
        };
        IncidentAdminBox = new Controls.TextBox { MinWidth = 200 };
        IncidentCommentBox = new Controls.TextBox { MinWidth = 320 };
        IncidentAcknowledgeButton = CreateButton("Принять", AcknowledgeIncident_Click);
        IncidentAssignButton = CreateButton("Назначить", AssignIncident_Click);
        IncidentMute15Button = CreateButton("Заглушить на 15 минут", MuteIncident15_Click);
        IncidentOpenBranchButton = CreateButton("Открыть ветку", OpenIncidentBranch_Click);
        IncidentMaintenanceButton = CreateButton("Обслуживание", IncidentMaintenance_Click);
        IncidentsTab = new Controls.TabItem
        {
            Header = "Инциденты",
            Content = CreatePage(
                [CreateRow(IncidentActiveFilterButton, IncidentCriticalFilterButton, IncidentWarningFilterButton, IncidentAcknowledgedFilterButton, IncidentResolvedFilterButton)],
                CreateOverlay(IncidentsGrid, IncidentEmptyStatePanel),
                CreateColumn(
                    IncidentRestoredPanel,
                    CreateRow(CreateField("Администратор", IncidentAdminBox), CreateField("Комментарий", IncidentCommentBox)),
                    CreateRow(IncidentAcknowledgeButton, IncidentAssignButton, IncidentMute15Button, IncidentOpenBranchButton, IncidentMaintenanceButton)))
        };
        MainTabs.Items.Add(IncidentsTab);

        // Events
        EventPeriodFilterBox = CreateChoiceBox(("24 часа", "24h"), ("Сегодня", "Today"), ("Неделя", "Week"), ("Месяц", "Month"));
        EventPeriodFilterBox.SelectionChanged += EventFilter_Changed;
        EventLevelFilterBox = CreateChoiceBox(("Все уровни", "All"), ("Информация", "Info"), ("Предупреждения", "Warning"),
            ("Критичные", "Critical"), ("Восстановление", "Recovery"), ("Ошибки", "Error"));
        EventLevelFilterBox.SelectionChanged += EventFilter_Changed;
        EventDeviceFilterBox = new Controls.ComboBox { MinWidth = 180, Margin = new Thickness(0, 0, 6, 6) };
        EventDeviceFilterBox.SelectionChanged += EventFilter_Changed;
        EventSearchBox = new Controls.TextBox { MinWidth = 280, Margin = new Thickness(0, 0, 6, 6) };
        EventSearchBox.TextChanged += EventSearchBox_TextChanged;
        EventsGrid = CreateTextGrid(("Время", "TimestampText"), ("Уровень", "Level"), ("Устройство", "DeviceName"), ("Событие", "Message"), ("Детали", "Details"));
        EventsTab = new Controls.TabItem
        {
            Header = "События",
            Content = CreatePage(
                [
                    CreateRow(EventPeriodFilterBox, EventLevelFilterBox, EventDeviceFilterBox, EventSearchBox,
                        CreateButton("×", ClearEventSearch_Click),
                        CreateButton("Экспорт CSV", ExportEventsCsv_Click),
                        CreateButton("Экспорт JSON", ExportEventsJson_Click))
                ],
                EventsGrid)
        };
        MainTabs.Items.Add(EventsTab);

        // Statistics
        StatsUptime24Text = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        StatsFailures24Text = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        StatsAverageLatencyText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        StatsWorstDeviceText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        LatencyPeriodBox = CreateChoiceBox(("24 часа", "24h"), ("Неделя", "Week"), ("Месяц", "Month"));
        LatencyPeriodBox.SelectionChanged += LatencyPeriodBox_SelectionChanged;
        StatsGrid = CreateTextGrid(("Устройство", "Name"), ("Группа", "Group"), ("Статус", "StatusText"), ("Проверок", "TotalSamples"),
            ("Успешно", "SuccessSamples"), ("Uptime 24ч", "UptimePercent"), ("Последнее сообщение", "StatusMessage"));
        StatsGrid.SelectionChanged += StatsGrid_SelectionChanged;
        LatencyChartTitle = new Controls.TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
        LatencyChartCanvas = new Controls.Canvas { Height = 200 };
        StatsTab = new Controls.TabItem
        {
            Header = "Статистика",
            Content = CreatePage(
                [
                    CreateRow(
                        CreateField("Доступность за 24 ч", StatsUptime24Text),
                        CreateField("Сбои за 24 ч", StatsFailures24Text),
                        CreateField("Средняя задержка", StatsAverageLatencyText),
                        CreateField("Худшее устройство", StatsWorstDeviceText)),
                    CreateRow(LatencyPeriodBox,
                        CreateButton("HTML-отчёт", ExportHtmlReport_Click),
                        CreateButton("PDF-отчёт", ExportPdfReport_Click),
                        CreateButton("Экспорт CSV", ExportStatsCsv_Click),
                        CreateButton("Экспорт JSON", ExportStatsJson_Click))
                ],
                StatsGrid,
                CreateColumn(LatencyChartTitle, LatencyChartCanvas))
        };
        MainTabs.Items.Add(StatsTab);

        // Notifications
        TestTelegramButton = CreateButton("Тест Telegram", TestNotification_Click);
        TestTelegramButton.Tag = "telegram";
        TestDiscordButton = CreateButton("Тест Discord", TestNotification_Click);
        TestDiscordButton.Tag = "discord";
        TestEmailButton = CreateButton("Тест Email", TestNotification_Click);
        TestEmailButton.Tag = "email";
        TestWebhookButton = CreateButton("Тест Webhook", TestNotification_Click);
        TestWebhookButton.Tag = "webhook";
        TestMaxButton = CreateButton("Тест Max", TestNotification_Click);
        TestMaxButton.Tag = "max";
        NotificationDeliveriesGrid = CreateTextGrid(("Время", "TimestampUtc"), ("Канал", "Channel"), ("Событие", "EventType"),
            ("Адресат", "Target"), ("Результат", "Result"), ("Сообщение / ошибка", "Message"));
        NotificationsTab = new Controls.TabItem
        {
            Header = "Уведомления",
            Content = CreatePage(
                [
                    new Controls.Border
                    {
                        Child = CreateRow(TestTelegramButton, TestDiscordButton, TestEmailButton, TestWebhookButton, TestMaxButton,
                            CreateButton("Обновить", RefreshNotificationDeliveries_Click))
                    }
                ],
                CreateOverlay(NotificationDeliveriesGrid))
        };
        MainTabs.Items.Add(NotificationsTab);

        // License
        LicenseStatusText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        LicenseDetailsText = new Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        AccountLicenseServerUrlBox = new Controls.TextBox { MinWidth = 320 };
        AccountLicenseEmailBox = new Controls.TextBox { MinWidth = 320 };
        AccountLicensePasswordBox = new Controls.PasswordBox { MinWidth = 320 };
        AccountLicenseLoginButton = CreateButton("Войти", AccountLicenseLogin_Click);
        AccountLicenseRefreshButton = CreateButton("Обновить лицензию", RefreshAccountLicense_Click);
        AccountLicenseStatusText = new Controls.TextBlock { TextWrapping = TextWrapping.Wrap };
        LicenseTab = new Controls.TabItem
        {
            Header = "Лицензия",
            Content = CreateScrollPage(
                LicenseStatusText,
                LicenseDetailsText,
                CreateField("Сервер лицензий", AccountLicenseServerUrlBox),
                CreateField("Email", AccountLicenseEmailBox),
                CreateField("Пароль", AccountLicensePasswordBox),
                CreateRow(AccountLicenseLoginButton, AccountLicenseRefreshButton, CreateButton("Личный кабинет", OpenAccountCabinet_Click)),
                AccountLicenseStatusText)
        };
        MainTabs.Items.Add(LicenseTab);

        // Settings
        ConfigVersionText = new Controls.TextBlock { FontWeight = FontWeights.Bold };
        ConfigAccessHintText = new Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        InstallationNameBox = new Controls.TextBox { MinWidth = 260 };
        InstallationModeBox = new Controls.ComboBox { MinWidth = 200 };
        CloudApiUrlBox = new Controls.TextBox { MinWidth = 320 };
        CloudHeartbeatIntervalBox = new Controls.TextBox { MinWidth = 100 };
        CloudSyncEnabledBox = CreateCheckBox("Синхронизация с облаком");
        ExportConfigButton = CreateButton("Экспорт", Export_Click);
        ImportButton = CreateButton("Импорт", Import_Click);
        BackupConfigButton = CreateButton("Резервная копия", CreateConfigBackup_Click);
        OpenBackupsButton = CreateButton("Папка копий", OpenBackups_Click);
        ValidateConfigButton = CreateButton("Проверить конфигурацию", ValidateConfig_Click);
        RollbackConfigButton = CreateButton("Откатить", RollbackConfig_Click);
        DefaultIntervalBox = new Controls.TextBox { MinWidth = 100 };
        WarningAfterBox = new Controls.TextBox { MinWidth = 100 };
        CriticalAfterBox = new Controls.TextBox { MinWidth = 100 };
        RecoveryAfterBox = new Controls.TextBox { MinWidth = 100 };
        RetentionDaysBox = new Controls.TextBox { MinWidth = 100 };
        ThemeBox = new Controls.ComboBox { MinWidth = 160 };
        DensityBox = new Controls.ComboBox { MinWidth = 160 };
        UiFontSizeBox = new Controls.TextBox { MinWidth = 100 };
        WebPanelEnabledBox = CreateCheckBox("Веб-панель");
        WebPanelPortBox = new Controls.TextBox { MinWidth = 100 };
        UpdateCheckEnabledBox = CreateCheckBox("Проверять обновления");
        UpdateCheckUrlBox = new Controls.TextBox { MinWidth = 320 };
        SoundEnabledBox = CreateCheckBox("Звуковые оповещения");
        AutostartBox = CreateCheckBox("Запускать вместе с Windows");
        AutostartBox.Click += Autostart_Click;
        BrandNameBox = new Controls.TextBox { MinWidth = 260 };
        BrandSubtitleBox = new Controls.TextBox { MinWidth = 260 };
        BrandLogoPathBox = new Controls.TextBox { MinWidth = 320 };
        BrandLogoButton = CreateButton("Выбрать…", BrandLogo_Click);
        BrandAvatarPathBox = new Controls.TextBox { MinWidth = 320 };
        BrandAvatarButton = CreateButton("Выбрать…", BrandAvatar_Click);
        BrandLicenseText = new Controls.TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        BrandResetButton = CreateButton("Сбросить оформление", BrandReset_Click);
        TelegramEnabledBox = CreateCheckBox("Telegram");
        TelegramTokenBox = new Controls.PasswordBox { MinWidth = 320 };
        TelegramChatBox = new Controls.TextBox { MinWidth = 200 };
        DiscordEnabledBox = CreateCheckBox("Discord");
        DiscordWebhookBox = new Controls.PasswordBox { MinWidth = 320 };
        DiscordPublicKeyBox = new Controls.TextBox { MinWidth = 320 };
        EmailEnabledBox = CreateCheckBox("Email");
        EmailHostBox = new Controls.TextBox { MinWidth = 220 };
        EmailPortBox = new Controls.TextBox { MinWidth = 80 };
        EmailFromBox = new Controls.TextBox { MinWidth = 220 };
        EmailToBox = new Controls.TextBox { MinWidth = 220 };
        EmailUserBox = new Controls.TextBox { MinWidth = 220 };
        EmailPasswordBox = new Controls.PasswordBox { MinWidth = 220 };
        EmailSslBox = CreateCheckBox("SSL");
        WebhookEnabledBox = CreateCheckBox("Webhook");
        WebhookUrlBox = new Controls.PasswordBox { MinWidth = 320 };
        WebhookSecretBox = new Controls.PasswordBox { MinWidth = 320 };
        MaxEnabledBox = CreateCheckBox("Max");
        MaxApiUrlBox = new Controls.TextBox { MinWidth = 320 };
        MaxChatBox = new Controls.TextBox { MinWidth = 200 };
        MaxTokenBox = new Controls.PasswordBox { MinWidth = 320 };
        SaveSettingsButton = CreateButton("Сохранить настройки", SaveSettings_Click);
        ImportCsvButton = CreateButton("Импорт CSV", ImportCsv_Click);
        UsersGrid = new Controls.DataGrid { MinHeight = 160 };
        AddUserButton = CreateButton("Добавить пользователя", AddUser_Click);
        EditUserButton = CreateButton("Изменить", EditUser_Click);
        DeleteUserButton = CreateButton("Удалить", DeleteUser_Click);
        RolePermissionsGrid = new Controls.DataGrid { MinHeight = 160 };
        SettingsTab = new Controls.TabItem
        {
            Header = "Настройки",
            Content = CreateScrollPage(
                ConfigVersionText,
                ConfigAccessHintText,
                CreateRow(CreateField("Название установки", InstallationNameBox), CreateField("Режим", InstallationModeBox)),
                CreateRow(CreateField("Облачный API", CloudApiUrlBox), CreateField("Интервал heartbeat, с", CloudHeartbeatIntervalBox)),
                CloudSyncEnabledBox,
                CreateRow(ExportConfigButton, ImportButton, BackupConfigButton, OpenBackupsButton, ValidateConfigButton, RollbackConfigButton),
                CreateRow(
                    CreateField("Интервал проверки, с", DefaultIntervalBox),
                    CreateField("Предупреждение после", WarningAfterBox),
                    CreateField("Критично после", CriticalAfterBox),
                    CreateField("Восстановление после", RecoveryAfterBox),
                    CreateField("Хранить историю, дней", RetentionDaysBox)),
                CreateRow(CreateField("Тема", ThemeBox), CreateField("Плотность", DensityBox), CreateField("Размер шрифта", UiFontSizeBox)),
                WebPanelEnabledBox,
                CreateField("Порт веб-панели", WebPanelPortBox),
                UpdateCheckEnabledBox,
                CreateField("URL обновлений", UpdateCheckUrlBox),
                SoundEnabledBox,
                AutostartBox,
                CreateRow(CreateField("Название", BrandNameBox), CreateField("Подзаголовок", BrandSubtitleBox)),
                CreateRow(CreateField("Логотип", BrandLogoPathBox), BrandLogoButton),
                CreateRow(CreateField("Аватар", BrandAvatarPathBox), BrandAvatarButton),
                BrandLicenseText,
                BrandResetButton,
                TelegramEnabledBox,
                CreateRow(CreateField("Токен бота", TelegramTokenBox), CreateField("Chat ID", TelegramChatBox)),
                DiscordEnabledBox,
                CreateRow(CreateField("Webhook URL", DiscordWebhookBox), CreateField("Public key", DiscordPublicKeyBox)),
                EmailEnabledBox,
                CreateRow(CreateField("SMTP-сервер", EmailHostBox), CreateField("Порт", EmailPortBox)),
                CreateRow(CreateField("Отправитель", EmailFromBox), CreateField("Получатель", EmailToBox)),
                CreateRow(CreateField("Логин", EmailUserBox), CreateField("Пароль", EmailPasswordBox)),
                EmailSslBox,
                WebhookEnabledBox,
                CreateRow(CreateField("URL", WebhookUrlBox), CreateField("Секрет", WebhookSecretBox)),
                MaxEnabledBox,
                CreateRow(CreateField("API URL", MaxApiUrlBox), CreateField("Chat ID", MaxChatBox), CreateField("Токен", MaxTokenBox)),
                CreateRow(SaveSettingsButton, ImportCsvButton, CreateButton("Проверить обновления", CheckUpdates_Click)),
                UsersGrid,
                CreateRow(AddUserButton, EditUserButton, DeleteUserButton),
                RolePermissionsGrid)
        };
        MainTabs.Items.Add(SettingsTab);

        // Tab names: the sidebar and the links in the screens find tabs by them
        NameScope.SetNameScope(this, new NameScope());
        for (var index = 0; index < tabNames.Length; index++)
        {
            var tab = (Controls.TabItem)MainTabs.Items[index];
            tab.Name = tabNames[index];
            RegisterName(tab.Name, tab);
        }

        // Layout
        var content = new Controls.DockPanel { Margin = new Thickness(0, 0, 12, 12) };
        Controls.DockPanel.SetDock(KpiSummaryPanel, Controls.Dock.Top);
        content.Children.Add(KpiSummaryPanel);
        Controls.DockPanel.SetDock(DeviceActionsToolbar, Controls.Dock.Top);
        content.Children.Add(DeviceActionsToolbar);
        content.Children.Add(MainTabs);

        var body = new Controls.Grid();
        body.ColumnDefinitions.Add(SidebarColumn);
        body.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(CreateColumn(SidebarCollapseButton, SidebarNavPanel));
        Controls.Grid.SetColumn(content, 1);
        body.Children.Add(content);

        var root = new Controls.DockPanel();
        Controls.DockPanel.SetDock(header, Controls.Dock.Top);
        root.Children.Add(header);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>
    /// Creates a new button with its handler already attached; the 6-pixel right and bottom margin
    /// spaces buttons inside rows.
    /// </summary>
    private static Controls.Button CreateButton(string content, RoutedEventHandler handler)
    {
        var button = new Controls.Button
        {
            Content = content,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        // Each call subscribes exactly once, so a button built here fires its handler once per
        // click.
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Builds an incident filter button whose Tag holds the filter key, for example "Critical", for
    /// IncidentFilter_Click to read.
    /// </summary>
    private Controls.Button CreateFilterButton(string label, string tag, Controls.TextBlock countText)
    {
        var button = CreateButton(label, IncidentFilter_Click);
        button.Tag = tag;
        // Replaces the plain string content set by CreateButton with the label followed by
        // countText. countText becomes a child here, so each count TextBlock can be passed in only
        // once, because a WPF element may have only one parent.
        button.Content = CreateRow(new Controls.TextBlock { Text = label }, countText);
        return button;
    }

    private static Controls.MenuItem CreateMenuItem(string header, RoutedEventHandler handler)
    {
        var item = new Controls.MenuItem { Header = header };
        item.Click += handler;
        return item;
    }

    /// <summary>
    /// Every choice box is given the same width and margin, and its first item is preselected.
    /// </summary>
    private Controls.ComboBox CreateChoiceBox(params (string Label, string Value)[] items)
    {
        var comboBox = CreateSettingsComboBox(items);
        comboBox.MinWidth = 160;
        comboBox.Margin = new Thickness(0, 0, 6, 6);
        // The callers attach SelectionChanged only after this method returns, so this initial
        // selection does not run their handlers.
        comboBox.SelectedIndex = 0;
        return comboBox;
    }

    /// <summary>
    /// Uses each label as its own value as well, so "Все" becomes ("Все", "Все"), and handlers
    /// compare against the visible text.
    /// </summary>
    private Controls.ComboBox CreateChoiceBox(string[] labels) =>
        CreateChoiceBox(labels.Select(label => (label, label)).ToArray());

    /// <summary>
    /// Read-only, single-selection grid with only the listed columns, because AutoGenerateColumns
    /// is off. Each path is resolved against the row item when it is displayed, so a path the item
    /// type does not have leaves that column blank.
    /// </summary>
    private static Controls.DataGrid CreateTextGrid(params (string Header, string Path)[] columns)
    {
        var grid = new Controls.DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = Controls.DataGridSelectionMode.Single
        };
        foreach (var (header, path) in columns)
        {
            // OneWay binding: the grid shows item values but never writes back to them.
            grid.Columns.Add(new Controls.DataGridTextColumn { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay } });
        }

        return grid;
    }

    /// <summary>Buttons in each row whose Tag is the row's item; a label starting with "=" is literal, otherwise it is a property path.</summary>
    private static Controls.DataGridTemplateColumn CreateRowActionsColumn(params (string Label, RoutedEventHandler Click)[] actions)
    {
        // Uses FrameworkElementFactory instead of live controls, because a cell template has to
        // create a fresh button panel for every row the grid shows.
        var panel = new FrameworkElementFactory(typeof(Controls.StackPanel));
        panel.SetValue(Controls.StackPanel.OrientationProperty, Controls.Orientation.Horizontal);
        foreach (var (label, click) in actions)
        {
            var button = new FrameworkElementFactory(typeof(Controls.Button));
            // "=Запомнить" shows the literal text "Запомнить"; "PrimaryActionText" binds the
            // button text to that property of the row item, so it can change from row to row.
            if (label.StartsWith('='))
            {
                button.SetValue(Controls.ContentControl.ContentProperty, label[1..]);
            }
            else
            {
                button.SetBinding(Controls.ContentControl.ContentProperty, new Binding(label));
            }

            // An empty Binding passes the row's DataContext, which is the item itself, into Tag,
            // so a click handler can read the affected row from the sender's Tag.
            button.SetBinding(FrameworkElement.TagProperty, new Binding());
            button.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            // Registered on the factory, so every button it creates, in every row, gets this
            // handler.
            button.AddHandler(Primitives.ButtonBase.ClickEvent, click);
            panel.AppendChild(button);
        }

        // The template column is returned to the caller, which appends it after the text columns,
        // so the actions appear last.
        return new Controls.DataGridTemplateColumn { Header = "Действия", CellTemplate = new DataTemplate { VisualTree = panel } };
    }

    /// <summary>
    /// Each tree item must expose State.Name, State.StatusText and Children.
    /// HierarchicalDataTemplate reuses this template at every level through Children, so the tree
    /// can be any depth.
    /// </summary>
    private static HierarchicalDataTemplate CreateNetworkTreeTemplate()
    {
        var row = new FrameworkElementFactory(typeof(Controls.StackPanel));
        row.SetValue(Controls.StackPanel.OrientationProperty, Controls.Orientation.Horizontal);
        var name = new FrameworkElementFactory(typeof(Controls.TextBlock));
        // Bound two levels deep through State; an item whose State is null shows an empty name
        // instead of throwing.
        name.SetBinding(Controls.TextBlock.TextProperty, new Binding("State.Name"));
        name.SetValue(Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var status = new FrameworkElementFactory(typeof(Controls.TextBlock));
        // The StringFormat adds the separator: a StatusText of "X" is shown as " · X" right after
        // the bold name.
        status.SetBinding(Controls.TextBlock.TextProperty, new Binding("State.StatusText") { StringFormat = " · {0}" });
        row.AppendChild(name);
        row.AppendChild(status);
        // ItemsSource binds to Children, and this is what makes the template hierarchical.
        return new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = row };
    }

    private static Controls.CheckBox CreateCheckBox(string content)
    {
        return new Controls.CheckBox
        {
            Content = content,
            Margin = new Thickness(0, 0, 12, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Lays the children out left to right in argument order, with a 4-pixel gap under the row.
    /// Passing an element that already has a parent makes WPF throw, so each control may appear in
    /// only one row, column or field.
    /// </summary>
    private static Controls.StackPanel CreateRow(params UIElement[] children)
    {
        var panel = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // Each child is added as given; a null entry in children would fail here.
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Vertical counterpart of CreateRow, with no margin of its own.
    /// </summary>
    private static Controls.StackPanel CreateColumn(params UIElement[] children)
    {
        var panel = new Controls.StackPanel { Orientation = Controls.Orientation.Vertical };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Places a caption above the input, with a 12-pixel right margin that separates fields placed
    /// side by side in a row.
    /// </summary>
    private static Controls.StackPanel CreateField(string label, UIElement input)
    {
        var panel = new Controls.StackPanel { Margin = new Thickness(0, 0, 12, 8) };
        panel.Children.Add(new Controls.TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 2) });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// A Grid without rows or columns puts every child into the same cell, so later children draw
    /// over earlier ones; an empty-state panel passed after a grid lies on top of it, centered.
    /// </summary>
    private static Controls.Grid CreateOverlay(params UIElement[] children)
    {
        var grid = new Controls.Grid();
        foreach (var child in children)
            grid.Children.Add(child);
        return grid;
    }

    /// <summary>
    /// Docks each element in top to the top in array order, docks bottom to the bottom, and lets
    /// fill take what is left. On the Monitoring page, for example, the filter row sits on top, the
    /// footer row at the bottom, and DevicesGrid fills the middle.
    /// </summary>
    private static Controls.DockPanel CreatePage(UIElement[] top, UIElement fill, UIElement? bottom = null)
    {
        var page = new Controls.DockPanel { Margin = new Thickness(12) };
        foreach (var element in top)
        {
            Controls.DockPanel.SetDock(element, Controls.Dock.Top);
            page.Children.Add(element);
        }

        // The bottom element has to be added before fill; if it were added after, it would become
        // the last child and take the filling space instead.
        if (bottom is not null)
        {
            Controls.DockPanel.SetDock(bottom, Controls.Dock.Bottom);
            page.Children.Add(bottom);
        }

        // Added last so DockPanel's LastChildFill gives it all remaining space.
        page.Children.Add(fill);
        return page;
    }

    /// <summary>
    /// Used for the long License and Settings pages: the children are stacked in one column, and a
    /// vertical scroll bar appears only when they are taller than the tab.
    /// </summary>
    private static Controls.ScrollViewer CreateScrollPage(params UIElement[] children)
    {
        var column = CreateColumn(children);
        column.Margin = new Thickness(12);
        return new Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
            Content = column
        };
    }
}
