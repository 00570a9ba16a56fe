using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.Tests;

// The test points the shared data folder (a process-wide setting) elsewhere, so nothing runs beside it.
[CollectionDefinition(nameof(BackupServiceTests), DisableParallelization = true)]
[Collection(nameof(BackupServiceTests))]
public sealed class BackupServiceTests
{
    [Fact]
    public async Task Backup_IsNullWithoutData_AndCopiesTheDatabaseAndLicence()
    {
        var previous = Environment.GetEnvironmentVariable("TELSAREL_DATA_DIR");
        Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", TestData.NewDirectory());
        try
        {
            Assert.Null(BackupService.CreateStartupBackup());

            var storage = new SqliteStorage(AppPaths.DatabasePath);
            await storage.InitializeAsync();
            await storage.SaveConfigAsync(new AppConfig { App = new AppSettings { ClubName = "Клуб у вокзала" } });
            await File.WriteAllTextAsync(AppPaths.LicensePath, "licence-body");

            var folder = BackupService.CreateBackup("manual");

            Assert.NotNull(folder);
            Assert.Equal(AppPaths.BackupsDirectory, Path.GetDirectoryName(folder));
            var copy = new SqliteStorage(Path.Combine(folder, Path.GetFileName(AppPaths.DatabasePath)));
            Assert.Equal("Клуб у вокзала", (await copy.LoadConfigAsync())!.App.ClubName);
            Assert.Equal("licence-body", await File.ReadAllTextAsync(Path.Combine(folder, Path.GetFileName(AppPaths.LicensePath))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", previous);
        }
    }
}
