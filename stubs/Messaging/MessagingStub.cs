// Stand-in for the outside services that RENVETRA NetWatch sends alerts to and takes commands from: the Telegram Bot
// API (TelegramBotApiStub), a Discord webhook, a generic webhook receiver and the MAX API (ReceiverStub each), all on one
// loopback HTTP prefix, and an SMTP server (SmtpStub). Everything sent to it is recorded and written to the log.
//   {Url}telegram/bot{token}/{method}     the Bot API: sendMessage, answerCallbackQuery, getUpdates
//   {Url}telegram/chat/{chatId}            POST a text: a user in that chat writes it to the bot
//   {Url}telegram/chat/{chatId}/button     POST callback data: a user in that chat presses a button with it
//   {Url}discord/..., {Url}webhook/..., {Url}max/...   the receivers (any path below them)
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelsaRel.Stubs.Messaging;

/// <summary>How a receiver answers: take everything, refuse a request that carries buttons, or refuse every request.</summary>
public enum Refusal
{
    None,
    Buttons,
    All
}

public sealed record ReceivedRequest(DateTimeOffset ReceivedUtc, string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body, int Status)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}

public sealed class MessagingStub : IAsyncDisposable
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly LoopbackHttpStub _http;

    private MessagingStub(string url, int smtpPort, TextWriter? log)
    {
        Telegram = new TelegramBotApiStub(log);
        Discord = new ReceiverStub("Discord", "components", log);
        Webhook = new ReceiverStub("Webhook", null, log);
        Max = new ReceiverStub("MAX", "attachments", log);
        Smtp = SmtpStub.Start(smtpPort, log);
        _http = new LoopbackHttpStub(url, Answer);
    }

    public string Url => _http.Url;
    public TelegramBotApiStub Telegram { get; }
    public ReceiverStub Discord { get; }
    public ReceiverStub Webhook { get; }
    public ReceiverStub Max { get; }
    public SmtpStub Smtp { get; }

    public string TelegramApiUrl => Url + "telegram";
    public string DiscordWebhookUrl => Url + "discord/api/webhooks/1/stand-in";
    public string WebhookUrl => Url + "webhook";
    public string MaxApiUrl => Url + "max/messages";

    /// <summary>Starts the HTTP stand-ins on <paramref name="url"/> (a loopback prefix ending in '/') and SMTP on 127.0.0.1:<paramref name="smtpPort"/>.</summary>
    public static MessagingStub Start(string url, int smtpPort, TextWriter? log = null) => new(url, smtpPort, log);

    private (int, string) Answer(HttpListenerRequest request, string body)
    {
        try
        {
            return Route(request, (request.Url?.AbsolutePath ?? "").Trim('/').Split('/'), body);
        }
        catch (JsonException)
        {
            return (400, JsonSerializer.Serialize(new { ok = false, error = "Тело запроса — не JSON" }, JsonOptions));
        }
    }

    private (int Status, string Reply) Route(HttpListenerRequest request, string[] segments, string body) =>
        segments switch
        {
            ["telegram", var bot, var method] when bot.StartsWith("bot", StringComparison.Ordinal) =>
                Telegram.Handle(bot[3..], method, TelegramBotApiStub.ReadFields(request, body)),
            ["telegram", "chat", var chat] when long.TryParse(chat, out var chatId) => Posted(Telegram.PostUserMessage(chatId, body)),
            ["telegram", "chat", var chat, "button"] when long.TryParse(chat, out var chatId) => Posted(Telegram.PressButton(chatId, body)),
            ["discord", ..] => Discord.Handle(request, body),
            ["webhook", ..] => Webhook.Handle(request, body),
            ["max", ..] => Max.Handle(request, body),
            _ => (404, JsonSerializer.Serialize(new { ok = false, error = $"Нет такого адреса: {request.HttpMethod} {request.Url?.AbsolutePath}" }, JsonOptions))
        };

    private static (int, string) Posted(long updateId) => (200, JsonSerializer.Serialize(new { ok = true, update_id = updateId }));

    public async ValueTask DisposeAsync()
    {
        await _http.DisposeAsync();
        await Smtp.DisposeAsync();
    }
}

/// <summary>A webhook-style receiver (Discord, generic webhook, MAX): records each request and answers 200, or refuses with 400.</summary>
public sealed class ReceiverStub(string name, string? buttonsField, TextWriter? log)
{
    private readonly ConcurrentQueue<ReceivedRequest> _received = new();

    public string Name => name;
    public Refusal Refuse { get; set; }
    public IReadOnlyList<ReceivedRequest> Received => [.. _received];

    internal (int Status, string Reply) Handle(HttpListenerRequest request, string body)
    {
        var (status, reply) = Refuse switch
        {
            Refusal.All => (400, $"{name}: запрос отклонён (заглушка настроена отказывать всем)"),
            Refusal.Buttons when HasButtons(body) => (400, $"{name}: кнопки ({buttonsField}) не принимаются"),
            _ => (200, "")
        };
        var headers = request.Headers.AllKeys.OfType<string>().ToDictionary(key => key, key => request.Headers[key] ?? "", StringComparer.OrdinalIgnoreCase);
        var received = new ReceivedRequest(DateTimeOffset.UtcNow, request.HttpMethod, request.Url?.PathAndQuery ?? "", headers, body, status);
        _received.Enqueue(received);
        log?.WriteLine($"{name}: " + JsonSerializer.Serialize(new { received.Method, received.Path, received.Status, received.Body }, MessagingStub.JsonOptions));
        return status == 200
            ? (200, JsonSerializer.Serialize(new { ok = true, id = _received.Count }))
            : (status, JsonSerializer.Serialize(new { ok = false, message = reply }, MessagingStub.JsonOptions));
    }

    private bool HasButtons(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return buttonsField is not null &&
                   document.RootElement.TryGetProperty(buttonsField, out var buttons) &&
                   buttons.ValueKind == JsonValueKind.Array && buttons.GetArrayLength() > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
