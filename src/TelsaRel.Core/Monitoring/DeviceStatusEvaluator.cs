/*
 * Reduces a device's per-check runtime states to one status, summary text and response time. Rules
 * apply in a fixed order: disabled or muted, maintenance, no enabled checks, no results yet,
 * partial failure beside a reachable check, failed ping, critical failure, other failure,
 * warnings, incomplete data, then online. Private helpers classify each enabled check as failed,
 * warned or reachable. They also build summaries that list at most three checks per group.
 */
using TelsaRel.App.Models;
using TelsaRel.App.ViewModels;

namespace TelsaRel.App.Monitoring;

/// <summary>
/// Evaluates UI status from per-check runtime states. A partial check failure never masks a
/// successful reachability check: it is reported as Warning, or Critical when a critical check fails.
/// </summary>
internal static class DeviceStatusEvaluator
{
    /// <summary>
    /// The caller picks the status returned when no checks are enabled. A scheduled maintenance
    /// window counts only while MaintenanceUntilUtc is strictly later than now.
    /// </summary>
    public static (DeviceStatus Status, string Summary, long? ResponseMs) DetermineBaseStatus(
        DeviceRuntimeState state,
        DateTimeOffset now,
        DeviceStatus noChecksStatus = DeviceStatus.Unknown)
    {
        if (!state.Device.IsEnabled || state.Device.IsMuted)
        {
            return (DeviceStatus.Muted, "Устройство выключено или заглушено", null);
        }

        if (state.Device.ManualMaintenance || (state.Device.MaintenanceUntilUtc.HasValue && state.Device.MaintenanceUntilUtc.Value > now))
        {
            return (DeviceStatus.Maintenance, "Режим обслуживания: проверки и тревоги временно отключены", null);
        }

        var enabledChecks = state.Checks.Where(check => check.Config.IsEnabled).ToList();
        if (enabledChecks.Count == 0)
        {
            return (noChecksStatus, "Нет включенных проверок", null);
        }

        // Once any enabled check has a result, checks without one are left to the rules below,
        // where they are never reachable.
        if (enabledChecks.All(check => !check.HasResult))
        {
            return (DeviceStatus.Unknown, "Ожидает первой проверки", null);
        }

        // A check can be both failed and warned, because both thresholds compare the same failure
        // counter. The failure branches come first, so the failure wins.
        var failedChecks = enabledChecks.Where(IsFailed).ToList();
        var warningChecks = enabledChecks.Where(IsWarned).ToList();
        var reachableCheck = enabledChecks.FirstOrDefault(IsReachable);

        // This branch comes before the ping branch, so a failed ping beside any reachable check
        // reports a partial problem rather than Offline. For example, Ping online with an HTTP
        // check failing gives Warning, or Critical if that HTTP check is marked critical.
        if (failedChecks.Count > 0 && reachableCheck != null)
        {
            // The response time comes from the first critical failure, or else from the first
            // failure.
            var representativeFailure = failedChecks.FirstOrDefault(check => check.Config.IsCritical) ?? failedChecks[0];
            var critical = failedChecks.Any(check => check.Config.IsCritical);
            return (critical ? DeviceStatus.Critical : DeviceStatus.Warning, BuildPartialFailureMessage(failedChecks, enabledChecks.Where(IsReachable).ToList()), representativeFailure.LastResponseMs);
        }

        // Reached only when no enabled check is reachable.
        var ping = failedChecks.FirstOrDefault(check => check.Config.Type == CheckType.Ping);
        if (ping != null)
        {
            return (DeviceStatus.Offline, ping.DisplayName + ": " + ping.LastMessage, ping.LastResponseMs);
        }

        if (failedChecks.Any(check => check.Config.IsCritical))
        {
            var critical = failedChecks.First(check => check.Config.IsCritical);
            return (DeviceStatus.Critical, critical.DisplayName + ": важный сервис не отвечает. " + critical.LastMessage, critical.LastResponseMs);
        }

        if (failedChecks.Count > 0)
        {
            var first = failedChecks[0];
            return (DeviceStatus.Warning, first.DisplayName + ": проверка не проходит. " + first.LastMessage, first.LastResponseMs);
        }

        if (warningChecks.Count > 0)
        {
            var warning = warningChecks[0];
            return (DeviceStatus.Warning, warning.DisplayName + ": " + warning.LastMessage, warning.LastResponseMs);
        }

        // The most recently run check supplies the message and response time for the last two
        // outcomes.
        var latest = enabledChecks.Where(check => check.LastCheckedUtc.HasValue)
            .OrderByDescending(check => check.LastCheckedUtc)
            .FirstOrDefault();
        // With no failures or warnings left, any check that has a result and a status other than
        // Online, such as Unknown, makes the device Unknown.
        if (!enabledChecks.All(check => check.Status == DeviceStatus.Online || !check.HasResult))
        {
            return (DeviceStatus.Unknown, "Не все проверки имеют данные", latest?.LastResponseMs);
        }

        return (DeviceStatus.Online, latest?.LastMessage ?? "Все проверки успешны", latest?.LastResponseMs);
    }

    /// <summary>
    /// Math.Max clamps a zero or negative threshold to 1. With FailThreshold 3, a third failure in
    /// a row marks the check failed even if its status is not yet Offline.
    /// </summary>
    private static bool IsFailed(CheckRuntimeState check)
    {
        return check.Status is DeviceStatus.Offline or DeviceStatus.Critical
            || check.ConsecutiveFailures >= Math.Max(1, check.Config.FailThreshold);
    }

    /// <summary>
    /// With WarningAfter at 0 or 1, a single failure is enough to count the check as warned.
    /// </summary>
    private static bool IsWarned(CheckRuntimeState check)
    {
        return check.Status == DeviceStatus.Warning
            || check.ConsecutiveFailures >= Math.Max(1, check.Config.WarningAfter);
    }

    /// <summary>
    /// A check is reachable only if it has a result, has no failures in a row, and its status is
    /// Online or Warning.
    /// </summary>
    private static bool IsReachable(CheckRuntimeState check)
    {
        return check.HasResult && check.ConsecutiveFailures == 0 && check.Status is DeviceStatus.Online or DeviceStatus.Warning;
    }

    private static string BuildPartialFailureMessage(IReadOnlyCollection<CheckRuntimeState> failed, IReadOnlyCollection<CheckRuntimeState> reachable)
    {
        var scope = failed.Any(check => check.Config.IsCritical) ? "важная проверка" : "дополнительная проверка";
        var reachableText = JoinChecks(reachable, check => check.DisplayName + " OK" + FormatResponse(check));
        var failureText = JoinChecks(failed, check => check.DisplayName + ": " + check.LastMessage);
        return $"Частичная проблема: устройство отвечает ({reachableText}), но {scope} не проходит: {failureText}.";
    }

    /// <summary>
    /// Five checks give the first three formatted items plus "ещё 2", joined with "; ".
    /// </summary>
    private static string JoinChecks(IReadOnlyCollection<CheckRuntimeState> checks, Func<CheckRuntimeState, string> formatter)
    {
        var items = checks.Take(3).Select(formatter).ToList();
        if (checks.Count > 3)
        {
            items.Add($"ещё {checks.Count - 3}");
        }

        return string.Join("; ", items);
    }

    /// <summary>
    /// Checks with no response time get no suffix.
    /// </summary>
    private static string FormatResponse(CheckRuntimeState check)
        => check.LastResponseMs.HasValue ? $" {check.LastResponseMs.Value} мс" : "";
}
