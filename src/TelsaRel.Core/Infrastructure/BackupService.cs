using System.IO;
using Microsoft.Data.Sqlite;
using Serilog;

namespace TelsaRel.App.Infrastructure;

/// <summary>
/// Copies what the product keeps — the database and the licence file — into a folder of its own under
/// <see cref="AppPaths.BackupsDirectory"/>, and returns that folder (null when there is nothing to copy yet).
/// </summary>
public static class BackupService
{
    public static string? CreateStartupBackup() => CreateBackup("startup");

    public static string? CreateBackup(string reason)
    {
        var hasDatabase = File.Exists(AppPaths.DatabasePath);
        var hasLicense = File.Exists(AppPaths.LicensePath);
        if (!hasDatabase && !hasLicense)
        {
            return null;
        }

        // The folder name is local time down to milliseconds followed by the reason. Two backups
        // in the same second still get separate folders.
        var folder = Path.Combine(AppPaths.BackupsDirectory, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}_{reason}");
        Directory.CreateDirectory(folder);
        if (hasDatabase)
        {
            // The SQLite backup API makes a consistent copy even while the app or the service writes to the database.
            using var source = Open(AppPaths.DatabasePath);
            // Opening a connection to the file in the new folder creates the empty target
            // database.
            using var copy = Open(Path.Combine(folder, Path.GetFileName(AppPaths.DatabasePath)));
            source.BackupDatabase(copy);
        }

        if (hasLicense)
        {
            // File.Copy does not overwrite. The folder was created just above, so the target is
            // new.
            File.Copy(AppPaths.LicensePath, Path.Combine(folder, Path.GetFileName(AppPaths.LicensePath)));
        }

        Log.Information("Backup created ({Reason}): {Path}", reason, folder);
        return folder;
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling is off so the file handles are released when the connections are disposed, not
        // kept open by the pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }
}
