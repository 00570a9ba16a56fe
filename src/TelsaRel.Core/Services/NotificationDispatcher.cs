/*
 * Turns a monitoring alert into a channel-neutral message, sends it through each provider whose
 * IsEnabled accepts the current config, and writes one delivery record per attempt to storage.
 * Test dispatch picks providers by channel name, ignoring case, and records a failed result for
 * matching channels that are disabled. A provider exception other than cancellation is logged and
 * turned into a failed result, and a storage write failure is logged and dropped, so one broken
 * channel does not stop the rest. The dispatcher owns one HttpClient, passes it to four of its
 * five providers, and disposes it in Dispose.
 */
using System.Net.Http;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

public sealed class NotificationDispatcher : IDisposable
{
    /// <summary>
    /// Called once at the start of each dispatch, so every provider in one run sees the same config
    /// snapshot.
    /// </summary>
    private readonly Func<AppConfig> _configProvider;
    private readonly Infrastructure.SqliteStorage _storage;
    private readonly IReadOnlyList<INotificationProvider> _providers;
    /// <summary>
    /// One client is shared by the providers that receive it, so this 12-second timeout applies to
    /// each of their requests.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    public NotificationDispatcher(Func<AppConfig> configProvider, Infrastructure.SqliteStorage storage)
    {
        _configProvider = configProvider;
        _storage = storage;
        // List order sets the order in which providers are tried and the order of results returned
        // by DispatchTestAsync.
        _providers =
        [
            new TelegramNotificationProvider(_httpClient),
            new DiscordNotificationProvider(_httpClient),
            new EmailNotificationProvider(),
            new WebhookNotificationProvider(_httpClient),
            new MaxNotificationProvider(_httpClient)
        ];
    }

    public async Task DispatchAsync(Monitoring.AlertNotification notification, CancellationToken cancellationToken = default)
    {
        var config = _configProvider();
        var message = NotificationMessage.From(notification);
        // Filtered once against the snapshot taken above, so a config change during the loop does
        // not add or drop providers.
        var activeProviders = _providers.Where(provider => provider.IsEnabled(config)).ToList();
        // Providers run one after another. Each send is awaited, then its delivery record is
        // written, failed results included, before the next provider starts.
        foreach (var provider in activeProviders)
        {
            var result = await SendWithProviderAsync(provider, message, config, cancellationToken);
            await WriteDeliveryAsync(message, result, cancellationToken);
        }
    }

    public async Task<IReadOnlyList<NotificationProviderResult>> DispatchTestAsync(string channel, CancellationToken cancellationToken = default)
    {
        var config = _configProvider();
        // The test id starts with "test-", which makes HasActions false, so test texts carry no
        // command block.
        var message = NotificationMessage.Test(channel);
        var matchingProviders = _providers
            .Where(provider => provider.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var results = new List<NotificationProviderResult>();

        foreach (var provider in matchingProviders)
        {
            // A disabled provider is never called, but its failure is still written to the
            // delivery log and returned, with an empty target.
            var result = provider.IsEnabled(config)
                ? await SendWithProviderAsync(provider, message, config, cancellationToken)
                : NotificationProviderResult.Failed(provider.Channel, "", "Канал выключен или не заполнены настройки");
            await WriteDeliveryAsync(message, result, cancellationToken);
            results.Add(result);
        }

        // Reached only when no provider's Channel matches. The single failure result names the
        // requested channel and is not written to storage.
        if (results.Count == 0)
        {
            results.Add(NotificationProviderResult.Failed(channel, "", "Канал уведомлений не найден"));
        }

        return results;
    }

    private static async Task<NotificationProviderResult> SendWithProviderAsync(
        INotificationProvider provider,
        NotificationMessage message,
        AppConfig config,
        CancellationToken cancellationToken)
    {
        // Cancellation is rethrown so the caller's token ends the whole dispatch. Any other
        // exception is logged with the channel and becomes a failed result carrying the exception
        // message.
        try
        {
            return await provider.SendAsync(message, config, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Notification provider {Channel} failed", provider.Channel);
            return NotificationProviderResult.Failed(provider.Channel, "", ex.Message);
        }
    }

    private async Task WriteDeliveryAsync(NotificationMessage message, NotificationProviderResult result, CancellationToken cancellationToken)
    {
        try
        {
            // Identity fields come from the message, while channel, target and outcome come from
            // the result. The timestamp is taken at write time, not when the send finished.
            await _storage.AddNotificationDeliveryAsync(new NotificationDeliveryRecord
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                IncidentId = message.IncidentId,
                DeviceId = message.DeviceId,
                Channel = result.Channel,
                EventType = message.EventType,
                Target = result.Target,
                Success = result.Success,
                Message = result.Message
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to write notification delivery log");
        }
    }

    public void Dispose()
    {
        // Only the shared client is disposed. Providers holding it must not be used after this
        // call.
        _httpClient.Dispose();
    }
}

/// <summary>
/// Plain data built by From or Test and rendered by the text helpers below. Init-only properties
/// default to empty strings, so the renderers never see null fields.
/// </summary>
public sealed class NotificationMessage
{
    public string IncidentId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Status { get; init; } = "";
    public string EventType { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public string RootCauseDeviceName { get; init; } = "";
    public int AffectedDeviceCount { get; init; }
    /// <summary>
    /// False for test ids (for example "test-1f…") and for a blank id, so reminders or alerts
    /// without an incident get no action commands.
    /// </summary>
    public bool HasActions => !IncidentId.StartsWith("test-", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(IncidentId);

    public static NotificationMessage From(Monitoring.AlertNotification notification)
    {
        var incident = notification.Incident;
        // Falls back to the device's own name when no separate root cause is set.
        var rootCause = string.IsNullOrWhiteSpace(incident.RootCauseDeviceName) ? incident.DeviceName : incident.RootCauseDeviceName;
        // Reminders get the event type "Reminder" instead of the status name, so the delivery log
        // tells them apart from status changes.
        var eventType = notification.IsReminder ? "Reminder" : incident.Status.ToString();
        return new NotificationMessage
        {
            IncidentId = incident.Id,
            DeviceId = incident.DeviceId,
            DeviceName = incident.DeviceName,
            Status = incident.Status.ToString(),
            EventType = eventType,
            Title = notification.IsReminder ? "Напоминание: " + incident.DeviceName : "RENVETRA NetWatch: " + incident.Status,
            Text = incident.ProblemType,
            RootCauseDeviceName = rootCause,
            AffectedDeviceCount = incident.AffectedDeviceIds.Count
        };
    }

    public static NotificationMessage Test(string channel)
    {
        return new NotificationMessage
        {
            IncidentId = "test-" + Guid.NewGuid().ToString("N"),
            DeviceId = "system",
            DeviceName = "RENVETRA NetWatch",
            Status = "Test",
            EventType = "Test notification",
            Title = "RENVETRA NetWatch: тест " + channel,
            Text = "Тестовое уведомление. Если вы видите это сообщение, канал настроен правильно.",
            RootCauseDeviceName = "Проверка канала уведомлений"
        };
    }

    /// <summary>
    /// Builds one line each for title, text, status and root cause. The affected-device line
    /// appears only for a positive count, so test messages never show it. The trailing newline is
    /// trimmed.
    /// </summary>
    public string ToPlainText()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(Title);
        builder.AppendLine(Text);
        builder.AppendLine($"Статус: {Status}");
        builder.AppendLine($"Главная причина: {RootCauseDeviceName}");
        if (AffectedDeviceCount > 0)
        {
            builder.AppendLine($"Затронуто устройств ниже: {AffectedDeviceCount}");
        }

        return builder.ToString().Trim();
    }

    public string ToPlainTextWithCommands()
    {
        // The base text is already trimmed, so the first AppendLine just ends its last line.
        // "Commands:" follows directly, with no blank line between.
        var builder = new System.Text.StringBuilder(ToPlainText());
        if (HasActions)
        {
            builder.AppendLine();
            builder.AppendLine("Команды:");
            builder.AppendLine($"/ack {IncidentId} — принять инцидент");
            builder.AppendLine($"/mute {DeviceId} — заглушить устройство");
            builder.AppendLine("/status — сводка по мониторингу");
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// The colon forms match the ack:, mute: and status verbs that NotificationCommandProcessor
    /// accepts.
    /// </summary>
    public string AckCommand => "ack:" + IncidentId;
    public string MuteCommand => "mute:" + DeviceId;
    public string StatusCommand => "status";
}

public sealed class NotificationProviderResult
{
    public string Channel { get; init; } = "";
    public bool Success { get; init; }
    public string Target { get; init; } = "";
    public string Message { get; init; } = "";

    public static NotificationProviderResult Sent(string channel, string target, string message = "Отправлено") =>
        new()
        {
            Channel = channel,
            Target = target,
            Success = true,
            Message = message
        };

    /// <summary>
    /// Callers pass an empty target when the failure happened before any destination was known.
    /// </summary>
    public static NotificationProviderResult Failed(string channel, string target, string message) =>
        new()
        {
            Channel = channel,
            Target = target,
            Success = false,
            Message = message
        };
}
