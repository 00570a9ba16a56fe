/*
 * Sets up daily rolling log files kept for 14 days, applies the theme from default settings before
 * the main window is shown, and flushes the log on exit.
 */
using System.Windows;
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppPaths.LogsDirectory, "app-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        Log.Information("RENVETRA NetWatch started");
        ThemeManager.Apply(new AppSettings());
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
