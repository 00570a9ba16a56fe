using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.ViewModels;

namespace TelsaRel.Tests;

public sealed class DeviceStatusEvaluatorTests
{
    private static DeviceRuntimeState State(params (CheckType Type, bool Critical, DeviceStatus Status, int Failures)[] checks)
    {
        var device = new DeviceConfig
        {
            Id = "srv",
            Name = "Сервер",
            Checks = checks.Select((check, index) => new CheckConfig { Id = $"c{index}", Name = $"c{index}", Type = check.Type, IsCritical = check.Critical, FailThreshold = 3, WarningAfter = 2 }).ToList()
        };
        var state = new DeviceRuntimeState(device);
        for (var index = 0; index < checks.Length; index++)
        {
            state.Checks[index].Status = checks[index].Status;
            state.Checks[index].ConsecutiveFailures = checks[index].Failures;
            state.Checks[index].LastCheckedUtc = DateTimeOffset.UtcNow;
            state.Checks[index].LastMessage = checks[index].Status.ToString();
        }

        return state;
    }

    [Fact]
    public void MutedAndMaintenance_WinOverCheckResults()
    {
        var muted = State((CheckType.Ping, true, DeviceStatus.Offline, 5));
        muted.Device.IsMuted = true;
        Assert.Equal(DeviceStatus.Muted, DeviceStatusEvaluator.DetermineBaseStatus(muted, DateTimeOffset.UtcNow).Status);

        var maintenance = State((CheckType.Ping, true, DeviceStatus.Offline, 5));
        maintenance.Device.MaintenanceUntilUtc = DateTimeOffset.UtcNow.AddHours(1);
        Assert.Equal(DeviceStatus.Maintenance, DeviceStatusEvaluator.DetermineBaseStatus(maintenance, DateTimeOffset.UtcNow).Status);
        maintenance.Device.MaintenanceUntilUtc = DateTimeOffset.UtcNow.AddHours(-1);
        Assert.Equal(DeviceStatus.Offline, DeviceStatusEvaluator.DetermineBaseStatus(maintenance, DateTimeOffset.UtcNow).Status);
    }

    [Fact]
    public void FailedCriticalCheck_OnAReachableDevice_IsAPartialCriticalProblem()
    {
        var state = State((CheckType.Ping, true, DeviceStatus.Online, 0), (CheckType.Tcp, true, DeviceStatus.Offline, 3));

        var (status, summary, _) = DeviceStatusEvaluator.DetermineBaseStatus(state, DateTimeOffset.UtcNow);

        Assert.Equal(DeviceStatus.Critical, status);
        Assert.StartsWith("Частичная проблема", summary);
    }

    [Fact]
    public void PingFailure_IsOfflineAndAllOnline_IsOnline()
    {
        var down = State((CheckType.Ping, true, DeviceStatus.Offline, 4), (CheckType.Tcp, false, DeviceStatus.Offline, 4));
        Assert.Equal(DeviceStatus.Offline, DeviceStatusEvaluator.DetermineBaseStatus(down, DateTimeOffset.UtcNow).Status);

        var up = State((CheckType.Ping, true, DeviceStatus.Online, 0), (CheckType.Tcp, false, DeviceStatus.Online, 0));
        Assert.Equal(DeviceStatus.Online, DeviceStatusEvaluator.DetermineBaseStatus(up, DateTimeOffset.UtcNow).Status);
    }
}
