namespace TelsaRel.App.Models;

public sealed class AppConfig
{
    public AppSettings App { get; set; } = new();
    public DiscoverySettings Discovery { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public List<DeviceConfig> Devices { get; set; } = [];
    public List<DeviceTemplate> DeviceTemplates { get; set; } = [];
}

public enum InstallationMode
{
    Primary,
    Mirror,
    VpnDuplicate
}

public sealed class AppSettings
{
    /// <summary>
    /// Sent as ClubName in every activation request.
    /// </summary>
    public string ClubName { get; set; } = "RENVETRA";
    public string ClubId { get; set; } = "";
    public int CheckIntervalDefaultSec { get; set; } = 10;
    public int LogRetentionDays { get; set; } = 180;
    public int MaxParallelChecks { get; set; } = 24;
    public int WarningAfter { get; set; } = 2;
    public int CriticalAfter { get; set; } = 4;
    public int RecoveryAfter { get; set; } = 2;
    public List<int> RepeatAlertMinutes { get; set; } = [5, 15, 30];
    public string TechnicalPassword { get; set; } = "admin";
    public List<UserAccount> Users { get; set; } = [];
    public List<RolePermissionConfig> RolePermissions { get; set; } = [];

    public string UiTheme { get; set; } = "Light";
    public string UiDensity { get; set; } = "Comfortable";
    public double UiFontSize { get; set; } = 13;
    public string BrandDisplayName { get; set; } = "";
    public string BrandSubtitle { get; set; } = "";
    public string BrandLogoPath { get; set; } = "";
    public string BrandAvatarPath { get; set; } = "";
    public bool WebPanelEnabled { get; set; }
    public int WebPanelPort { get; set; } = 8765;
    public bool UpdateCheckEnabled { get; set; }
    public string UpdateCheckUrl { get; set; } = "";

    public string ConfigId { get; set; } = "";
    public int ConfigFormatVersion { get; set; } = 4;
    public int ConfigRevisionNumber { get; set; } = 1;
    public DateTimeOffset ConfigUpdatedAtUtc { get; set; }
    public string ConfigUpdatedBy { get; set; } = "system";
    public string ConfigComment { get; set; } = "";
    public string ConfigChecksum { get; set; } = "";
    public string ConfigSourceInstallationId { get; set; } = "";

    public string InstallationId { get; set; } = "";
    public string InstallationName { get; set; } = "";
    public InstallationMode InstallationMode { get; set; }
    public string InstallationTokenProtected { get; set; } = "";
    public bool CloudSyncEnabled { get; set; }
    public string CloudApiUrl { get; set; } = "";
    public int CloudHeartbeatIntervalSec { get; set; } = 60;
    public string CloudLastUploadedChecksum { get; set; } = "";
    public DateTimeOffset? CloudLastSyncUtc { get; set; }
    public string CloudLastError { get; set; } = "";

    /// <summary>
    /// When empty, PostAsync throws HttpRequestException, which counts as unreachable, so the
    /// offline grace rules apply.
    /// </summary>
    public string LicenseServerUrl { get; set; } = "";
    /// <summary>
    /// Hours between online checks; a forced validation ignores it.
    /// </summary>
    public int LicenseOnlineCheckIntervalHours { get; set; } = 6;
    /// <summary>
    /// Used when the server gives no grace date, and offline when no grace date is stored.
    /// </summary>
    public int LicenseOfflineGraceDays { get; set; } = 7;
    /// <summary>
    /// Null means no online check has been done yet, so the next validation checks online.
    /// </summary>
    public DateTimeOffset? LastLicenseOnlineCheckUtc { get; set; }
    /// <summary>
    /// Cleared when the server refuses the licence.
    /// </summary>
    public DateTimeOffset? LicenseGraceUntilUtc { get; set; }
    /// <summary>
    /// Written on every validation that passes the local checks. A value more than an hour ahead of
    /// the clock blocks validation.
    /// </summary>
    public DateTimeOffset? LicenseLastSeenUtc { get; set; }
    /// <summary>
    /// When empty, the licence is refused while the server is unreachable.
    /// </summary>
    public string LicenseGraceToken { get; set; } = "";
    public string TrialEmail { get; set; } = "";
    public string TrialContactName { get; set; } = "";
}

public sealed class NotificationSettings
{
    public bool SoundEnabled { get; set; } = true;
    public bool TelegramEnabled { get; set; }
    public string TelegramBotTokenProtected { get; set; } = "";
    public string TelegramChatId { get; set; } = "";
    public string TelegramApiUrl { get; set; } = "https://api.telegram.org";
    public DiscordNotificationSettings Discord { get; set; } = new();
    public EmailNotificationSettings Email { get; set; } = new();
    public WebhookNotificationSettings Webhook { get; set; } = new();
    public MaxNotificationSettings Max { get; set; } = new();
}

public sealed class DiscordNotificationSettings
{
    public bool Enabled { get; set; }
    public string WebhookUrlProtected { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public sealed class EmailNotificationSettings
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
}

public sealed class WebhookNotificationSettings
{
    public bool Enabled { get; set; }
    public string UrlProtected { get; set; } = "";
    public string SecretProtected { get; set; } = "";
}

public sealed class MaxNotificationSettings
{
    public bool Enabled { get; set; }
    public string ApiUrl { get; set; } = "";
    public string ChatId { get; set; } = "";
    public string TokenProtected { get; set; } = "";
}
