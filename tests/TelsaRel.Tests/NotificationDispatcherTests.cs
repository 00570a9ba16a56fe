/*
 * Builds NotificationDispatcher on a NotificationTestBed's config and storage, points every
 * channel at a MessagingStub on loopback, and asserts on what each stub received and on the stored
 * delivery rows. Config is read through a delegate, so a test that edits _bed.Config after setup
 * affects the next dispatch. Alert tests send the bed's captured alert, while test-message tests
 * go through DispatchTestAsync, which returns one result per named channel. IAsyncLifetime
 * rebuilds all fixtures for each test, so the stubs start with nothing received.
 */
using System.Text.Json;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.Stubs.Messaging;

namespace TelsaRel.Tests;

// NotificationDispatcher with its five providers sends a real engine's alerts to the messaging stand-ins on 127.0.0.1
// (Telegram Bot API, Discord webhook, webhook, MAX API, SMTP) and logs every attempt in the storage.
public sealed class NotificationDispatcherTests : IAsyncLifetime
{
    private NotificationTestBed _bed = null!;
    private MessagingStub _stub = null!;
    private NotificationDispatcher _dispatcher = null!;

    public async Task InitializeAsync()
    {
        _bed = await NotificationTestBed.CreateAsync();
        // One free port forms the prefix for the HTTP endpoints, and a second one becomes the SMTP
        // listener's Smtp.Port.
        _stub = MessagingStub.Start($"http://127.0.0.1:{NetworkCheckRunnerTests.FreeTcpPort()}/", NetworkCheckRunnerTests.FreeTcpPort());
        _bed.Config.Notifications = new NotificationSettings
        {
            TelegramEnabled = true,
            TelegramBotTokenProtected = "123:stand-in",
            TelegramChatId = "42",
            TelegramApiUrl = _stub.TelegramApiUrl,
            Discord = { Enabled = true, WebhookUrlProtected = _stub.DiscordWebhookUrl },
            Email = { Enabled = true, SmtpHost = "127.0.0.1", SmtpPort = _stub.Smtp.Port, UseSsl = false, From = "netwatch@club.test", To = "admin@club.test; tech@club.test" },
            Webhook = { Enabled = true, UrlProtected = _stub.WebhookUrl, SecretProtected = "s3cret" },
            Max = { Enabled = true, ApiUrl = _stub.MaxApiUrl, ChatId = "-100", TokenProtected = "max-token" }
        };
        // A lambda rather than a snapshot, so changes to the bed's config are seen on every
        // dispatch.
        _dispatcher = new NotificationDispatcher(() => _bed.Config, _bed.Storage);
    }

    public async Task DisposeAsync()
    {
        // Teardown runs in reverse order of creation: the dispatcher before the stub it posts to,
        // and the bed last.
        _dispatcher.Dispose();
        await _stub.DisposeAsync();
        _bed.Dispose();
    }

    [Fact]
    public async Task Alert_GoesOutOnEveryEnabledChannel_WithItsCommands_AndEveryAttemptIsLogged()
    {
        await _dispatcher.DispatchAsync(_bed.Alert);

        var id = _bed.IncidentId;
        var telegram = Assert.Single(_stub.Telegram.Calls);
        Assert.Equal(("sendMessage", "123:stand-in", "42"), (telegram.Method, telegram.Token, telegram["chat_id"]));
        Assert.Contains($"/ack {id} — принять инцидент", telegram["text"]);
        // Telegram buttons carry the bare ack, mute and status commands, while Discord's custom_id
        // carries the same three with a prefix, in the same order.
        Assert.Equal([$"ack:{id}", "mute:router", "status"], Buttons(JsonDocument.Parse(telegram["reply_markup"]).RootElement.GetProperty("inline_keyboard")[0], "callback_data"));
        var discord = Assert.Single(_stub.Discord.Received).Json;
        Assert.Equal([$"renvetra:ack:{id}", "renvetra:mute:router", "renvetra:status"], Buttons(discord.GetProperty("components")[0].GetProperty("components"), "custom_id"));
        var webhook = Assert.Single(_stub.Webhook.Received);
        Assert.Equal(("s3cret", id, "router"), (webhook.Headers["X-RENVETRA-NetWatch-Secret"], webhook.Json.GetProperty("incidentId").GetString(), webhook.Json.GetProperty("deviceId").GetString()));
        var max = Assert.Single(_stub.Max.Received);
        Assert.Equal(("Bearer max-token", "-100"), (max.Headers["Authorization"], max.Json.GetProperty("chat_id").GetString()));
        Assert.Equal([$"ack:{id}", "mute:router", "status"], Buttons(max.Json.GetProperty("attachments"), "payload"));
        var mail = Assert.Single(_stub.Smtp.Received);
        Assert.Equal(("netwatch@club.test", "RENVETRA NetWatch: Critical"), (mail.From, mail.Subject));
        // The semicolon-separated To value arrives as two recipients with the spaces removed.
        Assert.Equal(["admin@club.test", "tech@club.test"], mail.To);
        Assert.Contains("Главная причина: Устройство router", mail.Body);

        var deliveries = await _bed.Storage.LoadRecentNotificationDeliveriesAsync(10);
        // Order() sorts channel names, so the assertion does not depend on which provider finished
        // first.
        Assert.Equal(["Discord", "Email", "MAX", "Telegram", "Webhook"], deliveries.Select(delivery => delivery.Channel).Order());
        Assert.All(deliveries, delivery => Assert.Equal((true, id, "router", "Critical"), (delivery.Success, delivery.IncidentId, delivery.DeviceId, delivery.EventType)));
    }

    [Theory]
    [InlineData(Refusal.Buttons, true)]
    [InlineData(Refusal.All, false)]
    public async Task DiscordAndMax_RefusingTheFirstSend_AreRetriedWithoutButtons(Refusal refusal, bool delivered)
    {
        // Only Discord and MAX stay enabled, so exactly two delivery rows are expected.
        _bed.Config.Notifications.TelegramEnabled = _bed.Config.Notifications.Email.Enabled = _bed.Config.Notifications.Webhook.Enabled = false;
        // With Buttons refusal the stubs reject requests carrying buttons; with All they reject
        // every request. The expected flow is a first send with buttons that gets 400, then one
        // retry without buttons.
        _stub.Discord.Refuse = _stub.Max.Refuse = refusal;

        await _dispatcher.DispatchAsync(_bed.Alert);

        // For Refusal.Buttons the statuses are [400, 200]; for Refusal.All they are [400, 400].
        var statuses = new[] { 400, delivered ? 200 : 400 };
        Assert.Equal([1, 0], _stub.Discord.Received.Select(request => request.Json.GetProperty("components").GetArrayLength()));
        Assert.Equal([true, false], _stub.Max.Received.Select(request => request.Json.TryGetProperty("attachments", out _)));
        Assert.Equal(statuses, _stub.Discord.Received.Select(request => request.Status));
        Assert.Equal(statuses, _stub.Max.Received.Select(request => request.Status));
        var deliveries = await _bed.Storage.LoadRecentNotificationDeliveriesAsync(10);
        Assert.Equal(["Discord", "MAX"], deliveries.Select(delivery => delivery.Channel).Order());
        Assert.All(deliveries, delivery => Assert.Equal(delivered, delivery.Success));
        // A failed delivery logs the final HTTP status before the response text.
        Assert.All(deliveries.Where(delivery => !delivery.Success), delivery => Assert.StartsWith("HTTP 400: ", delivery.Message));
    }

    [Fact]
    public async Task TestMessage_GoesToOneChannelWithoutCommands_AndDisabledOrUnfilledChannelsFail_Logged()
    {
        // Discord is switched off and Email has no recipients, so both must fail without
        // contacting the stub.
        _bed.Config.Notifications.Discord.Enabled = false;
        _bed.Config.Notifications.Email.To = "";

        // The lowercase "telegram" still finds the Telegram channel, and the message text repeats
        // the name as given.
        var telegram = Assert.Single(await _dispatcher.DispatchTestAsync("telegram"));
        var discord = Assert.Single(await _dispatcher.DispatchTestAsync("Discord"));
        var email = Assert.Single(await _dispatcher.DispatchTestAsync("Email"));
        var unknown = Assert.Single(await _dispatcher.DispatchTestAsync("Pager"));

        Assert.True(telegram.Success, telegram.Message);
        var call = Assert.Single(_stub.Telegram.Calls);
        Assert.StartsWith("RENVETRA NetWatch: тест telegram", call["text"]);
        Assert.DoesNotContain("/ack", call["text"]);
        // A test message carries an empty keyboard rather than leaving reply_markup out.
        Assert.Equal("""{"inline_keyboard":[]}""", call["reply_markup"]);
        Assert.All([discord, email], result => Assert.Equal((false, "Канал выключен или не заполнены настройки"), (result.Success, result.Message)));
        Assert.Equal((false, "Канал уведомлений не найден"), (unknown.Success, unknown.Message));
        Assert.Empty(_stub.Discord.Received);
        Assert.Empty(_stub.Smtp.Received);
        var deliveries = await _bed.Storage.LoadRecentNotificationDeliveriesAsync(10);
        Assert.Equal([("Discord", false), ("Email", false), ("Telegram", true)], deliveries.Select(delivery => (delivery.Channel, delivery.Success)).Order());
        // Test deliveries have no incident, so they are logged with a fixed event type and the
        // device id "system".
        Assert.All(deliveries, delivery => Assert.Equal(("Test notification", "system"), (delivery.EventType, delivery.DeviceId)));
    }

    /// <summary>
    /// Reads one string field from each element of a JSON button array, in array order.
    /// </summary>
    private static string[] Buttons(JsonElement buttons, string field) => [.. buttons.EnumerateArray().Select(button => button.GetProperty(field).GetString()!)];
}
