using System.Runtime.CompilerServices;

namespace TelsaRel.Tests;

internal static class TestData
{
    // Every test run keeps the shared data folder (database, licence, exports, backups) in a folder of its own.
    [ModuleInitializer]
    internal static void UseTemporaryDataDirectory() =>
        Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", NewDirectory());

    public static string NewDirectory()
    {
        // The "N" GUID format gives a unique folder per call under one common temp subfolder.
        // Nothing deletes these folders.
        var path = Path.Combine(Path.GetTempPath(), "telsarel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
