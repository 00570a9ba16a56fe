using System.ServiceProcess;

namespace TelsaRel.App.Infrastructure;

/// <summary>The monitoring Windows service: while it runs, it does the checks and the desktop app only shows them.</summary>
public static class WindowsServiceState
{
    /// <summary>The name the service program is installed under.</summary>
    public const string MonitorServiceName = "RenvetraNetWatch";

    public static bool IsMonitorServiceRunning()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var controller = new ServiceController(MonitorServiceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
