/*
 * Parses short text commands that arrive from notification channels and applies them to the
 * monitoring engine and to storage. Every input is first reduced by NormalizeCommand, which strips
 * a leading slash, a fixed scheme prefix and an @-suffix. ExecuteAsync then tries the verbs in a
 * fixed order: help, status, ack, mute, unmute/restore, and maintenance. Arguments follow the verb
 * after a colon or a space. Incidents are looked up among the active incidents loaded from
 * storage, and devices among the engine's in-memory states, each through progressively looser
 * matches. Each result carries reply text, optional structured data and the command kind, and
 * unrecognised input returns the help text as a failure.
 */
namespace TelsaRel.App.Services;

public static class NotificationCommandProcessor
{
    /// <summary>
    /// Checks only the verb shape, not the argument. So "maintenance dev1 abc" passes here but
    /// fails in ExecuteAsync, while a bare "ack" or "mute" is rejected because the separator is
    /// required.
    /// </summary>
    public static bool IsSupportedTextCommand(string text)
    {
        var candidate = NormalizeCommand(text);
        return candidate.Equals("help", StringComparison.OrdinalIgnoreCase) ||
               candidate.Equals("status", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("ack:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("ack ", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("mute:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("mute ", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("unmute:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("unmute ", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("restore:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("restore ", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("maintenance:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("maintenance ", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("maint:", StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith("maint ", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<NotificationCommandResult> ExecuteAsync(
        NotificationCommandRequest request,
        Monitoring.MonitoringEngine engine,
        Infrastructure.SqliteStorage storage,
        CancellationToken cancellationToken = default)
    {
        // Builds the actor label from the request's channel and user (see BuildActor), then runs
        // the text overload.
        var actor = BuildActor(request);
        return await ExecuteAsync(request.Command, engine, storage, actor, cancellationToken);
    }

    public static async Task<NotificationCommandResult> ExecuteAsync(
        string rawCommand,
        Monitoring.MonitoringEngine engine,
        Infrastructure.SqliteStorage storage,
        string actor,
        CancellationToken cancellationToken = default)
    {
        var command = NormalizeCommand(rawCommand);
        // Empty or null input, after normalising, is a failure whose text is the help listing.
        if (string.IsNullOrWhiteSpace(command))
        {
            return NotificationCommandResult.Failed(HelpText());
        }

        if (command.Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationCommandResult.Ok(HelpText(), command: NotificationCommand.Help);
        }

        if (command.Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationCommandResult.Ok(BuildStatus(engine), BuildStatusData(engine), NotificationCommand.Status);
        }

        // A bare "ack" with no id makes TryReadArgument return false, so it falls through to the
        // final help failure.
        if (TryReadArgument(command, ["ack"], out var incidentKey))
        {
            var incident = await FindIncidentAsync(storage, incidentKey, cancellationToken);
            if (incident is null)
            {
                return NotificationCommandResult.Failed("Incident not found: " + incidentKey, NotificationCommand.Ack);
            }

            // The actor is recorded both as the acknowledger and inside the note text.
            await engine.AcknowledgeIncidentAsync(incident, actor, "Accepted from " + actor, cancellationToken);
            return NotificationCommandResult.Ok("Incident accepted: " + incident.DeviceName, new
            {
                incident.Id,
                incident.DeviceId,
                incident.DeviceName
            }, NotificationCommand.Ack);
        }

        if (TryReadArgument(command, ["mute"], out var muteKey))
        {
            var state = FindDevice(engine, muteKey);
            if (state is null)
            {
                return NotificationCommandResult.Failed("Device not found: " + muteKey, NotificationCommand.Mute);
            }

            await engine.SetMutedAsync(state, true, actor, cancellationToken);
            return NotificationCommandResult.Ok("Device muted: " + state.Device.Name, DeviceData(state), NotificationCommand.Mute);
        }

        // "unmute" and "restore" are two names for the same action.
        if (TryReadArgument(command, ["unmute", "restore"], out var restoreKey))
        {
            var state = FindDevice(engine, restoreKey);
            if (state is null)
            {
                return NotificationCommandResult.Failed("Device not found: " + restoreKey, NotificationCommand.Unmute);
            }

            // Order: re-enable checks only if every check was off, then clear maintenance with a
            // zero duration (the value "maintenance … off" uses), then unmute.
            EnableChecksIfAllDisabled(state);
            await engine.SetMaintenanceAsync(state, TimeSpan.Zero, actor, cancellationToken);
            await engine.SetMutedAsync(state, false, actor, cancellationToken);
            return NotificationCommandResult.Ok("Device returned to work: " + state.Device.Name, DeviceData(state), NotificationCommand.Unmute);
        }

        // A non-numeric duration makes TryReadMaintenance return false, so the input ends in the
        // help failure.
        if (TryReadMaintenance(command, out var maintenanceKey, out var duration))
        {
            var state = FindDevice(engine, maintenanceKey);
            if (state is null)
            {
                return NotificationCommandResult.Failed("Device not found: " + maintenanceKey, NotificationCommand.Maintenance);
            }

            await engine.SetMaintenanceAsync(state, duration, actor, cancellationToken);
            // Null means no time limit and zero means maintenance switched off. Otherwise minutes
            // are shown rounded, e.g. 90 gives "90 min".
            var durationText = duration is null
                ? "without time limit"
                : duration.Value <= TimeSpan.Zero ? "disabled" : $"{duration.Value.TotalMinutes:0} min";
            return NotificationCommandResult.Ok("Maintenance " + durationText + ": " + state.Device.Name, DeviceData(state), NotificationCommand.Maintenance);
        }

        return NotificationCommandResult.Failed(HelpText());
    }

    /// <summary>
    /// Example: "/ack@bot 123" loses the slash, then '@' at index 3 and the next space at index 7
    /// give "ack" + " 123" = "ack 123". Only the first '@' is handled, and an '@' inside an
    /// argument is cut the same way.
    /// </summary>
    public static string NormalizeCommand(string text)
    {
        // Null becomes an empty string, so every later step works on a non-null value.
        var command = (text ?? "").Trim();
        if (command.StartsWith('/'))
        {
            command = command[1..];
        }

        if (command.StartsWith("renvetra:", StringComparison.OrdinalIgnoreCase))
        {
            command = command["renvetra:".Length..];
        }

        var botMarker = command.IndexOf('@');
        if (botMarker >= 0)
        {
            var spaceAfterMarker = command.IndexOf(' ', botMarker);
            command = spaceAfterMarker < 0 ? command[..botMarker] : command[..botMarker] + command[spaceAfterMarker..];
        }

        return command.Trim();
    }

    /// <summary>
    /// Returns everything after the first colon or space, with leading separators stripped. For
    /// example, "mute: dev1" gives "dev1", and a bare "status" gives "".
    /// </summary>
    public static string ReadInlineArgument(string text)
    {
        var command = NormalizeCommand(text);
        var separator = command.IndexOfAny(CommandSeparators);
        return separator < 0 ? "" : command[separator..].TrimStart(CommandSeparators).Trim();
    }

    /// <summary>
    /// A blank channel becomes "Notification", and a user is appended after ": " only when present.
    /// For example, channel " X " with user "Y" gives "X: Y".
    /// </summary>
    private static string BuildActor(NotificationCommandRequest request)
    {
        var channel = string.IsNullOrWhiteSpace(request.Channel) ? "Notification" : request.Channel.Trim();
        return string.IsNullOrWhiteSpace(request.Actor) ? channel : channel + ": " + request.Actor.Trim();
    }

    /// <summary>
    /// Verbs are tried in array order. An exact bare verb stops the search with false at once. A
    /// match requires ':' or ' ' right after the verb, so "muted x" does not match "mute". Leading
    /// separators are stripped, so "ack: :id" yields "id", and a blank remainder returns false.
    /// </summary>
    private static bool TryReadArgument(string command, string[] verbs, out string argument)
    {
        foreach (var verb in verbs)
        {
            if (command.Equals(verb, StringComparison.OrdinalIgnoreCase))
            {
                argument = "";
                return false;
            }

            if (command.StartsWith(verb + ":", StringComparison.OrdinalIgnoreCase) ||
                command.StartsWith(verb + " ", StringComparison.OrdinalIgnoreCase))
            {
                argument = command[verb.Length..].TrimStart(CommandSeparators).Trim();
                return !string.IsNullOrWhiteSpace(argument);
            }
        }

        argument = "";
        return false;
    }

    private static bool TryReadMaintenance(string command, out string deviceKey, out TimeSpan? duration)
    {
        deviceKey = "";
        duration = null;
        // Colons become spaces before splitting, so "maint:dev1:30" gives ["maint", "dev1", "30"].
        // The device key therefore cannot contain a colon or space, and any parts after the third
        // are ignored.
        var parts = command.Replace(':', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A bare "maintenance" has one part and is rejected here.
        if (parts.Length < 2 || (!parts[0].Equals("maintenance", StringComparison.OrdinalIgnoreCase) &&
                                 !parts[0].Equals("maint", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        deviceKey = parts[1];
        // A missing duration, "manual" or "forever" all mean maintenance with no end time.
        if (parts.Length < 3 || parts[2].Equals("manual", StringComparison.OrdinalIgnoreCase) ||
            parts[2].Equals("forever", StringComparison.OrdinalIgnoreCase))
        {
            duration = null;
            return true;
        }

        if (parts[2].Equals("off", StringComparison.OrdinalIgnoreCase) || parts[2].Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            duration = TimeSpan.Zero;
            return true;
        }

        // Any other non-integer word, such as "1h", rejects the whole command.
        if (!int.TryParse(parts[2], out var minutes))
        {
            return false;
        }

        // Minutes are limited to 1–1440: "-5" becomes 1 minute and "5000" becomes 1440, one day.
        // Zero never reaches here because it was handled above.
        duration = TimeSpan.FromMinutes(Math.Clamp(minutes, 1, 1440));
        return true;
    }

    private static string HelpText()
    {
        // Lists only the slash forms with space-separated arguments. The colon forms and "maint"
        // are accepted too, but are not shown here.
        return """
RENVETRA NetWatch commands:
/status
/ack <incidentId>
/mute <deviceId>
/unmute <deviceId>
/restore <deviceId>
/maintenance <deviceId> <minutes>
/maintenance <deviceId> manual
/maintenance <deviceId> off
""";
    }

    private static string BuildStatus(Monitoring.MonitoringEngine engine)
    {
        var states = engine.DeviceStates;
        // "Active problems" is Warning plus Critical plus Offline, so it overlaps the two lines
        // above it in the text.
        var activeProblems = states.Count(device => device.Status is Models.DeviceStatus.Warning or Models.DeviceStatus.Critical or Models.DeviceStatus.Offline);
        return $"""
RENVETRA NetWatch status
Devices: {states.Count}
Online: {states.Count(device => device.Status == Models.DeviceStatus.Online)}
Warning: {states.Count(device => device.Status == Models.DeviceStatus.Warning)}
Critical/Offline: {states.Count(device => device.Status is Models.DeviceStatus.Critical or Models.DeviceStatus.Offline)}
Maintenance: {states.Count(device => device.Status == Models.DeviceStatus.Maintenance)}
Muted: {states.Count(device => device.Status == Models.DeviceStatus.Muted)}
Suppressed: {states.Count(device => device.Status == Models.DeviceStatus.Suppressed)}
Active problems: {activeProblems}
""";
    }

    /// <summary>
    /// The structured counterpart of BuildStatus. It keeps Critical and Offline as separate counts
    /// and has no combined active-problem total.
    /// </summary>
    private static object BuildStatusData(Monitoring.MonitoringEngine engine)
    {
        var states = engine.DeviceStates;
        return new
        {
            Total = states.Count,
            Online = states.Count(device => device.Status == Models.DeviceStatus.Online),
            Warning = states.Count(device => device.Status == Models.DeviceStatus.Warning),
            Critical = states.Count(device => device.Status == Models.DeviceStatus.Critical),
            Offline = states.Count(device => device.Status == Models.DeviceStatus.Offline),
            Maintenance = states.Count(device => device.Status == Models.DeviceStatus.Maintenance),
            Muted = states.Count(device => device.Status == Models.DeviceStatus.Muted),
            Suppressed = states.Count(device => device.Status == Models.DeviceStatus.Suppressed)
        };
    }

    private static async Task<Models.IncidentRecord?> FindIncidentAsync(Infrastructure.SqliteStorage storage, string key, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Three passes, each ignoring case: exact id, then id prefix, then a substring of the
        // device name. The first hit in storage order wins, so a short key may pick an unintended
        // incident.
        var incidents = await storage.LoadActiveIncidentsAsync(cancellationToken);
        return incidents.FirstOrDefault(incident => incident.Id.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
               incidents.FirstOrDefault(incident => incident.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase)) ??
               incidents.FirstOrDefault(incident => incident.DeviceName.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    private static ViewModels.DeviceRuntimeState? FindDevice(Monitoring.MonitoringEngine engine, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Four passes, each ignoring case: exact id, id prefix, exact host, then a substring of
        // the name. An id-prefix hit wins over an exact host match.
        return engine.DeviceStates.FirstOrDefault(state => state.Device.Id.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
               engine.DeviceStates.FirstOrDefault(state => state.Device.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase)) ??
               engine.DeviceStates.FirstOrDefault(state => state.Device.Host.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
               engine.DeviceStates.FirstOrDefault(state => state.Device.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    private static object DeviceData(ViewModels.DeviceRuntimeState state)
    {
        // Read after the engine call, so the data reflects the device's muted and maintenance
        // fields at that point.
        return new
        {
            state.Device.Id,
            state.Device.Name,
            state.Device.Host,
            state.Device.Group,
            state.Device.IsMuted,
            state.Device.ManualMaintenance,
            state.Device.MaintenanceUntilUtc
        };
    }

    private static void EnableChecksIfAllDisabled(ViewModels.DeviceRuntimeState state)
    {
        // Does nothing for a device with no checks or with at least one enabled check. Only a
        // fully disabled device is switched back on.
        if (state.Checks.Count == 0 || state.Checks.Any(check => check.Config.IsEnabled))
        {
            return;
        }

        foreach (var check in state.Checks)
        {
            // Each check is reset to a fresh, never-run state. A NextRunUtc of MinValue puts its
            // next run time before any real time.
            check.Config.IsEnabled = true;
            check.Status = Models.DeviceStatus.Unknown;
            check.LastMessage = "Waiting for first check";
            check.LastResponseMs = null;
            check.LastCheckedUtc = null;
            check.ConsecutiveFailures = 0;
            check.ConsecutiveSuccesses = 0;
            check.NextRunUtc = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Shared by TryReadArgument and ReadInlineArgument, so both accept the same two separators.
    /// </summary>
    private static readonly char[] CommandSeparators = [':', ' '];
}
