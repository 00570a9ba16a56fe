/*
 * Sets up Serilog for the console and daily service log files, keeping 30, before the host starts.
 * It then runs the monitoring worker as a Windows service and flushes the log on exit.
 */
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.Service;

AppPaths.Ensure();
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(AppPaths.LogsDirectory, "service-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
    .CreateLogger();

try
{
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options => options.ServiceName = WindowsServiceState.MonitorServiceName);
    builder.Services.AddSerilog();
    builder.Services.AddHostedService<MonitoringWorker>();
    await builder.Build().RunAsync();
}
finally
{
    await Log.CloseAndFlushAsync();
}
