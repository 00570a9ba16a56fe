/*
 * Polls a Telegram bot for new updates once per PollAsync call, accepts only those from the
 * configured chat, and turns button callbacks and supported text commands into monitoring actions.
 * Each update goes through ProcessUpdateAsync and then ExecuteCommandAsync, which asks
 * NotificationCommandProcessor first and falls back to its own handling of ack, mute, maintenance
 * and status. The reply goes back through the Bot API. The getUpdates offset is kept in a field,
 * loaded from a file at construction and written back after each batch, so updates already handled
 * are not fetched again after a restart.
 */
using System.Net.Http;
using System.Text.Json;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;

namespace TelsaRel.Service;

public sealed class TelegramCommandPoller : IDisposable
{
    /// <summary>
    /// One client is shared by the getUpdates, sendMessage and answerCallbackQuery calls. It is
    /// released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Loaded once when the instance is built. It starts at 0 if the file is missing, unreadable or
    /// not a number, and offset 0 asks Telegram for every pending update.
    /// </summary>
    private long _offset = LoadOffset();
    /// <summary>
    /// Set by PollAsync before any reply is sent, so SendMessageAsync and AnswerCallbackAsync
    /// depend on being called from inside a poll.
    /// </summary>
    private string _apiUrl = "";

    public async Task PollAsync(AppConfig config, MonitoringEngine engine, SqliteStorage storage, CancellationToken cancellationToken)
    {
        // Polling is skipped unless Telegram is enabled and both a protected token and a target
        // chat id are configured.
        if (engine is null ||
            !config.Notifications.TelegramEnabled ||
            string.IsNullOrWhiteSpace(config.Notifications.TelegramBotTokenProtected) ||
            string.IsNullOrWhiteSpace(config.Notifications.TelegramChatId))
        {
            return;
        }

        var token = SecretProtector.Unprotect(config.Notifications.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _apiUrl = config.Notifications.TelegramApiUrl.TrimEnd('/');
        // With timeout=0 the request returns at once instead of long polling. The offset confirms
        // every update whose id is below it.
        var url = $"{_apiUrl}/bot{token}/getUpdates?timeout=0&offset={_offset}";
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Telegram getUpdates failed: {Status} {Body}", response.StatusCode, body);
            return;
        }

        using var document = JsonDocument.Parse(body);
        // A reply with status 200 is still dropped if its "ok" flag is missing or false.
        if (!document.RootElement.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
        {
            return;
        }

        foreach (var update in document.RootElement.GetProperty("result").EnumerateArray())
        {
            if (update.TryGetProperty("update_id", out var updateId))
            {
                // Advanced before the update is processed. Max keeps the offset from moving
                // backwards if updates arrive out of order. For example, ids 41 and 42 leave the
                // offset at 43.
                _offset = Math.Max(_offset, updateId.GetInt64() + 1);
            }

            await ProcessUpdateAsync(update, token, config, engine, storage, cancellationToken);
        }

        // Written only once the whole batch has gone through, after the loop.
        SaveOffset(_offset);
    }

    private async Task ProcessUpdateAsync(JsonElement update, string token, AppConfig config, MonitoringEngine engine, SqliteStorage storage, CancellationToken cancellationToken)
    {
        // A button press arrives as callback_query. The chat it came from is read from the
        // attached message, and the button's data string is run as the command.
        if (update.TryGetProperty("callback_query", out var callbackQuery))
        {
            var callbackId = callbackQuery.GetProperty("id").GetString() ?? "";
            var data = callbackQuery.TryGetProperty("data", out var dataElement) ? dataElement.GetString() ?? "" : "";
            var callbackChatId = TryReadCallbackChatId(callbackQuery);
            if (string.IsNullOrWhiteSpace(callbackChatId) ||
                !callbackChatId.Equals(config.Notifications.TelegramChatId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var reply = await ExecuteCommandAsync(data, engine, storage, cancellationToken);
            // The callback is answered first, which shows a short toast. The full reply is then
            // also posted as a normal chat message.
            await AnswerCallbackAsync(token, callbackId, reply, cancellationToken);
            await SendMessageAsync(token, callbackChatId, reply, cancellationToken);
            return;
        }

        if (!update.TryGetProperty("message", out var message) ||
            !message.TryGetProperty("text", out var textElement))
        {
            return;
        }

        var chatId = TryReadChatId(message);
        // Messages from any chat other than the configured one are ignored. The raw numeric id
        // text is compared with the configured string.
        if (string.IsNullOrWhiteSpace(chatId) ||
            !chatId.Equals(config.Notifications.TelegramChatId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var text = textElement.GetString() ?? "";
        // Unsupported plain text is ignored without a reply, so ordinary chat in the group gets no
        // help text.
        if (!IsSupportedTextCommand(text))
        {
            return;
        }

        var answer = await ExecuteCommandAsync(text, engine, storage, cancellationToken);
        await SendMessageAsync(token, chatId, answer, cancellationToken);
    }

    private static bool IsSupportedTextCommand(string text)
    {
        return NotificationCommandProcessor.IsSupportedTextCommand(text);
    }

    private static async Task<string> ExecuteCommandAsync(string rawCommand, MonitoringEngine engine, SqliteStorage storage, CancellationToken cancellationToken)
    {
        var result = await NotificationCommandProcessor.ExecuteAsync(rawCommand, engine, storage, "Telegram", cancellationToken);
        // Only commands the shared processor reports as Unknown fall through to the local parsing
        // below.
        if (result.Command != NotificationCommand.Unknown)
        {
            return result.Message;
        }

        var parts = NormalizeCommand(rawCommand).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = parts.Length == 0 ? "" : parts[0].ToLowerInvariant();
        // The argument is read from the raw text rather than from parts, so device names with
        // spaces stay intact.
        var argument = NotificationCommandProcessor.ReadInlineArgument(rawCommand);

        if (command is "ack" or "inc" or "incident")
        {
            var incident = await FindIncidentAsync(storage, argument, cancellationToken);
            if (incident == null)
            {
                return "Инцидент не найден: " + argument;
            }

            await engine.AcknowledgeIncidentAsync(incident, "Telegram", "Принято через Telegram", cancellationToken);
            return "Инцидент принят: " + incident.DeviceName;
        }

        if (command is "mute" or "silence" or "m")
        {
            var device = FindDevice(engine, argument);
            if (device == null)
            {
                return "Устройство не найдено: " + argument;
            }

            await engine.SetMutedAsync(device, true, "Telegram", cancellationToken);
            return "Устройство заглушено: " + device.Device.Name;
        }

        if (command is "maintenance" or "maint" or "to")
        {
            // The default window is 120 minutes. It is replaced only when the argument has at
            // least two tokens and the last one is an integer.
            var endsAt = DateTimeOffset.Now.AddMinutes(120);
            var argumentTokens = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // For "sw01 30" the tokens are ["sw01","30"], giving 30 minutes and device key "sw01".
            // A value of 2 is clamped up to 5. A lone "30" is treated as the device key.
            if (argumentTokens.Length > 1 && int.TryParse(argumentTokens[^1], out var minutes))
            {
                endsAt = DateTimeOffset.Now.AddMinutes(Math.Clamp(minutes, 5, 10080));
                argument = string.Join(' ', argumentTokens[..^1]);
            }

            var device = FindDevice(engine, argument);
            if (device == null)
            {
                return "Устройство не найдено: " + argument;
            }

            await engine.SetMaintenanceAsync(device, endsAt - DateTimeOffset.Now, "Telegram", cancellationToken);
            // The minutes are recomputed after the awaited call and truncated, so the reply can
            // show 119 for a 120-minute window.
            return $"Обслуживание включено: {device.Device.Name}, {Math.Max(0, (int)(endsAt - DateTimeOffset.Now).TotalMinutes)} мин.";
        }

        if (command == "status")
        {
            return BuildStatus(engine);
        }

        // Returned for an empty or unrecognised command, as a usage hint.
        return "RENVETRA NetWatch команды: /status, /ack INC-XXXXXXXX, /mute DEVICE, /maintenance DEVICE 120";
    }

    private static string BuildStatus(MonitoringEngine engine)
    {
        var devices = engine.DeviceStates;
        // Warning, Critical and Offline devices count as problems, while the Critical/Offline line
        // leaves out Warning. With 2 Warning and 1 Offline it shows 3 problems but
        // Critical/Offline 1.
        var problems = devices.Count(device => device.Status is DeviceStatus.Warning or DeviceStatus.Critical or DeviceStatus.Offline);
        return $"RENVETRA NetWatch: статус\nВсего устройств: {devices.Count}\nOnline: {devices.Count(device => device.Status == DeviceStatus.Online)}\nWarning: {devices.Count(device => device.Status == DeviceStatus.Warning)}\nCritical/Offline: {devices.Count(device => device.Status is DeviceStatus.Critical or DeviceStatus.Offline)}\nSuppressed: {devices.Count(device => device.Status == DeviceStatus.Suppressed)}\nАктивных проблем: {problems}";
    }

    private static async Task<IncidentRecord?> FindIncidentAsync(SqliteStorage storage, string key, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var incidents = await storage.LoadActiveIncidentsAsync(cancellationToken);
        // An exact id match wins. Otherwise the first active incident whose id starts with the key
        // is used, so a short prefix is enough.
        return incidents.FirstOrDefault(incident => incident.Id.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
               incidents.FirstOrDefault(incident => incident.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase));
    }

    private static DeviceRuntimeState? FindDevice(MonitoringEngine engine, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Matching tries exact id, then id prefix, then a name substring, all case-insensitive.
        // The first match in DeviceStates order is taken, so an ambiguous key resolves to
        // whichever device is listed first.
        return engine.DeviceStates.FirstOrDefault(state => state.Device.Id.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
               engine.DeviceStates.FirstOrDefault(state => state.Device.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase)) ??
               engine.DeviceStates.FirstOrDefault(state => state.Device.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SendMessageAsync(string token, string chatId, string text, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["chat_id"] = chatId,
            ["text"] = text
        });

        using var response = await _httpClient.PostAsync($"{_apiUrl}/bot{token}/sendMessage", content, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Telegram command reply failed: {Status}", response.StatusCode);
        }
    }

    private async Task AnswerCallbackAsync(string token, string callbackId, string text, CancellationToken cancellationToken)
    {
        // Nothing is sent when the callback has no id.
        if (string.IsNullOrWhiteSpace(callbackId))
        {
            return;
        }

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["callback_query_id"] = callbackId,
            ["text"] = text.Length <= 180 ? text : text[..180],
            ["show_alert"] = "false"
        });

        using var response = await _httpClient.PostAsync($"{_apiUrl}/bot{token}/answerCallbackQuery", content, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Telegram answerCallbackQuery failed: {Status}", response.StatusCode);
        }
    }

    /// <summary>
    /// Drops a leading slash and a bot-name suffix, so "/ack@MyBot INC-1" becomes "ack INC-1": the
    /// '@' is at index 3, and the part from the next space onward is kept.
    /// </summary>
    private static string NormalizeCommand(string text)
    {
        var command = text.Trim();
        if (command.StartsWith('/'))
        {
            command = command[1..];
        }

        var at = command.IndexOf('@');
        if (at >= 0)
        {
            var space = command.IndexOf(' ', at);
            command = space < 0 ? command[..at] : command[..at] + command[space..];
        }

        return command.Trim();
    }

    private static string? TryReadChatId(JsonElement message)
    {
        if (!message.TryGetProperty("chat", out var chat) ||
            !chat.TryGetProperty("id", out var idElement))
        {
            return null;
        }

        // ToString returns the raw JSON text of the id, such as a negative number for a group
        // chat, with no numeric conversion.
        return idElement.ToString();
    }

    private static string? TryReadCallbackChatId(JsonElement callback)
    {
        if (!callback.TryGetProperty("message", out var message))
        {
            return null;
        }

        return TryReadChatId(message);
    }

    private static long LoadOffset()
    {
        try
        {
            // Any I/O or parse failure falls back to 0 rather than stopping construction.
            return File.Exists(AppPaths.TelegramOffsetPath) && long.TryParse(File.ReadAllText(AppPaths.TelegramOffsetPath), out var offset)
                ? offset
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void SaveOffset(long offset)
    {
        try
        {
            // Creates the application directories before writing, so the first save does not fail
            // on a missing folder.
            AppPaths.Ensure();
            File.WriteAllText(AppPaths.TelegramOffsetPath, offset.ToString());
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to save Telegram update offset");
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
