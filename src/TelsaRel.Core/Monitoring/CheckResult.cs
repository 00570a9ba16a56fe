/*
 * Holds the outcome of one check. The factories set success, warning, response time and message,
 * and Status is derived from them: Offline when the check did not succeed, Warning when it
 * succeeded with a warning, otherwise Online.
 */
using TelsaRel.App.Models;

namespace TelsaRel.App.Monitoring;

public sealed class CheckResult
{
    public static CheckResult Success(long? responseMs, string message = "Проверка успешна")
        => new() { IsSuccess = true, ResponseMs = responseMs, Message = message };

    /// <summary>
    /// A warning is still a success, so code that tests only IsSuccess treats it as a pass.
    /// </summary>
    public static CheckResult Warning(long? responseMs, string message)
        => new() { IsSuccess = true, IsWarning = true, ResponseMs = responseMs, Message = message };

    public static CheckResult Failure(string message, long? responseMs = null)
        => new() { IsSuccess = false, ResponseMs = responseMs, Message = message };

    public bool IsSuccess { get; init; }
    public bool IsWarning { get; init; }
    public long? ResponseMs { get; init; }
    public DeviceStatus Status => !IsSuccess ? DeviceStatus.Offline : IsWarning ? DeviceStatus.Warning : DeviceStatus.Online;
    public string Message { get; init; } = "";
}
