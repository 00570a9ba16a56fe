/*
 * Maps user roles to display labels and permission flags, and checks login credentials against
 * application settings. The permission checks that take settings use a role's configured entry
 * when one exists and otherwise the defaults from RolePermissionConfig.CreateDefault. Authenticate
 * tries enabled configured users first, then falls back to a technical administrator password for
 * an empty name or "admin".
 */
using System;
using System.Linq;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

public static class AccessControl
{
    /// <summary>
    /// Enum values without a listed label fall back to the enum member name.
    /// </summary>
    public static string RoleLabel(UserRole role) => role switch
    {
        UserRole.Viewer => "Наблюдатель",
        UserRole.Operator => "Оператор",
        UserRole.Technician => "Техник",
        UserRole.Administrator => "Администратор",
        _ => role.ToString()
    };

    /// <summary>
    /// These overloads take no settings, so configured overrides never apply to them; only the
    /// built-in defaults are used.
    /// </summary>
    public static bool CanOperate(UserRole role) => RolePermissionConfig.CreateDefault(role).CanOperate;
    public static bool CanConfigure(UserRole role) => RolePermissionConfig.CreateDefault(role).CanConfigure;
    public static bool CanManageUsers(UserRole role) => RolePermissionConfig.CreateDefault(role).CanManageUsers;

    public static bool CanOperate(AppSettings settings, UserRole role) =>
        GetPermissions(settings, role).CanOperate;

    public static bool CanConfigure(AppSettings settings, UserRole role) =>
        GetPermissions(settings, role).CanConfigure;

    public static bool CanManageUsers(AppSettings settings, UserRole role) =>
        GetPermissions(settings, role).CanManageUsers;

    /// <summary>
    /// If a role appears more than once, the first entry wins; null settings or a null list both
    /// give the default for the role.
    /// </summary>
    public static RolePermissionConfig GetPermissions(AppSettings settings, UserRole role) =>
        settings?.RolePermissions?.FirstOrDefault(item => item.Role == role)
        ?? RolePermissionConfig.CreateDefault(role);

    public static AuthenticatedUser? Authenticate(AppSettings settings, string username, string password)
    {
        // Only the name is trimmed and matched case-insensitively; the password is compared
        // exactly as given.
        var normalizedName = username.Trim();
        var user = settings.Users
            .Where(item => item.IsEnabled)
            .FirstOrDefault(item => item.Username.Equals(normalizedName, StringComparison.OrdinalIgnoreCase));

        if (user is not null)
        {
            var stored = SecretProtector.Unprotect(user.PasswordProtected);
            // A wrong password here does not return null; control falls through to the technical
            // login check.
            if (stored == password)
            {
                return new AuthenticatedUser(user.Username, user.DisplayName, user.Role, false);
            }
        }

        // For example, "  ADMIN " trims to "ADMIN" and qualifies, and so does an empty or
        // whitespace-only name.
        if (string.IsNullOrWhiteSpace(normalizedName) ||
            normalizedName.Equals("admin", StringComparison.OrdinalIgnoreCase))
        {
            var technicalPassword = SecretProtector.Unprotect(settings.TechnicalPassword);
            // An empty technical password never matches, so this path only works once one has been
            // stored.
            if (!string.IsNullOrEmpty(technicalPassword) &&
                technicalPassword == password)
            {
                // The final true flag marks the user as having signed in through the technical
                // password rather than a configured account.
                return new AuthenticatedUser("admin", "Администратор", UserRole.Administrator, true);
            }
        }

        return null;
    }
}
