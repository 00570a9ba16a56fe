namespace TelsaRel.App.Models;

public enum UserRole
{
    Viewer,
    Operator,
    Technician,
    Administrator
}

public sealed class UserAccount
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public UserRole Role { get; set; } = UserRole.Viewer;
    public string PasswordProtected { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}

public sealed class RolePermissionConfig
{
    public UserRole Role { get; set; }
    public bool CanViewDashboard { get; set; } = true;
    public bool CanOperate { get; set; }
    public bool CanConfigure { get; set; }
    public bool CanManageUsers { get; set; }

    // Viewer sees, Operator also operates, Technician also configures, Administrator also manages users.
    public static RolePermissionConfig CreateDefault(UserRole role) => new()
    {
        Role = role,
        CanViewDashboard = true,
        CanOperate = role >= UserRole.Operator,
        CanConfigure = role >= UserRole.Technician,
        CanManageUsers = role == UserRole.Administrator
    };
}

public sealed record AuthenticatedUser(string Username, string DisplayName, UserRole Role, bool IsTechnicalLogin);
