/*
 * Feeds command text through a NotificationTestBed as it arrives from chat messages and button
 * payloads. It checks both the returned NotificationCommandResult and the device and incident
 * state left in the engine and storage. The first test is one sequence in which each step builds
 * on the previous one. The theories cover failure answers and the static parsing helpers.
 */
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.Tests;

// Commands as they come from chats and buttons, run by NotificationCommandProcessor on a real engine and storage.
public sealed class NotificationCommandProcessorTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so the null! only covers the
    /// time before that.
    /// </summary>
    private NotificationTestBed _bed = null!;

    public async Task InitializeAsync() => _bed = await NotificationTestBed.CreateAsync();

    public Task DisposeAsync()
    {
        _bed.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ChatCommands_InEveryForm_ReportAcknowledgeMuteMaintainAndRestore()
    {
        // A bot-name suffix after @ still parses. The answer counts both devices and the one
        // router that is down.
        var status = await _bed.RunAsync("/status@renvetra_bot");
        Assert.Equal((NotificationCommand.Status, true), (status.Command, status.Success));
        Assert.Contains("Devices: 2", status.Message);
        Assert.Contains("Critical/Offline: 1", status.Message);

        // The prefixed id used in button payloads reaches Ack the same way the slash form does.
        var ack = await _bed.RunAsync("renvetra:ack:" + _bed.IncidentId); // a Discord button's custom_id
        Assert.Equal((NotificationCommand.Ack, true, "Incident accepted: Устройство router"), (ack.Command, ack.Success, ack.Message));
        var incident = await _bed.StoredIncidentAsync();
        Assert.Equal((IncidentState.Acknowledged, "Telegram: Иван"), (incident!.State, incident.AcknowledgedBy));

        Assert.Equal(NotificationCommand.Mute, (await _bed.RunAsync("/mute@renvetra_bot pc")).Command);
        Assert.True(_bed.Pc.IsMuted);

        await _bed.RunAsync("/maintenance pc 30");
        // The range is 29 to 30 minutes, because some time passes between the command and this
        // check.
        Assert.InRange(_bed.Pc.MaintenanceUntilUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        var manual = await _bed.RunAsync("maint:pc:manual");
        Assert.Equal("Maintenance without time limit: Устройство pc", manual.Message);
        Assert.True(_bed.Pc.ManualMaintenance);
        // "off" clears both the manual flag and the timed end.
        await _bed.RunAsync("/maintenance pc off");
        Assert.False(_bed.Pc.ManualMaintenance);
        Assert.Null(_bed.Pc.MaintenanceUntilUtc);

        // Before restore, pc is still muted from earlier and now in manual maintenance. Restore
        // clears both, and reloading the config shows the change was saved.
        await _bed.RunAsync("/maintenance pc manual");
        var restore = await _bed.RunAsync("restore pc");
        Assert.Equal((NotificationCommand.Unmute, "Device returned to work: Устройство pc"), (restore.Command, restore.Message));
        Assert.False(_bed.Pc.IsMuted || _bed.Pc.ManualMaintenance);
        var stored = (await _bed.Storage.LoadConfigAsync())!.Devices[1];
        Assert.False(stored.IsMuted || stored.ManualMaintenance);
    }

    [Theory]
    [InlineData("/ack INC-00000000", NotificationCommand.Ack, "Incident not found: INC-00000000")]
    [InlineData("mute:nosuch", NotificationCommand.Mute, "Device not found: nosuch")]
    [InlineData("/unmute@renvetra_bot nosuch", NotificationCommand.Unmute, "Device not found: nosuch")]
    [InlineData("maintenance nosuch 10", NotificationCommand.Maintenance, "Device not found: nosuch")]
    [InlineData("/reboot pc", NotificationCommand.Unknown, "RENVETRA NetWatch commands:")]
    [InlineData("/ack", NotificationCommand.Unknown, "RENVETRA NetWatch commands:")]
    public async Task UnknownTargets_AnswerNotFound_AndUnknownCommands_AnswerWithHelp(string command, NotificationCommand expected, string answer)
    {
        var result = await _bed.RunAsync(command);

        Assert.Equal((expected, false), (result.Command, result.Success));
        Assert.StartsWith(answer, result.Message);
        // None of these failing commands may change the router incident.
        Assert.Equal(IncidentState.Active, (await _bed.StoredIncidentAsync())!.State);
    }

    [Theory]
    [InlineData("/maintenance@renvetra_bot pc 30", true, "pc 30")]
    [InlineData("renvetra:ack:INC-1", true, "INC-1")]
    [InlineData("/status", true, "")]
    [InlineData("/reboot pc", false, "pc")]
    public void TextCommands_AreRecognised_AndTheirInlineArgumentRead(string text, bool supported, string argument)
    {
        // The inline argument is read even for an unsupported command, as the /reboot row shows,
        // with the command word and bot suffix dropped.
        Assert.Equal(supported, NotificationCommandProcessor.IsSupportedTextCommand(text));
        Assert.Equal(argument, NotificationCommandProcessor.ReadInlineArgument(text));
    }
}
