namespace TelsaRel.App.Services;

/// <summary>
/// Unknown marks results for input that matched no command.
/// </summary>
public enum NotificationCommand
{
    Unknown,
    Help,
    Status,
    Ack,
    Mute,
    Unmute,
    Maintenance
}

/// <summary>
/// Command is the raw text. Channel and Actor only label who acted.
/// </summary>
public sealed class NotificationCommandRequest
{
    public string Channel { get; init; } = "";
    public string Command { get; init; } = "";
    public string Actor { get; init; } = "";
    public string RequestId { get; init; } = "";
}

public sealed class NotificationCommandResult
{
    /// <summary>
    /// Both factories leave this as Unknown unless a command is passed.
    /// </summary>
    public NotificationCommand Command { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public object? Data { get; init; }

    public static NotificationCommandResult Ok(string message, object? data = null, NotificationCommand command = NotificationCommand.Unknown) =>
        new() { Command = command, Success = true, Message = message, Data = data };

    public static NotificationCommandResult Failed(string message, NotificationCommand command = NotificationCommand.Unknown) =>
        new() { Command = command, Success = false, Message = message };
}
