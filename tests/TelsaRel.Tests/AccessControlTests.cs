using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.Tests;

public sealed class AccessControlTests
{
    private static AppSettings Settings()
    {
        var config = DefaultConfigFactory.Create();
        config.App.TechnicalPassword = "tech-pass";
        config.App.Users =
        [
            new UserAccount { Username = "olga", DisplayName = "Ольга", Role = UserRole.Operator, PasswordProtected = "olga-pass" },
            new UserAccount { Username = "ivan", Role = UserRole.Technician, PasswordProtected = "ivan-pass", IsEnabled = false }
        ];
        ConfigFileService.Normalize(config);
        return config.App;
    }

    [Fact]
    public void Authenticate_ChecksPasswordsEnabledUsersAndTheTechnicalFallback()
    {
        var settings = Settings();
        Assert.DoesNotContain("tech-pass", settings.TechnicalPassword); // kept protected, not in plain text

        var olga = AccessControl.Authenticate(settings, " Olga ", "olga-pass");
        Assert.Equal(("olga", "Ольга", UserRole.Operator, false), (olga!.Username, olga.DisplayName, olga.Role, olga.IsTechnicalLogin));
        Assert.Null(AccessControl.Authenticate(settings, "olga", "wrong"));
        Assert.Null(AccessControl.Authenticate(settings, "ivan", "ivan-pass"));

        settings.Users.Single(user => user.Username == "admin").PasswordProtected = SecretProtector.Protect("own-pass");
        Assert.False(AccessControl.Authenticate(settings, "admin", "own-pass")!.IsTechnicalLogin);
        var admin = AccessControl.Authenticate(settings, "admin", "tech-pass");
        Assert.Equal((UserRole.Administrator, true), (admin!.Role, admin.IsTechnicalLogin));
        Assert.Null(AccessControl.Authenticate(settings, "olga", "tech-pass"));
    }

    [Fact]
    public void Permissions_FollowTheRoleUnlessConfigured()
    {
        Assert.Equal((false, false, false), (AccessControl.CanOperate(UserRole.Viewer), AccessControl.CanConfigure(UserRole.Viewer), AccessControl.CanManageUsers(UserRole.Viewer)));
        Assert.Equal((true, false, false), (AccessControl.CanOperate(UserRole.Operator), AccessControl.CanConfigure(UserRole.Operator), AccessControl.CanManageUsers(UserRole.Operator)));
        Assert.Equal((true, true, false), (AccessControl.CanOperate(UserRole.Technician), AccessControl.CanConfigure(UserRole.Technician), AccessControl.CanManageUsers(UserRole.Technician)));
        Assert.True(AccessControl.CanManageUsers(UserRole.Administrator));

        var settings = Settings();
        settings.RolePermissions.Single(item => item.Role == UserRole.Viewer).CanOperate = true;
        Assert.True(AccessControl.CanOperate(settings, UserRole.Viewer));
        Assert.False(AccessControl.CanConfigure(settings, UserRole.Viewer));
    }
}
