using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.Tests;

public sealed class ConfigFileServiceTests
{
    [Fact]
    public void Normalize_RepairsIdsFillsCheckDefaultsAddsTemplatesAndAdmin()
    {
        var config = new AppConfig
        {
            App = new AppSettings { CheckIntervalDefaultSec = 20, WarningAfter = 3, CriticalAfter = 6, RecoveryAfter = 5, TechnicalPassword = "tech" },
            Devices =
            [
                new DeviceConfig { Id = "pc", Host = "10.0.0.5", Checks = [new CheckConfig { Type = CheckType.Tcp, IntervalSec = 0, TimeoutMs = 0, WarningAfter = 0, FailThreshold = 0, RecoveryThreshold = 0 }] },
                new DeviceConfig { Id = "PC", Host = "10.0.0.6" }
            ]
        };

        ConfigFileService.Normalize(config);

        Assert.Equal("pc", config.Devices[0].Id);
        Assert.NotEqual("PC", config.Devices[1].Id);
        Assert.Equal("10.0.0.5", config.Devices[0].Name);
        Assert.Equal("Без группы", config.Devices[0].Group);
        var check = config.Devices[0].Checks[0];
        Assert.False(string.IsNullOrWhiteSpace(check.Id));
        Assert.Equal("Tcp", check.Name);
        Assert.Equal((20, 1500, 3, 6, 5), (check.IntervalSec, check.TimeoutMs, check.WarningAfter, check.FailThreshold, check.RecoveryThreshold));
        Assert.Contains(config.DeviceTemplates, template => template.Id == "tpl-router");
        var admin = Assert.Single(config.App.Users);
        Assert.Equal(("admin", UserRole.Administrator), (admin.Username, admin.Role));
        Assert.StartsWith("dpapi:", admin.PasswordProtected);
        Assert.Equal("tech", SecretProtector.Unprotect(admin.PasswordProtected));
        Assert.Equal(Enum.GetValues<UserRole>().Length, config.App.RolePermissions.Count);
    }

    [Fact]
    public void Normalize_ProtectsSecretsAndRepairsMisdecodedText()
    {
        var config = DefaultConfigFactory.Create();
        config.Notifications.TelegramBotTokenProtected = "123:abc";
        config.Devices[0].Name = "РџСЂРѕРІРµСЂРєР°";

        ConfigFileService.Normalize(config);

        Assert.StartsWith("dpapi:", config.Notifications.TelegramBotTokenProtected);
        Assert.Equal("123:abc", SecretProtector.Unprotect(config.Notifications.TelegramBotTokenProtected));
        Assert.Equal("Проверка", config.Devices[0].Name);
    }

    [Fact]
    public void TryFindDependencyCycle_FindsCycleAndPassesTree()
    {
        var tree = DefaultConfigFactory.Create();
        Assert.False(ConfigFileService.TryFindDependencyCycle(tree, out var none));
        Assert.Empty(none);

        tree.Devices[0].DependsOn = ["internet-public"];
        Assert.True(ConfigFileService.TryFindDependencyCycle(tree, out var cycle));
        Assert.Equal(cycle[0], cycle[^1], StringComparer.OrdinalIgnoreCase);
        Assert.Contains("router-main", cycle);
        Assert.Contains("internet-public", cycle);
    }
}
