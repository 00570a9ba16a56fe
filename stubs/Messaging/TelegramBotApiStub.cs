// Stand-in for the Telegram Bot API (https://core.telegram.org/bots/api), part of MessagingStub. It keeps the updates
// that chat users make (PostUserMessage, PressButton) until getUpdates confirms them with its offset, records every
// method call, and answers in the Bot API's form: {"ok":true,"result":...} or {"ok":false,"error_code":N,"description":...}.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Web;

namespace TelsaRel.Stubs.Messaging;

/// <summary>
/// Every chat's updates wait in one shared queue, and getUpdates answers at once; unlike the Bot
/// API, this stub never checks the token, never holds a long poll and knows only three methods.
/// </summary>
public sealed record TelegramCall(DateTimeOffset ReceivedUtc, string Token, string Method, IReadOnlyDictionary<string, string> Fields, int Status, string Reply)
{
    public string this[string field] => Fields.GetValueOrDefault(field, "");
}

public sealed class TelegramBotApiStub(TextWriter? log)
{
    private readonly Lock _gate = new();
    private readonly List<(long Id, string Json)> _updates = [];
    private readonly HashSet<string> _openCallbacks = [];
    private readonly Dictionary<long, long> _lastBotMessage = [];
    private readonly ConcurrentQueue<TelegramCall> _calls = new();
    private long _lastUpdateId;
    private long _lastMessageId;

    public IReadOnlyList<TelegramCall> Calls => [.. _calls];

    /// <summary>The texts the bot sent to <paramref name="chatId"/> with sendMessage, oldest first.</summary>
    public IReadOnlyList<string> SentTo(long chatId) =>
        Calls.Where(call => call is { Method: "sendMessage", Status: 200 } && call["chat_id"] == chatId.ToString()).Select(call => call["text"]).ToList();

    /// <summary>A user in chat <paramref name="chatId"/> writes <paramref name="text"/> to the bot; returns the update_id.</summary>
    public long PostUserMessage(long chatId, string text, string userName = "user")
    {
        lock (_gate)
        {
            var message = new { message_id = ++_lastMessageId, date = Now(), chat = new { id = chatId, type = "private" }, from = User(chatId, userName), text };
            return AddUpdate(id => new { update_id = id, message });
        }
    }

    /// <summary>A user in chat <paramref name="chatId"/> presses a button with <paramref name="data"/> under the bot's last message there; returns the update_id.</summary>
    public long PressButton(long chatId, string data, string userName = "user")
    {
        lock (_gate)
        {
            var callbackId = "cb" + (_lastUpdateId + 1);
            _openCallbacks.Add(callbackId);
            var message = new { message_id = _lastBotMessage.GetValueOrDefault(chatId), date = Now(), chat = new { id = chatId, type = "private" } };
            return AddUpdate(id => new { update_id = id, callback_query = new { id = callbackId, from = User(chatId, userName), chat_instance = chatId.ToString(), message, data } });
        }
    }

    internal (int Status, string Reply) Handle(string token, string method, IReadOnlyDictionary<string, string> fields)
    {
        (int Status, string Reply) answer;
        lock (_gate)
        {
            // Any other method, editMessageText for one, gets the 404 that Telegram gives only to
            // unknown methods.
            answer = method.ToLowerInvariant() switch
            {
                "sendmessage" => SendMessage(fields),
                "answercallbackquery" => AnswerCallbackQuery(fields),
                "getupdates" => GetUpdates(fields),
                _ => Error(404, "Not Found: method not found")
            };
        }

        var call = new TelegramCall(DateTimeOffset.UtcNow, token, method, fields, answer.Status, answer.Reply);
        _calls.Enqueue(call);
        log?.WriteLine("Telegram: " + JsonSerializer.Serialize(new { call.Method, call.Fields, call.Status }, MessagingStub.JsonOptions));
        return answer;
    }

    internal static IReadOnlyDictionary<string, string> ReadFields(HttpListenerRequest request, string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var query = request.QueryString;
        foreach (var key in query.AllKeys.OfType<string>())
        {
            fields[key] = query[key] ?? "";
        }

        if (body.TrimStart().StartsWith('{'))
        {
            foreach (var property in JsonDocument.Parse(body).RootElement.EnumerateObject())
            {
                fields[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
            }
        }
        else
        {
            var form = HttpUtility.ParseQueryString(body);
            foreach (var key in form.AllKeys.OfType<string>())
            {
                fields[key] = form[key] ?? "";
            }
        }

        return fields;
    }

    private (int, string) SendMessage(IReadOnlyDictionary<string, string> fields)
    {
        var chatId = fields.GetValueOrDefault("chat_id", "");
        var text = fields.GetValueOrDefault("text", "");
        if (string.IsNullOrWhiteSpace(chatId))
        {
            return Error(400, "Bad Request: chat_id is empty");
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return Error(400, "Bad Request: message text is empty");
        }

        // Unlike Telegram, this accepts any chat_id, even one that no user has written from, and
        // it leaves the text length, parse_mode and keyboard contents unchecked; only markup that
        // is not a JSON object fails.
        if (fields.TryGetValue("reply_markup", out var markup) && !IsJsonObject(markup))
        {
            return Error(400, "Bad Request: can't parse reply keyboard markup JSON object");
        }

        var messageId = ++_lastMessageId;
        object chat = long.TryParse(chatId, out var numericChat) ? numericChat : chatId;
        if (chat is long id)
        {
            _lastBotMessage[id] = messageId;
        }

        return Ok(new { message_id = messageId, date = Now(), chat = new { id = chat }, text });
    }

    private (int, string) AnswerCallbackQuery(IReadOnlyDictionary<string, string> fields) =>
        _openCallbacks.Remove(fields.GetValueOrDefault("callback_query_id", ""))
            ? Ok(true)
            : Error(400, "Bad Request: query is too old and response timeout expired or query ID is invalid");

    // Telegram forgets every update below the offset it is given, and returns the rest.
    private (int, string) GetUpdates(IReadOnlyDictionary<string, string> fields)
    {
        // A zero or negative offset removes nothing here, whereas Telegram reads a negative offset
        // as counting back from the end of the queue.
        if (long.TryParse(fields.GetValueOrDefault("offset", "0"), out var offset) && offset > 0)
        {
            _updates.RemoveAll(update => update.Id < offset);
        }

        var limit = int.TryParse(fields.GetValueOrDefault("limit", ""), out var requested) ? Math.Clamp(requested, 1, 100) : 100;
        return (200, "{\"ok\":true,\"result\":[" + string.Join(",", _updates.Take(limit).Select(update => update.Json)) + "]}");
    }

    private long AddUpdate(Func<long, object> build)
    {
        var id = ++_lastUpdateId;
        _updates.Add((id, JsonSerializer.Serialize(build(id), MessagingStub.JsonOptions)));
        log?.WriteLine("Telegram: update " + _updates[^1].Json);
        return id;
    }

    private static bool IsJsonObject(string value)
    {
        try
        {
            using var document = JsonDocument.Parse(value);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static object User(long chatId, string userName) => new { id = chatId, is_bot = false, first_name = userName, username = userName };
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static (int, string) Ok(object result) => (200, JsonSerializer.Serialize(new { ok = true, result }, MessagingStub.JsonOptions));
    private static (int, string) Error(int code, string description) =>
        (code, JsonSerializer.Serialize(new { ok = false, error_code = code, description }, MessagingStub.JsonOptions));
}
