/*
 * Builds, saves, loads and compares versioned configuration packages, each holding a deep copy of
 * an AppConfig plus metadata, a summary and a SHA-256 checksum. Export runs CreatePackage and
 * writes the JSON to disk. Import reads the text, and ReadPackage either validates it as a package
 * or, failing that, reads it as a bare AppConfig and wraps it in a new package. The checksum is
 * always computed on a clone with both checksum fields blanked, so filling those fields never
 * changes the hash. Diff lists device and check differences between two configs, and
 * MergeMissingProtectedSecrets carries installation fields and blank secrets over from an existing
 * config.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelsaRel.App.Models;

namespace TelsaRel.App.Infrastructure;

public static class ConfigPackageService
{
    /// <summary>
    /// CreatePackage works on a clone, so the caller's config is left as it was. With
    /// includeProtectedSecrets false, the written file has every stored secret blanked.
    /// </summary>
    public static async Task ExportAsync(
        AppConfig config,
        string path,
        string createdBy,
        string comment,
        bool includeProtectedSecrets,
        CancellationToken cancellationToken = default)
    {
        var package = CreatePackage(config, createdBy, comment, includeProtectedSecrets);
        var json = JsonSerializer.Serialize(package, JsonConfigSerializer.Options);
        await File.WriteAllTextAsync(path, json, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Any validation exception from ReadPackage, such as a checksum mismatch, propagates to the
    /// caller.
    /// </summary>
    public static async Task<ConfigPackage> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken);
        return ReadPackage(json);
    }

    /// <summary>
    /// Deserialization errors are swallowed here so the same text can be retried as a bare config.
    /// Text counts as a package only if it yields a non-null Config and a non-blank ConfigId.
    /// Otherwise it takes the legacy path, which keeps any secrets and computes a fresh checksum
    /// instead of checking one.
    /// </summary>
    public static ConfigPackage ReadPackage(string json)
    {
        ConfigPackage? direct = null;
        try
        {
            direct = JsonSerializer.Deserialize<ConfigPackage>(json, JsonConfigSerializer.Options);
        }
        catch
        {
            direct = null;
        }

        if (direct?.Config is not null && !string.IsNullOrWhiteSpace(direct.ConfigId))
        {
            // A failed validation throws rather than falling back to the legacy path. The check
            // runs before normalization, so the hash is compared against the data exactly as
            // stored.
            ValidatePackage(direct);
            ConfigFileService.Normalize(direct.Config);
            return direct;
        }

        var legacy = JsonConfigSerializer.Deserialize(json);
        ConfigFileService.Normalize(legacy);
        return CreatePackage(legacy, "legacy-import", "Legacy JSON import", true);
    }

    /// <summary>
    /// The clone is normalized first, and secrets are blanked before anything else is derived. As a
    /// result, the summary and checksum describe exactly what is exported.
    /// </summary>
    public static ConfigPackage CreatePackage(AppConfig config, string createdBy, string comment, bool includeProtectedSecrets)
    {
        var cloned = Clone(config);
        ConfigFileService.Normalize(cloned);
        if (!includeProtectedSecrets)
        {
            StripProtectedSecrets(cloned);
        }

        // One timestamp serves as both the config's update time and the package's creation time.
        var now = DateTimeOffset.UtcNow;
        cloned.App.ConfigFormatVersion = 4;
        cloned.App.ConfigUpdatedAtUtc = now;
        // For example, "  admin " becomes "admin", and a blank or null value becomes "system".
        cloned.App.ConfigUpdatedBy = string.IsNullOrWhiteSpace(createdBy) ? "system" : createdBy.Trim();
        cloned.App.ConfigSourceInstallationId = cloned.App.InstallationId;
        cloned.App.ConfigComment = comment?.Trim() ?? "";
        // The embedded checksum is cleared before the package is assembled. After the hash is
        // computed, the package and the config get the same value.
        cloned.App.ConfigChecksum = "";

        var package = new ConfigPackage
        {
            FormatVersion = 4,
            ConfigId = cloned.App.ConfigId,
            RevisionNumber = cloned.App.ConfigRevisionNumber,
            CreatedAtUtc = cloned.App.ConfigUpdatedAtUtc,
            CreatedBy = cloned.App.ConfigUpdatedBy,
            SourceInstallationId = cloned.App.ConfigSourceInstallationId,
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
            Comment = cloned.App.ConfigComment,
            IncludeProtectedSecrets = includeProtectedSecrets,
            Summary = CreateSummary(cloned, includeProtectedSecrets),
            Config = cloned
        };
        package.Checksum = ComputeChecksum(package);
        package.Config.App.ConfigChecksum = package.Checksum;
        return package;
    }

    /// <summary>
    /// Blanking happens on a JSON round-trip copy, so the package passed in is not modified. The
    /// result is 64 lowercase hex characters. It depends on the property order and naming of
    /// JsonConfigSerializer.Options, so changing those options or the model shape changes every
    /// checksum.
    /// </summary>
    public static string ComputeChecksum(ConfigPackage package)
    {
        var clone = ClonePackage(package);
        clone.Checksum = "";
        clone.Config.App.ConfigChecksum = "";
        var json = JsonSerializer.Serialize(clone, JsonConfigSerializer.Options);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    /// <summary>
    /// Produces the confirmation text as Russian-labelled lines. The creation time is converted to
    /// the local time zone of the running machine.
    /// </summary>
    public static string BuildPreview(ConfigPackage package)
    {
        var summary = package.Summary;
        return string.Join(Environment.NewLine,
        [
            $"Конфигурация: {package.ConfigId}",
            $"Ревизия: {package.RevisionNumber}",
            $"Создана: {package.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            $"Автор: {package.CreatedBy}",
            "",
            "Будет импортировано:",
            $"Устройств: {summary.DeviceCount}",
            $"Проверок: {summary.CheckCount}",
            $"Связей дерева: {summary.DependencyCount}",
            $"Инструкций: {summary.RunbookCount}",
            $"Шаблонов: {summary.DeviceTemplateCount}",
            $"Секреты включены: {(summary.SecretsIncluded ? "да" : "нет")}"
        ]);
    }

    /// <summary>
    /// Both configs are normalized in place, so the caller's objects are modified. Devices are
    /// matched by Id, ignoring case. ToDictionary throws if one config holds two devices whose Ids
    /// differ only by case.
    /// </summary>
    public static ConfigDiffResult Diff(AppConfig oldConfig, AppConfig newConfig)
    {
        ConfigFileService.Normalize(oldConfig);
        ConfigFileService.Normalize(newConfig);
        var result = new ConfigDiffResult();
        var oldDevices = oldConfig.Devices.ToDictionary(device => device.Id, StringComparer.OrdinalIgnoreCase);
        var newDevices = newConfig.Devices.ToDictionary(device => device.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var added in newConfig.Devices.Where(device => !oldDevices.ContainsKey(device.Id)))
        {
            result.Added.Add($"Устройство: {added.Name}");
        }

        foreach (var removed in oldConfig.Devices.Where(device => !newDevices.ContainsKey(device.Id)))
        {
            result.Removed.Add($"Устройство: {removed.Name}");
        }

        // Ids match case-insensitively, but field values are compared ordinally. Each change line
        // is labelled with the new device name.
        foreach (var changed in newConfig.Devices.Where(device => oldDevices.ContainsKey(device.Id)))
        {
            var old = oldDevices[changed.Id];
            AddChangeIfDifferent(result, changed.Name, "название", old.Name, changed.Name);
            AddChangeIfDifferent(result, changed.Name, "группа", old.Group, changed.Group);
            AddChangeIfDifferent(result, changed.Name, "тип", old.Type, changed.Type);
            AddChangeIfDifferent(result, changed.Name, "host", old.Host, changed.Host);
            AddChangeIfDifferent(result, changed.Name, "важность", old.Criticality.ToString(), changed.Criticality.ToString());
            AddChangeIfDifferent(result, changed.Name, "включено", old.IsEnabled.ToString(), changed.IsEnabled.ToString());
            // The order of dependencies matters here, but their case does not. For example, [a, b]
            // versus [B, A] counts as changed, while [a, b] versus [A, B] does not.
            if (!old.DependsOn.SequenceEqual(changed.DependsOn, StringComparer.OrdinalIgnoreCase))
            {
                result.Changed.Add($"{changed.Name}: зависимости изменены");
            }

            DiffChecks(result, old, changed);
        }

        // Templates are compared only by count. Editing a template while keeping 3 -> 3 reports
        // nothing.
        if (oldConfig.DeviceTemplates.Count != newConfig.DeviceTemplates.Count)
        {
            result.Changed.Add($"Шаблоны устройств: {oldConfig.DeviceTemplates.Count} -> {newConfig.DeviceTemplates.Count}");
        }

        return result;
    }

    /// <summary>
    /// Mutates imported. Installation, cloud, license and branding fields are copied from existing
    /// unconditionally. Secret fields are copied only when the imported value is blank, so a secret
    /// that came with the package wins. TechnicalPassword is conditional, while
    /// InstallationTokenProtected is always replaced.
    /// </summary>
    public static void MergeMissingProtectedSecrets(AppConfig imported, AppConfig existing)
    {
        imported.App.InstallationId = existing.App.InstallationId;
        imported.App.InstallationName = existing.App.InstallationName;
        imported.App.InstallationMode = existing.App.InstallationMode;
        imported.App.CloudApiUrl = existing.App.CloudApiUrl;
        imported.App.CloudSyncEnabled = existing.App.CloudSyncEnabled;
        imported.App.CloudHeartbeatIntervalSec = existing.App.CloudHeartbeatIntervalSec;
        imported.App.CloudLastUploadedChecksum = existing.App.CloudLastUploadedChecksum;
        imported.App.CloudLastSyncUtc = existing.App.CloudLastSyncUtc;
        imported.App.CloudLastError = existing.App.CloudLastError;
        if (string.IsNullOrWhiteSpace(imported.App.TechnicalPassword))
        {
            imported.App.TechnicalPassword = existing.App.TechnicalPassword;
        }
        imported.App.InstallationTokenProtected = existing.App.InstallationTokenProtected;
        imported.App.TrialEmail = existing.App.TrialEmail;
        imported.App.TrialContactName = existing.App.TrialContactName;
        imported.App.LastLicenseOnlineCheckUtc = existing.App.LastLicenseOnlineCheckUtc;
        imported.App.LicenseGraceUntilUtc = existing.App.LicenseGraceUntilUtc;
        imported.App.LicenseLastSeenUtc = existing.App.LicenseLastSeenUtc;
        imported.App.LicenseGraceToken = existing.App.LicenseGraceToken;
        imported.App.BrandLogoPath = existing.App.BrandLogoPath;
        imported.App.BrandAvatarPath = existing.App.BrandAvatarPath;

        // Existing users with a blank username are skipped. Imported users are then matched by
        // username, ignoring case. An imported user with no existing match keeps whatever password
        // it already has.
        var existingUsers = existing.App.Users
            .Where(user => !string.IsNullOrWhiteSpace(user.Username))
            .ToDictionary(user => user.Username, StringComparer.OrdinalIgnoreCase);
        foreach (var user in imported.App.Users)
        {
            if (string.IsNullOrWhiteSpace(user.PasswordProtected) && existingUsers.TryGetValue(user.Username, out var old))
            {
                user.PasswordProtected = old.PasswordProtected;
            }
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.TelegramBotTokenProtected))
        {
            imported.Notifications.TelegramBotTokenProtected = existing.Notifications.TelegramBotTokenProtected;
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.Discord.WebhookUrlProtected))
        {
            imported.Notifications.Discord.WebhookUrlProtected = existing.Notifications.Discord.WebhookUrlProtected;
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.Email.PasswordProtected))
        {
            imported.Notifications.Email.PasswordProtected = existing.Notifications.Email.PasswordProtected;
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.Webhook.UrlProtected))
        {
            imported.Notifications.Webhook.UrlProtected = existing.Notifications.Webhook.UrlProtected;
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.Webhook.SecretProtected))
        {
            imported.Notifications.Webhook.SecretProtected = existing.Notifications.Webhook.SecretProtected;
        }

        if (string.IsNullOrWhiteSpace(imported.Notifications.Max.TokenProtected))
        {
            imported.Notifications.Max.TokenProtected = existing.Notifications.Max.TokenProtected;
        }
    }

    /// <summary>
    /// Deep copy by JSON round trip with the shared options, so anything those options do not
    /// serialize is lost. A JSON "null" result falls back to a default config.
    /// </summary>
    public static AppConfig Clone(AppConfig config)
    {
        var json = JsonSerializer.Serialize(config, JsonConfigSerializer.Options);
        return JsonSerializer.Deserialize<AppConfig>(json, JsonConfigSerializer.Options) ?? DefaultConfigFactory.Create();
    }

    private static void ValidatePackage(ConfigPackage package)
    {
        // Only versions above 4 are rejected, and older format numbers are accepted as is.
        if (package.FormatVersion > 4)
        {
            throw new InvalidOperationException($"Формат конфигурации {package.FormatVersion} не поддерживается этой версией программы.");
        }

        // With a blank checksum, the package passes this step without any hash comparison.
        if (string.IsNullOrWhiteSpace(package.Checksum))
        {
            return;
        }

        var expected = ComputeChecksum(package);
        // The comparison ignores case, so an uppercase hex checksum also matches.
        if (!expected.Equals(package.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Checksum конфигурации не совпадает. Файл поврежден или изменен вручную.");
        }
    }

    /// <summary>
    /// Every field blanked here is one that MergeMissingProtectedSecrets copies back from an
    /// existing config. This lets a secret-free package be merged into a running installation.
    /// </summary>
    private static void StripProtectedSecrets(AppConfig config)
    {
        config.App.TechnicalPassword = "";
        config.App.TrialEmail = "";
        config.App.TrialContactName = "";
        config.App.LastLicenseOnlineCheckUtc = null;
        config.App.LicenseGraceUntilUtc = null;
        config.App.LicenseLastSeenUtc = null;
        config.App.LicenseGraceToken = "";
        config.App.InstallationTokenProtected = "";
        config.App.BrandLogoPath = "";
        config.App.BrandAvatarPath = "";
        foreach (var user in config.App.Users)
        {
            user.PasswordProtected = "";
        }

        config.Notifications.TelegramBotTokenProtected = "";
        config.Notifications.Discord.WebhookUrlProtected = "";
        config.Notifications.Email.PasswordProtected = "";
        config.Notifications.Webhook.UrlProtected = "";
        config.Notifications.Webhook.SecretProtected = "";
        config.Notifications.Max.TokenProtected = "";
    }

    /// <summary>
    /// For example, two devices with 3 and 2 checks give a CheckCount of 5. RunbookCount counts the
    /// devices whose Runbook is not null.
    /// </summary>
    private static ConfigPackageSummary CreateSummary(AppConfig config, bool includeProtectedSecrets)
    {
        return new ConfigPackageSummary
        {
            DeviceCount = config.Devices.Count,
            CheckCount = config.Devices.Sum(device => device.Checks.Count),
            DependencyCount = config.Devices.Sum(device => device.DependsOn.Count),
            RunbookCount = config.Devices.Count(device => device.Runbook is not null),
            DeviceTemplateCount = config.DeviceTemplates.Count,
            NotificationRuleCount = CountNotificationRules(config.Notifications),
            SecretsIncluded = includeProtectedSecrets
        };
    }

    /// <summary>
    /// Counts enabled notification channels, one per channel, so the result ranges from 0 to 5.
    /// </summary>
    private static int CountNotificationRules(NotificationSettings notifications)
    {
        var count = 0;
        if (notifications.TelegramEnabled) count++;
        if (notifications.Discord.Enabled) count++;
        if (notifications.Email.Enabled) count++;
        if (notifications.Webhook.Enabled) count++;
        if (notifications.Max.Enabled) count++;
        return count;
    }

    /// <summary>
    /// Falls back to an empty package if the JSON deserializes to null.
    /// </summary>
    private static ConfigPackage ClonePackage(ConfigPackage package)
    {
        var json = JsonSerializer.Serialize(package, JsonConfigSerializer.Options);
        return JsonSerializer.Deserialize<ConfigPackage>(json, JsonConfigSerializer.Options) ?? new ConfigPackage();
    }

    private static void AddChangeIfDifferent(ConfigDiffResult result, string deviceName, string field, string oldValue, string newValue)
    {
        // The comparison is ordinal and case-sensitive, so host "Router" -> "router" is reported.
        if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
        {
            result.Changed.Add($"{deviceName}: {field} {oldValue} -> {newValue}");
        }
    }

    /// <summary>
    /// Checks are matched by Id, ignoring case, and duplicate Ids within one device make
    /// ToDictionary throw.
    /// </summary>
    private static void DiffChecks(ConfigDiffResult result, DeviceConfig oldDevice, DeviceConfig newDevice)
    {
        var oldChecks = oldDevice.Checks.ToDictionary(check => check.Id, StringComparer.OrdinalIgnoreCase);
        var newChecks = newDevice.Checks.ToDictionary(check => check.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var added in newDevice.Checks.Where(check => !oldChecks.ContainsKey(check.Id)))
        {
            result.Added.Add($"{newDevice.Name}: проверка {added.Name}");
        }

        foreach (var removed in oldDevice.Checks.Where(check => !newChecks.ContainsKey(check.Id)))
        {
            result.Removed.Add($"{oldDevice.Name}: проверка {removed.Name}");
        }

        foreach (var changed in newDevice.Checks.Where(check => oldChecks.ContainsKey(check.Id)))
        {
            var old = oldChecks[changed.Id];
            // Any difference in serialized content marks the check as changed. Only one generic
            // line is reported per check, without naming the field.
            var oldJson = JsonSerializer.Serialize(old, JsonConfigSerializer.Options);
            var newJson = JsonSerializer.Serialize(changed, JsonConfigSerializer.Options);
            if (!oldJson.Equals(newJson, StringComparison.Ordinal))
            {
                result.Changed.Add($"{newDevice.Name}: проверка {changed.Name} изменена");
            }
        }
    }
}
