using System.ServiceProcess;

namespace TelsaRel.App.Infrastructure;

/// <summary>The monitoring service as Windows knows it: the desktop app leaves monitoring to it while it runs.</summary>
public static class WindowsServiceState
{
    public const string MonitorServiceName = "RenvetraNetWatch";

    public static bool IsMonitorServiceRunning()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // If the service is not installed, reading Status throws InvalidOperationException,
            // and that counts as not running.
            using var controller = new ServiceController(MonitorServiceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
