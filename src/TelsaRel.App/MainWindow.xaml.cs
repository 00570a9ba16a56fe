/*
 * Code-behind for the main window. The constructor binds the window's observable collections to
 * the XAML grids, lists and tree, putting filtered ListCollectionViews in front of devices,
 * discovery results, incidents and events. It also builds the extra screens, sets up the column
 * layouts and registers the window, timer and network-change handlers. The one-time Loaded handler
 * prepares storage and configuration, validates the license, creates the notification and tray
 * objects and fills the UI. Only when the license is valid does it start the monitoring engine or
 * service mode, the periodic timers and cloud sync.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using TelsaRel.Licensing;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Forms = System.Windows.Forms;
using Grid = System.Windows.Controls.Grid;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Serilog;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// This one collection feeds two grids: DevicesGrid sees it through the filtered _devicesView,
    /// while StatsGrid is bound to it directly and so shows every device regardless of the filter.
    /// </summary>
    private readonly ObservableCollection<DeviceRuntimeState> _devices = new();
    private readonly ListCollectionView _devicesView;
    private readonly ObservableCollection<NetworkTreeNode> _networkTree = new();
    private readonly ObservableCollection<string> _groups = new();
    private readonly ObservableCollection<string> _monitoringGroups = new();
    private readonly ObservableCollection<DeviceTemplate> _deviceTemplates = new();
    private readonly ObservableCollection<DiscoveryDeviceViewModel> _discoveryDevices = new();
    private readonly ListCollectionView _discoveryDevicesView;
    private readonly ObservableCollection<UserAccount> _users = new();
    private readonly ObservableCollection<RolePermissionViewModel> _rolePermissions = new();
    private readonly ObservableCollection<IncidentViewModel> _incidents = new();
    private readonly ListCollectionView _incidentsView;
    private readonly ObservableCollection<EventLogViewModel> _events = new();
    private readonly ListCollectionView _eventsView;
    private readonly ObservableCollection<string> _eventDevices = new();
    private readonly ObservableCollection<NotificationDeliveryViewModel> _deliveries = new();
    /// <summary>
    /// Notification channel cards are looked up by key, ignoring case.
    /// </summary>
    private readonly Dictionary<string, NotificationChannelUi> _notificationChannelCards = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Button> _notificationTestButtons = [];
    private readonly List<Button> _notificationConfigureButtons = [];
    private TextBlock? _notificationEmptyStateText;
    /// <summary>
    /// Incident ids compared without case; filled by SeedToastIncidents once incidents are first
    /// loaded during startup.
    /// </summary>
    private readonly HashSet<string> _toastIncidentIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConfigFileService _configFileService = new();
    private readonly NetworkCheckRunner _runner = new();
    private readonly NetworkAdapterDiscoveryService _networkAdapterDiscoveryService = new();
    private readonly AutostartService _autostartService = new();
    private readonly LicenseService _licenseService = new();
    private readonly UpdateCheckService _updateCheckService = new();
    private readonly CloudSyncService _cloudSyncService = new();
    private readonly DispatcherTimer _statsTimer = new();
    private readonly DispatcherTimer _cloudTimer = new();
    private readonly DispatcherTimer _discoveryAutoScanTimer = new();
    /// <summary>
    /// Tray icons are kept as System.Drawing.Icon objects; the user32 DestroyIcon import below is
    /// the Win32 call that frees a native icon handle.
    /// </summary>
    private readonly Dictionary<string, System.Drawing.Icon> _trayStatusIcons = new();

    /// <summary>
    /// These null-forgiving fields are assigned only in MainWindow_Loaded, so code running before
    /// startup finishes must not touch them; the timers that read them are started from Loaded
    /// after they exist.
    /// </summary>
    private SqliteStorage _storage = null!;
    private AppConfig _config = null!;
    private MonitoringEngine _engine = null!;
    private NotificationService _notificationService = null!;
    private NotificationDispatcher _notificationDispatcher = null!;
    private WebPanelServer? _webPanel;
    private Forms.NotifyIcon? _trayIcon;
    private DateTimeOffset? _soundMutedUntilUtc;
    private bool _serviceMode;
    private bool _technicalMode;
    private bool _allowExit;
    /// <summary>
    /// Set before the first await in MainWindow_Loaded so a repeated Loaded event does not run
    /// startup twice.
    /// </summary>
    private bool _initialized;
    private bool _loadingSettingsUi;
    private bool _cloudSyncInProgress;
    private double _clubMapZoom = 1d;
    private int _latencyChartVersion;
    private string _incidentFilter = "Active";
    private bool _sidebarCollapsed;
    private CancellationTokenSource? _discoveryScanCts;
    private DateTimeOffset? _lastDiscoveryAutoScanUtc;
    private DateTimeOffset? _discoveryNetworkChangeQueuedUtc;
    private Border? _licenseActivePanel;
    private Border? _licenseInactivePanel;
    private Border? _licenseOfflinePanel;
    private Border? _licenseLegacyPanel;
    private TextBlock? _licenseAccountText;
    private TextBlock? _licenseClubText;
    private TextBlock? _licenseInstallationText;
    private TextBlock? _licenseModeText;
    private TextBlock? _licensePlanText;
    private TextBlock? _licenseExpiresText;
    private TextBlock? _licenseDeviceLimitText;
    private TextBlock? _licenseLastServerCheckText;
    private TextBlock? _licenseOfflineGraceText;
    private TextBlock? _licenseVersionText;
    private TextBlock? _licenseOfflineTitleText;
    private TextBlock? _licenseOfflineDetailsText;
    private Button? _licenseStartTrialButton;
    private Button? _licenseDeactivateButton;
    private Button? _licenseBuyButton;
    private Button? _licenseCreateAccountButton;

    private AuthenticatedUser? _currentUser;
    /// <summary>
    /// Starts as an invalid result so every license check fails until Loaded stores the real
    /// validation result.
    /// </summary>
    private LicenseValidationResult _licenseState = LicenseValidationResult.Invalid("Лицензия не проверена.");

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    public MainWindow()
    {
        // Must run first: the named XAML elements assigned below do not exist until it returns.
        InitializeComponent();
        BuildSettingsScreenUi();
        // Each view is created with its filter before it is assigned as an ItemsSource.
        _devicesView = new ListCollectionView(_devices);
        _devicesView.Filter = FilterDevice;
        _discoveryDevicesView = new ListCollectionView(_discoveryDevices);
        _discoveryDevicesView.Filter = FilterDiscoveryDevice;
        _incidentsView = new ListCollectionView(_incidents);
        _incidentsView.Filter = FilterIncident;
        _eventsView = new ListCollectionView(_events);
        _eventsView.Filter = FilterEvent;
        DevicesGrid.ItemsSource = _devicesView;
        DiscoveryResultsGrid.ItemsSource = _discoveryDevicesView;
        NetworkTree.ItemsSource = _networkTree;
        GroupMaintenanceBox.ItemsSource = _groups;
        MonitoringGroupFilterBox.ItemsSource = _monitoringGroups;
        DeviceTemplatesGrid.ItemsSource = _deviceTemplates;
        UsersGrid.ItemsSource = _users;
        RolePermissionsGrid.ItemsSource = _rolePermissions;
        IncidentsGrid.ItemsSource = _incidentsView;
        EventsGrid.ItemsSource = _eventsView;
        EventDeviceFilterBox.ItemsSource = _eventDevices;
        NotificationDeliveriesGrid.ItemsSource = _deliveries;
        // Bound to the raw collection rather than _devicesView, so the device filter does not
        // apply here.
        StatsGrid.ItemsSource = _devices;
        BuildNotificationScreenUi();
        BuildLicenseScreenUi();
        ConfigureEventGridColumns();
        ConfigureStatsGridColumns();
        ConfigureNotificationDeliveryGridColumns();
        ConfigureIncidentGridColumns();
        UpdateSidebarNavigationState();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;
        // Stats refresh every 30 seconds from storage; the timer is started only at the end of a
        // licensed startup.
        _statsTimer.Interval = TimeSpan.FromSeconds(30);
        _statsTimer.Tick += async (_, _) =>
        {
            await RefreshUiFromStorageAsync();
        };
        // The cloud timer's interval is not set here; it is started through RestartCloudTimer
        // during startup.
        _cloudTimer.Tick += async (_, _) => await RunCloudSyncOnceAsync();
        // Once a minute EvaluateDiscoveryAutoScanAsync decides whether a discovery scan is due.
        _discoveryAutoScanTimer.Interval = TimeSpan.FromMinutes(1);
        _discoveryAutoScanTimer.Tick += async (_, _) => await EvaluateDiscoveryAutoScanAsync();
        // NetworkChange raises this event on a background thread, not on the WPF dispatcher
        // thread.
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
    }

    /// <summary>
    /// An async void event handler, so the outer try/catch is the only place its failures are
    /// handled.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            AppPaths.Ensure();
            // The startup backup is made before the database is opened or the config is rewritten.
            BackupService.CreateStartupBackup();
            _storage = new SqliteStorage(AppPaths.DatabasePath);
            await _storage.InitializeAsync();
            // Falls back to the factory defaults when storage holds no config.
            _config = await _storage.LoadConfigAsync() ?? DefaultConfigFactory.Create();
            // The config is normalized before the theme is applied and before it is saved, so the
            // stored copy is the normalized one.
            ConfigFileService.Normalize(_config);
            ThemeManager.Apply(_config.App);
            await _storage.SaveConfigAsync(_config);
            await _storage.CleanupAsync(_config.App.LogRetentionDays);
            // Validation receives _config.App, and the config is saved again right after it.
            var licenseState = await _licenseService.ValidateInstalledLicenseAsync(_config.App);
            _licenseState = licenseState;
            await _storage.SaveConfigAsync(_config);
            await EnsureConfigVersionHistoryAsync();
            // Both notification objects get `() => _config` rather than the object itself, so they
            // read whatever config the field holds at call time. The dispatcher is created first
            // because the service takes it as an argument.
            _notificationDispatcher = new NotificationDispatcher(() => _config, _storage);
            _notificationService = new NotificationService(() => _config, AcknowledgeIncidentFromAlertAsync, ShowMainWindow, _notificationDispatcher, IsSoundAllowed);
            WindowsToastService.AlertActivated += AlertToast_Activated;
            CreateTrayIcon();
            // Tray attachment is skipped when no tray icon was created.
            if (_trayIcon is not null)
            {
                _notificationService.AttachTray(_trayIcon);
            }

            LoadSettingsIntoUi();
            LoadLicenseIntoUi();
            await LoadRecentEventsAsync();
            await RefreshNotificationDeliveriesAsync();
            await RefreshDiscoveryResultsAsync();
            RestartDiscoveryAutoScanTimer();
            // Example: with a valid license and the monitor service running, _serviceMode is true
            // and RebuildEngineAsync(false) is called. With a valid license and no service it is
            // false and RebuildEngineAsync(true) is called. With an invalid license no engine is
            // built, _engine stays null and the license tab is shown.
            _serviceMode = _licenseState.IsValid && WindowsServiceState.IsMonitorServiceRunning();
            if (_licenseState.IsValid)
            {
                await RebuildEngineAsync(!_serviceMode);
            }
            else
            {
                MainTabs.SelectedItem = LicenseTab;
            }
            await RefreshIncidentsAsync();
            // Runs after RefreshIncidentsAsync so the seed uses the incidents just loaded.
            SeedToastIncidents();
            await RefreshUptimeAsync();

            if (_serviceMode)
            {
                // In service mode the latest samples are read from storage and applied to the UI.
                await ApplyLatestSamplesFromStorageAsync();
            }

            // The stats timer, the cloud timer and the first cloud sync all run only for a valid
            // license.
            if (_licenseState.IsValid)
            {
                _statsTimer.Start();
                RestartCloudTimer();
                await RunCloudSyncOnceAsync();
            }

            UpdateTechnicalUi();
            UpdateLicenseUi();
            NotifyLicenseConnectivityBlockIfNeeded();
            UpdateCounts();
            await RunStartupDiscoveryIfNeededAsync();

            // With a --minimized argument (any case), the window hides only after startup has
            // fully finished.
            if (Environment.GetCommandLineArgs().Any(arg => arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
            {
                Hide();
            }
        }
        catch (Exception ex)
        {
            // On any startup exception the error is logged and shown. _initialized stays true, so
            // startup is not retried and services may be left partly created.
            Log.Fatal(ex, "Failed to initialize application");
            MessageBox.Show(this, ex.Message, "RENVETRA NetWatch: ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
