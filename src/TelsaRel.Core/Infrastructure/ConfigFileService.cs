/*
 * Loads and saves the app configuration as JSON and repairs it into a consistent state. Import
 * reads the file, deserializes it and runs Normalize. Export writes the serialized config as it
 * stands, without normalizing it. Normalize fills in missing sections, fixes blank or duplicate
 * ids, clamps numeric settings into allowed ranges and protects the secret fields. It also ensures
 * built-in device templates, discovery profiles, an enabled administrator and one permission entry
 * per role. TryFindDependencyCycle normalizes first and then walks the devices' DependsOn links
 * depth-first to report the first cycle it finds.
 */
using System.Security.Cryptography;
using System.IO;
using TelsaRel.App.Models;

namespace TelsaRel.App.Infrastructure;

public sealed class ConfigFileService
{
    /// <summary>
    /// Used by NormalizeLicenseServerUrl when the stored license server URL is blank or is one of
    /// two local loopback addresses.
    /// </summary>
    private const string DefaultLicenseServerUrl = "https://license.example";

    /// <summary>
    /// Serializes once and writes the same JSON twice: to the chosen path and to
    /// AppPaths.LastExportPath. The second write happens only if the first succeeds.
    /// </summary>
    public async Task ExportAsync(AppConfig config, string path, CancellationToken cancellationToken = default)
    {
        var json = JsonConfigSerializer.Serialize(config);
        await File.WriteAllTextAsync(path, json, cancellationToken);
        await File.WriteAllTextAsync(AppPaths.LastExportPath, json, cancellationToken);
    }

    /// <summary>
    /// Unlike ExportAsync, the loaded config is normalized before it is returned. Callers therefore
    /// get filled sections, unique ids and clamped values, not the raw file content.
    /// </summary>
    public async Task<AppConfig> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(path, cancellationToken);
        var config = JsonConfigSerializer.Deserialize(json);
        Normalize(config);
        return config;
    }

    /// <summary>
    /// The config is mutated in place. Order matters: the containers are created first because
    /// every later step dereferences them. App settings are normalized before templates and devices
    /// because check defaults read CheckIntervalDefaultSec, WarningAfter, CriticalAfter and
    /// RecoveryAfter from config.App.
    /// </summary>
    public static void Normalize(AppConfig config)
    {
        config.App ??= new AppSettings();
        config.Discovery ??= new DiscoverySettings();
        config.Notifications ??= new NotificationSettings();
        config.Notifications.Discord ??= new DiscordNotificationSettings();
        config.Notifications.Email ??= new EmailNotificationSettings();
        config.Notifications.Webhook ??= new WebhookNotificationSettings();
        config.Notifications.Max ??= new MaxNotificationSettings();
        NormalizeAppSettings(config.App);
        NormalizeDiscoverySettings(config.Discovery);
        ProtectNotificationSecrets(config.Notifications);
        config.Devices ??= new List<DeviceConfig>();
        config.DeviceTemplates ??= new List<DeviceTemplate>();
        NormalizeDeviceTemplates(config);
        // Ids are compared without regard to case. The first device with a given id keeps it, and
        // any later blank id or case-insensitive duplicate gets a fresh 32-hex-digit GUID. Other
        // devices' DependsOn entries are not rewritten when that happens.
        var usedDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in config.Devices)
        {
            if (string.IsNullOrWhiteSpace(device.Id) || !usedDeviceIds.Add(device.Id))
            {
                device.Id = Guid.NewGuid().ToString("N");
                usedDeviceIds.Add(device.Id);
            }

            // Unlike template devices, a blank device name falls back to the device's Host rather
            // than a fixed label.
            device.Name = NormalizeText(device.Name, device.Host);
            device.Group = NormalizeText(device.Group, "Без группы");
            device.Type = NormalizeText(device.Type, "Другое");
            device.Description = NormalizeText(device.Description);
            device.Location = NormalizeText(device.Location);
            device.EscalationContacts = NormalizeText(device.EscalationContacts);
            device.MaintenanceBy = NormalizeText(device.MaintenanceBy);
            device.Checks ??= new List<CheckConfig>();
            // Drops blank ids and collapses case-insensitive duplicates. For example, ["a", "A", "
            // ", "b"] becomes ["a", "b"].
            device.DependsOn = (device.DependsOn ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            device.Runbook ??= new RunbookConfig();
            NormalizeRunbook(device.Runbook);

            foreach (var check in device.Checks)
            {
                if (string.IsNullOrWhiteSpace(check.Id))
                {
                    check.Id = Guid.NewGuid().ToString("N");
                }

                check.Name = NormalizeText(check.Name, check.Type.ToString());
                check.ExpectedText = NormalizeText(check.ExpectedText);

                // A non-positive interval takes the app default but never less than 5. A default
                // of 3 gives 5, and a default of 30 gives 30.
                if (check.IntervalSec <= 0)
                {
                    check.IntervalSec = Math.Max(5, config.App.CheckIntervalDefaultSec);
                }

                if (check.TimeoutMs <= 0)
                {
                    check.TimeoutMs = 1500;
                }

                // The warning, fail and recovery thresholds replace only non-positive values with
                // the app-wide counts, so an explicit positive per-check value always wins.
                if (check.WarningAfter <= 0)
                {
                    check.WarningAfter = config.App.WarningAfter;
                }

                if (check.FailThreshold <= 0)
                {
                    check.FailThreshold = config.App.CriticalAfter;
                }

                if (check.RecoveryThreshold <= 0)
                {
                    check.RecoveryThreshold = config.App.RecoveryAfter;
                }
            }
        }
    }

    /// <summary>
    /// Runs in two passes. First it appends every factory template whose id is not already present
    /// (case-insensitive), so user templates with a matching id replace the built-in one. Then it
    /// repairs ids and text on every template, including the ones just added.
    /// </summary>
    private static void NormalizeDeviceTemplates(AppConfig config)
    {
        var knownTemplateIds = new HashSet<string>(
            config.DeviceTemplates.Select(template => template.Id),
            StringComparer.OrdinalIgnoreCase);
        var defaultTemplates = DefaultConfigFactory.CreateDeviceTemplates();
        foreach (var template in defaultTemplates)
        {
            if (!knownTemplateIds.Contains(template.Id))
            {
                config.DeviceTemplates.Add(template);
                knownTemplateIds.Add(template.Id);
            }
        }

        var usedTemplateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Iterates over a snapshot of the list. Duplicate or blank ids are regenerated exactly as
        // for devices, so the first template with an id keeps it.
        foreach (var template in config.DeviceTemplates.ToList())
        {
            if (string.IsNullOrWhiteSpace(template.Id) || !usedTemplateIds.Add(template.Id))
            {
                template.Id = Guid.NewGuid().ToString("N");
                usedTemplateIds.Add(template.Id);
            }

            template.Device ??= new DeviceConfig();
            // The template name falls back to the device type, or to the device name when the type
            // is blank. This happens before NormalizeTemplateDevice fills those device fields with
            // their own fallbacks.
            var fallbackName = string.IsNullOrWhiteSpace(template.Device.Type) ? template.Device.Name : template.Device.Type;
            template.Name = NormalizeText(template.Name, fallbackName);
            template.Category = NormalizeText(template.Category, "Общее");
            template.Description = NormalizeText(template.Description);
            NormalizeTemplateDevice(config, template.Device);
        }
    }

    /// <summary>
    /// Mirrors the per-device work in Normalize, but with a fixed fallback name and a trimmed Host
    /// that is never null. Device ids here are only filled when blank and are not checked for
    /// duplicates.
    /// </summary>
    private static void NormalizeTemplateDevice(AppConfig config, DeviceConfig device)
    {
        if (string.IsNullOrWhiteSpace(device.Id))
        {
            device.Id = Guid.NewGuid().ToString("N");
        }

        device.Name = NormalizeText(device.Name, "Новое устройство");
        device.Group = NormalizeText(device.Group, "Без группы");
        device.Type = NormalizeText(device.Type, "Другое");
        device.Host = device.Host?.Trim() ?? "";
        device.Description = NormalizeText(device.Description);
        device.Location = NormalizeText(device.Location);
        device.EscalationContacts = NormalizeText(device.EscalationContacts);
        device.MaintenanceBy = NormalizeText(device.MaintenanceBy);
        device.DependsOn = (device.DependsOn ?? new List<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        device.Checks ??= new List<CheckConfig>();
        device.Runbook ??= new RunbookConfig();
        NormalizeRunbook(device.Runbook);

        foreach (var check in device.Checks)
        {
            if (string.IsNullOrWhiteSpace(check.Id))
            {
                check.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(check.Name))
            {
                check.Name = check.Type.ToString();
            }

            check.Name = NormalizeText(check.Name, check.Type.ToString());
            check.ExpectedText = NormalizeText(check.ExpectedText);

            if (check.IntervalSec <= 0)
            {
                check.IntervalSec = Math.Max(5, config.App.CheckIntervalDefaultSec);
            }

            if (check.TimeoutMs <= 0)
            {
                check.TimeoutMs = 1500;
            }

            if (check.WarningAfter <= 0)
            {
                check.WarningAfter = config.App.WarningAfter;
            }

            if (check.FailThreshold <= 0)
            {
                check.FailThreshold = config.App.CriticalAfter;
            }

            if (check.RecoveryThreshold <= 0)
            {
                check.RecoveryThreshold = config.App.RecoveryAfter;
            }
        }
    }

    /// <summary>
    /// Fixes identity, cloud, security, UI, license and user settings. Users are normalized after
    /// TechnicalPassword has been rewritten, so a created or repaired admin receives the value
    /// stored at that point.
    /// </summary>
    private static void NormalizeAppSettings(AppSettings settings)
    {
        settings.ClubName = NormalizeText(settings.ClubName, "RENVETRA");
        settings.ClubId = NormalizeCloudId(settings.ClubId, "club");
        settings.ConfigId = NormalizeCloudId(settings.ConfigId, "cfg");
        settings.ConfigFormatVersion = 4;
        // The revision number is raised to at least 1, and a default (unset) update time becomes
        // the current UTC time.
        settings.ConfigRevisionNumber = Math.Max(1, settings.ConfigRevisionNumber);
        if (settings.ConfigUpdatedAtUtc == default)
        {
            settings.ConfigUpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        settings.ConfigUpdatedBy = NormalizeText(settings.ConfigUpdatedBy, "system");
        settings.ConfigComment = NormalizeText(settings.ConfigComment);
        settings.InstallationId = NormalizeCloudId(settings.InstallationId, "inst");
        // When no source installation is recorded, the config is treated as originating from this
        // installation's own id, which was normalized just above.
        settings.ConfigSourceInstallationId = string.IsNullOrWhiteSpace(settings.ConfigSourceInstallationId)
            ? settings.InstallationId
            : settings.ConfigSourceInstallationId.Trim();
        settings.InstallationName = NormalizeText(settings.InstallationName, Environment.MachineName);
        settings.CloudApiUrl = settings.CloudApiUrl?.Trim() ?? "";
        // Zero or negative values become 60, and the result is clamped to 15–300. For example, 5
        // becomes 15 and 500 becomes 300.
        settings.CloudHeartbeatIntervalSec = Math.Clamp(
            settings.CloudHeartbeatIntervalSec <= 0 ? 60 : settings.CloudHeartbeatIntervalSec,
            15,
            300);
        settings.CloudLastUploadedChecksum = settings.CloudLastUploadedChecksum?.Trim() ?? "";
        settings.CloudLastError = NormalizeText(settings.CloudLastError);
        // If the stored token unprotects to nothing, a new one is generated: "tok_" followed by 48
        // lowercase hex characters from 24 random bytes. Either way the field is then passed
        // through SecretProtector.Protect.
        if (string.IsNullOrWhiteSpace(SecretProtector.Unprotect(settings.InstallationTokenProtected)))
        {
            settings.InstallationTokenProtected = $"tok_{Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()}";
        }
        settings.InstallationTokenProtected = SecretProtector.Protect(settings.InstallationTokenProtected);
        settings.TechnicalPassword = SecretProtector.Protect(string.IsNullOrWhiteSpace(settings.TechnicalPassword) ? "admin" : settings.TechnicalPassword);
        settings.BrandDisplayName = NormalizeText(settings.BrandDisplayName);
        settings.BrandSubtitle = NormalizeText(settings.BrandSubtitle);
        // Branding paths are kept only if the file exists when normalization runs. Otherwise they
        // are cleared to an empty string.
        settings.BrandLogoPath = NormalizeBrandingPath(settings.BrandLogoPath);
        settings.BrandAvatarPath = NormalizeBrandingPath(settings.BrandAvatarPath);
        // Any theme other than "Dark" (case-insensitive) becomes "Light". Any density other than
        // "Compact" or "Large" becomes "Comfortable".
        settings.UiTheme = settings.UiTheme.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        settings.UiDensity = settings.UiDensity.Equals("Compact", StringComparison.OrdinalIgnoreCase)
            ? "Compact"
            : settings.UiDensity.Equals("Large", StringComparison.OrdinalIgnoreCase) ? "Large" : "Comfortable";
        // Zero or negative sizes become 13, and others are clamped to 11–18, so 20 becomes 18.
        // Ports outside 1024–65535 fall back to 8765.
        settings.UiFontSize = Math.Clamp(settings.UiFontSize <= 0 ? 13 : settings.UiFontSize, 11, 18);
        settings.WebPanelPort = settings.WebPanelPort is >= 1024 and <= 65535 ? settings.WebPanelPort : 8765;
        settings.UpdateCheckUrl = settings.UpdateCheckUrl?.Trim() ?? "";
        settings.LicenseServerUrl = NormalizeLicenseServerUrl(settings.LicenseServerUrl);
        // The online check interval defaults to 6 hours within 1–24, and the offline grace
        // defaults to 7 days within 1–30. Values above the range are cut to the maximum.
        settings.LicenseOnlineCheckIntervalHours = Math.Clamp(
            settings.LicenseOnlineCheckIntervalHours <= 0 ? 6 : settings.LicenseOnlineCheckIntervalHours,
            1,
            24);
        settings.LicenseOfflineGraceDays = Math.Clamp(
            settings.LicenseOfflineGraceDays <= 0 ? 7 : settings.LicenseOfflineGraceDays,
            1,
            30);
        settings.TrialEmail = settings.TrialEmail?.Trim() ?? "";
        settings.TrialContactName = NormalizeText(settings.TrialContactName);
        settings.LicenseGraceToken = settings.LicenseGraceToken?.Trim() ?? "";
        NormalizeUsers(settings);
        NormalizeRolePermissions(settings);
    }

    /// <summary>
    /// A blank id gets a prefixed GUID in "N" format. For example, a blank ClubId becomes "club_"
    /// followed by 32 hex digits. A non-blank id is only trimmed.
    /// </summary>
    private static string NormalizeCloudId(string? value, string prefix)
    {
        value = value?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(value) ? $"{prefix}_{Guid.NewGuid():N}" : value;
    }

    private static void NormalizeDiscoverySettings(DiscoverySettings discovery)
    {
        // A manual scan is the safest primary workflow and therefore stays
        // available even when a club disables recurring background scans.
        discovery.ManualFastScanEnabled = true;
        discovery.ManualFullScanEnabled = true;
        // Auto scanning requires FeatureEnabled. Startup and network-change scans require both
        // FeatureEnabled and AutoScanEnabled, so turning off either one turns those off too.
        discovery.AutoScanEnabled = discovery.FeatureEnabled && discovery.AutoScanEnabled;
        discovery.ScanOnStartup = discovery.FeatureEnabled && discovery.AutoScanEnabled && discovery.ScanOnStartup;
        discovery.ScanOnNetworkChange = discovery.FeatureEnabled && discovery.AutoScanEnabled && discovery.ScanOnNetworkChange;
        // These discovery policies are forced on every normalization regardless of the stored
        // values. Devices are only suggested, scans stay on local or allowed subnets, and SNMP
        // discovery is off.
        discovery.AutoAddDevices = false;
        discovery.OnlySuggestDevices = true;
        discovery.AllowExternalNetworks = false;
        discovery.RestrictToLocalAndAllowedSubnets = true;
        // The manual profile keeps Fast or Full and falls back to Fast for any other enum value.
        // Auto scans are always set to Fast, and the schedule is Disabled whenever auto scanning
        // is off.
        discovery.ManualDefaultProfile = discovery.ManualDefaultProfile is DiscoveryScanProfile.Fast or DiscoveryScanProfile.Full
            ? discovery.ManualDefaultProfile
            : DiscoveryScanProfile.Fast;
        discovery.AutoScanProfile = DiscoveryScanProfile.Fast;
        discovery.ScheduleMode = discovery.AutoScanEnabled ? discovery.ScheduleMode : DiscoveryScheduleMode.Disabled;
        discovery.DailyScanTime = NormalizeDailyTime(discovery.DailyScanTime);
        // Each limit maps zero or negative to its default and then clamps. For example,
        // PingTimeoutMs 0 becomes 800, and 10000 becomes 5000.
        discovery.PingTimeoutMs = Math.Clamp(discovery.PingTimeoutMs <= 0 ? 800 : discovery.PingTimeoutMs, 200, 5000);
        discovery.TcpTimeoutMs = Math.Clamp(discovery.TcpTimeoutMs <= 0 ? 1000 : discovery.TcpTimeoutMs, 200, 5000);
        discovery.MaxParallelism = Math.Clamp(discovery.MaxParallelism <= 0 ? 32 : discovery.MaxParallelism, 1, 64);
        discovery.MaxAddressesPerManualScan = Math.Clamp(discovery.MaxAddressesPerManualScan <= 0 ? 512 : discovery.MaxAddressesPerManualScan, 1, 4096);
        discovery.MaxAddressesPerAutoScan = Math.Clamp(discovery.MaxAddressesPerAutoScan <= 0 ? 256 : discovery.MaxAddressesPerAutoScan, 1, 1024);
        discovery.MinFullScanIntervalMinutes = Math.Clamp(discovery.MinFullScanIntervalMinutes <= 0 ? 60 : discovery.MinFullScanIntervalMinutes, 15, 1440);
        discovery.SnmpDiscoveryEnabled = false;
        // Subnet entries are trimmed, blanks removed and case-insensitive duplicates collapsed, in
        // their original order.
        discovery.AllowedSubnets = (discovery.AllowedSubnets ?? new List<string>())
            .Select(subnet => subnet.Trim())
            .Where(subnet => !string.IsNullOrWhiteSpace(subnet))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        NormalizeDiscoveryProfiles(discovery);
    }

    /// <summary>
    /// Adds each built-in profile whose id is missing and then repairs every profile. Per-profile
    /// timeouts and parallelism fall back to the discovery-wide values already clamped in
    /// NormalizeDiscoverySettings.
    /// </summary>
    private static void NormalizeDiscoveryProfiles(DiscoverySettings discovery)
    {
        discovery.Profiles ??= new List<DiscoveryProfile>();

        var builtInProfiles = CreateBuiltInDiscoveryProfiles();
        var profileIds = new HashSet<string>(discovery.Profiles.Select(profile => profile.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var builtIn in builtInProfiles)
        {
            if (!profileIds.Contains(builtIn.Id))
            {
                discovery.Profiles.Add(builtIn);
                profileIds.Add(builtIn.Id);
            }
        }

        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in discovery.Profiles)
        {
            // The first profile with an id keeps it, and later blank ids or case-insensitive
            // duplicates get new GUIDs.
            if (string.IsNullOrWhiteSpace(profile.Id) || !usedIds.Add(profile.Id))
            {
                profile.Id = Guid.NewGuid().ToString("N");
                usedIds.Add(profile.Id);
            }

            profile.Name = NormalizeText(profile.Name, profile.Profile.ToString());
            profile.UseSnmpProbe = false;
            profile.PingTimeoutMs = Math.Clamp(profile.PingTimeoutMs <= 0 ? discovery.PingTimeoutMs : profile.PingTimeoutMs, 200, 5000);
            profile.TcpTimeoutMs = Math.Clamp(profile.TcpTimeoutMs <= 0 ? discovery.TcpTimeoutMs : profile.TcpTimeoutMs, 200, 5000);
            profile.MaxParallelism = Math.Clamp(profile.MaxParallelism <= 0 ? discovery.MaxParallelism : profile.MaxParallelism, 1, 64);
            // Ports outside 1–65535 are dropped and duplicates removed, and only the first 32 are
            // kept in their original order.
            profile.TcpPorts = (profile.TcpPorts ?? new List<int>())
                .Where(port => port > 0 && port <= 65535)
                .Distinct()
                .Take(32)
                .ToList();
        }
    }

    /// <summary>
    /// Returns new instances on every call, so adding them to a config never shares objects between
    /// configs. Their ids are the keys NormalizeDiscoveryProfiles uses to decide whether to add
    /// them.
    /// </summary>
    private static List<DiscoveryProfile> CreateBuiltInDiscoveryProfiles()
    {
        return new List<DiscoveryProfile>
        {
            new()
            {
                Id = "builtin_fast_safe",
                Name = "Быстрый безопасный поиск",
                Profile = DiscoveryScanProfile.Fast,
                IsBuiltIn = true,
                UseArp = true,
                UsePing = true,
                UseHostnameLookup = true,
                UseTcpProbe = true,
                UseHttpProbe = false,
                UseSnmpProbe = false,
                TcpPorts = [80, 443, 3389, 445, 554, 8291],
                PingTimeoutMs = 800,
                TcpTimeoutMs = 1000,
                MaxParallelism = 32
            },
            new()
            {
                Id = "builtin_full_manual",
                Name = "Полный ручной поиск",
                Profile = DiscoveryScanProfile.Full,
                IsBuiltIn = true,
                UseArp = true,
                UsePing = true,
                UseHostnameLookup = true,
                UseTcpProbe = true,
                UseHttpProbe = true,
                UseSnmpProbe = false,
                TcpPorts = [22, 23, 80, 443, 445, 554, 3389, 8080, 8443, 8291],
                PingTimeoutMs = 1000,
                TcpTimeoutMs = 1200,
                MaxParallelism = 24
            }
        };
    }

    private static string NormalizeDailyTime(string? value)
    {
        // A parseable time is rewritten as 24-hour "HH:mm", so "8:30" becomes "08:30". Anything
        // unparseable, including null, becomes "08:00".
        return TimeOnly.TryParse(value, out var parsed) ? parsed.ToString("HH:mm") : "08:00";
    }

    private static string NormalizeBrandingPath(string? path)
    {
        path = path?.Trim() ?? "";
        return File.Exists(path) ? path : "";
    }
    private static string? NormalizeLicenseServerUrl(string? value)
    {
        // The URL is trimmed. A blank value or either of the two local addresses (compared
        // case-insensitively) is replaced by the default constant, and any other value is returned
        // as given.
        var url = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url)
            || url.Equals("http://localhost:8787", StringComparison.OrdinalIgnoreCase)
            || url.Equals("http://127.0.0.1:8787", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultLicenseServerUrl;
        }

        return url;
    }

    /// <summary>
    /// Usernames have spaces removed and are then deduplicated case-insensitively. The first
    /// account keeps the name, and blank or repeated ones are removed entirely. The loop walks a
    /// copy of the list so that removing items is allowed.
    /// </summary>
    private static void NormalizeUsers(AppSettings settings)
    {
        settings.Users ??= new List<UserAccount>();
        var usernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in settings.Users.ToList())
        {
            if (string.IsNullOrWhiteSpace(user.Id))
            {
                user.Id = Guid.NewGuid().ToString("N");
            }

            user.Username = NormalizeUsername(user.Username);
            if (string.IsNullOrWhiteSpace(user.Username) || !usernames.Add(user.Username))
            {
                settings.Users.Remove(user);
                continue;
            }

            user.DisplayName = NormalizeText(user.DisplayName, user.Username);
            user.PasswordProtected = SecretProtector.Protect(user.PasswordProtected);
        }

        // An empty user list gets a single default administrator built from TechnicalPassword.
        if (settings.Users.Count == 0)
        {
            settings.Users.Add(CreateDefaultAdmin(settings.TechnicalPassword));
            return;
        }

        // Only an enabled Administrator counts. Otherwise an existing "admin" account is promoted
        // and enabled, and given the technical password if it has none. If there is no such
        // account, a new default admin is added.
        var hasAdministrator = settings.Users.Any(user => user.IsEnabled && user.Role == UserRole.Administrator);
        if (!hasAdministrator)
        {
            var admin = settings.Users.FirstOrDefault(user => user.Username.Equals("admin", StringComparison.OrdinalIgnoreCase));
            if (admin is null)
            {
                settings.Users.Add(CreateDefaultAdmin(settings.TechnicalPassword));
                return;
            }

            admin.Role = UserRole.Administrator;
            admin.IsEnabled = true;
            if (string.IsNullOrWhiteSpace(admin.PasswordProtected))
            {
                admin.PasswordProtected = SecretProtector.Protect(settings.TechnicalPassword);
            }
        }
    }

    private static UserAccount CreateDefaultAdmin(string? technicalPassword)
    {
        return new UserAccount
        {
            Username = "admin",
            DisplayName = "Администратор",
            Role = UserRole.Administrator,
            PasswordProtected = SecretProtector.Protect(technicalPassword),
            IsEnabled = true
        };
    }

    /// <summary>
    /// Rebuilds the list with exactly one entry per UserRole in enum order. For each role the first
    /// existing entry is reused and the rest are dropped. Roles with no entry get
    /// RolePermissionConfig.CreateDefault.
    /// </summary>
    private static void NormalizeRolePermissions(AppSettings settings)
    {
        settings.RolePermissions ??= new List<RolePermissionConfig>();
        var existing = settings.RolePermissions
            .GroupBy(item => item.Role)
            .ToDictionary(group => group.Key, group => group.First());
        settings.RolePermissions.Clear();
        foreach (var role in Enum.GetValues<UserRole>())
        {
            var permission = existing.GetValueOrDefault(role) ?? RolePermissionConfig.CreateDefault(role);
            permission.Role = role;
            // Every role can view the dashboard. Administrators are additionally forced to have
            // operate, configure and user-management rights, so those can never be removed from
            // administrators through the config.
            permission.CanViewDashboard = true;
            if (role == UserRole.Administrator)
            {
                permission.CanOperate = true;
                permission.CanConfigure = true;
                permission.CanManageUsers = true;
            }
            settings.RolePermissions.Add(permission);
        }
    }

    /// <summary>
    /// The title falls back to a fixed label when blank. The list fields are each passed through
    /// TextEncodingRepair.RepairList.
    /// </summary>
    private static void NormalizeRunbook(RunbookConfig runbook)
    {
        runbook.Title = NormalizeText(runbook.Title, "Проблема с устройством");
        runbook.Summary = NormalizeText(runbook.Summary);
        runbook.PossibleCauses = TextEncodingRepair.RepairList(runbook.PossibleCauses);
        runbook.Steps = TextEncodingRepair.RepairList(runbook.Steps);
        runbook.DoNot = TextEncodingRepair.RepairList(runbook.DoNot);
        runbook.Contacts = TextEncodingRepair.RepairList(runbook.Contacts);
        runbook.Links = TextEncodingRepair.RepairList(runbook.Links);
    }

    private static string? NormalizeText(string? value, string fallback = "")
    {
        // The value is repaired first and the fallback is used only when the repaired result is
        // null or whitespace. The fallback is repaired as well.
        var normalized = TextEncodingRepair.Repair(value);
        return string.IsNullOrWhiteSpace(normalized) ? TextEncodingRepair.Repair(fallback) : normalized;
    }

    private static string NormalizeUsername(string? value)
    {
        // Removes leading and trailing whitespace and every ordinary space, so " jo hn " becomes
        // "john". Null becomes an empty string.
        return value?.Trim().Replace(" ", "", StringComparison.Ordinal) ?? "";
    }

    /// <summary>
    /// Called from Normalize after the Discord, Email, Webhook and Max sections have been created,
    /// so none of them is null here.
    /// </summary>
    private static void ProtectNotificationSecrets(NotificationSettings notifications)
    {
        notifications.Discord.PublicKey = notifications.Discord.PublicKey?.Trim() ?? "";
        notifications.TelegramBotTokenProtected = SecretProtector.Protect(notifications.TelegramBotTokenProtected);
        notifications.Discord.WebhookUrlProtected = SecretProtector.Protect(notifications.Discord.WebhookUrlProtected);
        notifications.Email.PasswordProtected = SecretProtector.Protect(notifications.Email.PasswordProtected);
        notifications.Webhook.UrlProtected = SecretProtector.Protect(notifications.Webhook.UrlProtected);
        notifications.Webhook.SecretProtected = SecretProtector.Protect(notifications.Webhook.SecretProtected);
        notifications.Max.TokenProtected = SecretProtector.Protect(notifications.Max.TokenProtected);
    }

    /// <summary>
    /// Normalize runs first and mutates the config. Afterwards device ids are non-blank and unique
    /// case-insensitively, so ToDictionary with the same comparer cannot hit a duplicate key.
    /// DependsOn ids that name no device are ignored by Visit.
    /// </summary>
    public static bool TryFindDependencyCycle(AppConfig config, out List<string> cycle)
    {
        Normalize(config);
        var dependencies = config.Devices
            .Where(device => !string.IsNullOrWhiteSpace(device.Id))
            .ToDictionary(
                device => device.Id,
                device => device.DependsOn
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var path = new List<string>();
        var foundCycle = new List<string>();

        // Depth-first search with three states. "visiting" holds devices on the current path, and
        // "visited" holds finished devices that lead to no cycle. Reaching a visiting device again
        // means a back edge.
        bool Visit(string deviceId)
        {
            if (!dependencies.ContainsKey(deviceId))
            {
                return false;
            }

            if (visiting.Contains(deviceId))
            {
                // The cycle is the path from the repeated device's first occurrence, with that
                // device appended again. For example, A→B→C→A gives path [A, B, C], so the
                // reported cycle is [A, B, C, A]. A device depending on itself gives [A, A].
                var start = path.FindIndex(id => id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
                foundCycle = start >= 0
                    ? path.Skip(start).Append(deviceId).ToList()
                    : new List<string> { deviceId, deviceId };
                return true;
            }

            if (visited.Contains(deviceId))
            {
                return false;
            }

            visiting.Add(deviceId);
            path.Add(deviceId);
            foreach (var dependencyId in dependencies[deviceId])
            {
                if (Visit(dependencyId))
                {
                    return true;
                }
            }

            // These steps undo the changes made on entry, keeping path and visiting in step, and
            // mark the device finished so later roots skip it.
            visiting.Remove(deviceId);
            visited.Add(deviceId);
            path.RemoveAt(path.Count - 1);
            return false;
        }

        // Every device is tried as a root so that disconnected groups are checked too. The first
        // cycle found is returned, and cycle is set to an empty list when there is none.
        foreach (var deviceId in dependencies.Keys)
        {
            if (Visit(deviceId))
            {
                cycle = foundCycle;
                return true;
            }
        }

        cycle = [];
        return false;
    }
}
