using System.Text.Json;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.Tests;

public sealed class ConfigPackageServiceTests
{
    [Fact]
    public async Task ExportThenImport_GivesTheSameConfig()
    {
        var config = DefaultConfigFactory.Create();
        ConfigFileService.Normalize(config);
        var path = Path.Combine(TestData.NewDirectory(), "package.json");

        await ConfigPackageService.ExportAsync(config, path, "tech", "перед сменой роутера", includeProtectedSecrets: true);
        var package = await ConfigPackageService.ImportAsync(path);

        Assert.Equal("tech", package.CreatedBy);
        Assert.Equal(config.Devices.Count, package.Summary.DeviceCount);
        Assert.Equal(
            JsonSerializer.Serialize(config.Devices, JsonConfigSerializer.Options),
            JsonSerializer.Serialize(package.Config.Devices, JsonConfigSerializer.Options));
        Assert.Equal(config.App.Users[0].PasswordProtected, package.Config.App.Users[0].PasswordProtected);
    }

    [Fact]
    public void ReadPackage_RefusesAChangedPackage()
    {
        var package = ConfigPackageService.CreatePackage(DefaultConfigFactory.Create(), "tech", "", false);
        package.Config.Devices[0].Host = "10.9.9.9";
        var json = JsonSerializer.Serialize(package, JsonConfigSerializer.Options);

        var error = Assert.Throws<InvalidOperationException>(() => ConfigPackageService.ReadPackage(json));
        Assert.Contains("Checksum", error.Message);
    }

    [Fact]
    public void Secrets_AreStrippedUnlessAskedAndMergedBackFromTheExistingConfig()
    {
        var existing = DefaultConfigFactory.Create();
        existing.Notifications.TelegramBotTokenProtected = "123:abc";
        existing.Notifications.Max.TokenProtected = "max-token";
        ConfigFileService.Normalize(existing);

        var stripped = ConfigPackageService.CreatePackage(existing, "tech", "", includeProtectedSecrets: false);
        var kept = ConfigPackageService.CreatePackage(existing, "tech", "", includeProtectedSecrets: true);

        Assert.Equal("", stripped.Config.Notifications.TelegramBotTokenProtected);
        Assert.Equal("", stripped.Config.App.Users[0].PasswordProtected);
        Assert.False(stripped.Summary.SecretsIncluded);
        Assert.Equal(existing.Notifications.TelegramBotTokenProtected, kept.Config.Notifications.TelegramBotTokenProtected);

        ConfigPackageService.MergeMissingProtectedSecrets(stripped.Config, existing);
        Assert.Equal("123:abc", SecretProtector.Unprotect(stripped.Config.Notifications.TelegramBotTokenProtected));
        Assert.Equal("max-token", SecretProtector.Unprotect(stripped.Config.Notifications.Max.TokenProtected));
        Assert.Equal(existing.App.Users[0].PasswordProtected, stripped.Config.App.Users[0].PasswordProtected);
    }

    [Fact]
    public void Merge_KeepsTheLocalLicenceAndBrandingFieldsAfterAStrip()
    {
        var existing = DefaultConfigFactory.Create();
        existing.App.TrialEmail = "club@example.org";
        existing.App.TrialContactName = "Иван";
        existing.App.LastLicenseOnlineCheckUtc = DateTimeOffset.UtcNow.AddHours(-1);
        existing.App.LicenseGraceUntilUtc = DateTimeOffset.UtcNow.AddDays(7);
        existing.App.LicenseLastSeenUtc = DateTimeOffset.UtcNow;
        existing.App.LicenseGraceToken = "grace-token";
        existing.App.BrandLogoPath = "branding/logo.png";
        existing.App.BrandAvatarPath = "branding/avatar.png";
        ConfigFileService.Normalize(existing);

        var stripped = ConfigPackageService.CreatePackage(existing, "tech", "", includeProtectedSecrets: false);
        ConfigPackageService.MergeMissingProtectedSecrets(stripped.Config, existing);

        var app = stripped.Config.App;
        Assert.Equal(
            [existing.App.TrialEmail, existing.App.TrialContactName, existing.App.LicenseGraceToken, existing.App.BrandLogoPath, existing.App.BrandAvatarPath],
            [app.TrialEmail, app.TrialContactName, app.LicenseGraceToken, app.BrandLogoPath, app.BrandAvatarPath]);
        Assert.Equal(
            [existing.App.LastLicenseOnlineCheckUtc, existing.App.LicenseGraceUntilUtc, existing.App.LicenseLastSeenUtc],
            [app.LastLicenseOnlineCheckUtc, app.LicenseGraceUntilUtc, app.LicenseLastSeenUtc]);
    }

    [Fact]
    public void Diff_NamesAddedRemovedAndChangedDevices()
    {
        var before = DefaultConfigFactory.Create();
        var after = ConfigPackageService.Clone(before);
        after.Devices.RemoveAll(device => device.Id == "internet-public");
        after.Devices.Add(new DeviceConfig { Id = "cam-1", Name = "Камера входа", Host = "192.168.1.50" });
        after.Devices[0].Host = "192.168.1.254";

        var diff = ConfigPackageService.Diff(before, after);

        Assert.Contains("Устройство: Камера входа", diff.Added);
        Assert.Contains("Устройство: Внешний интернет", diff.Removed);
        Assert.Contains("Основной роутер: host 192.168.1.1 -> 192.168.1.254", diff.Changed);
        Assert.Equal(
            ["+ Устройство: Камера входа", "- Устройство: Внешний интернет", "* Основной роутер: host 192.168.1.1 -> 192.168.1.254"],
            diff.ToDisplayText().Split(Environment.NewLine));
        Assert.Equal("Изменений нет.", ConfigPackageService.Diff(before, ConfigPackageService.Clone(before)).ToDisplayText());
    }
}
