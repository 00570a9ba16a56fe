/*
 * Turns start with Windows on or off by writing or deleting one value under the current user's Run
 * key; that value launches this executable with --minimized.
 */
using Microsoft.Win32;

namespace TelsaRel.App.Services;

/// <summary>Starting with Windows, minimised, through the user's Run key.</summary>
public sealed class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RENVETRA NetWatch";

    private static string Command => $"\"{Environment.ProcessPath}\" --minimized";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Reports enabled only if the stored command equals the current executable's command,
        // ignoring case. An entry pointing at another path counts as off.
        return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            key.SetValue(ValueName, Command);
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
