using System.IO;

namespace TelsaRel.App.Infrastructure;

/// <summary>
/// Data shared by the desktop app and the service: under the machine's common application data folder
/// (ProgramData on Windows), or under TELSAREL_DATA_DIR when that is set.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Read on every access. A non-empty TELSAREL_DATA_DIR moves every path below; an empty value
    /// counts as unset.
    /// </summary>
    private static string DataDirectory =>
        Environment.GetEnvironmentVariable("TELSAREL_DATA_DIR") is { Length: > 0 } directory
            ? directory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENVETRA", "NetWatch");

    public static string DatabasePath => Path.Combine(DataDirectory, "netwatch.db");
    public static string LicensePath => Path.Combine(DataDirectory, "license.lic");
    public static string LastExportPath => Path.Combine(DataDirectory, "last-export.json");
    public static string TelegramOffsetPath => Path.Combine(DataDirectory, "telegram-offset.txt");
    public static string BrandingDirectory => Path.Combine(DataDirectory, "Branding");
    public static string BackupsDirectory => Path.Combine(DataDirectory, "Backups");
    public static string LogsDirectory => Path.Combine(DataDirectory, "Logs");

    /// <summary>
    /// Creates only the data, Branding and Backups folders. Logs is not created here.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BrandingDirectory);
        Directory.CreateDirectory(BackupsDirectory);
    }
}
