/*
 * Implements five INotificationProvider channels. Each one decides from AppConfig whether it is
 * configured (IsEnabled) and then delivers one NotificationMessage (SendAsync). Configuration and
 * HTTP failures come back as a NotificationProviderResult; network errors and SMTP errors are not
 * caught and propagate to the caller. Tokens, webhook URLs and passwords are stored protected and
 * are decrypted with SecretProtector only at send time. When a message has actions, the Discord
 * and MAX providers first send with interactive buttons and, if that is rejected, retry once
 * without them.
 */
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

public sealed class TelegramNotificationProvider : INotificationProvider
{
    private readonly HttpClient _httpClient;

    public TelegramNotificationProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string Channel => "Telegram";

    /// <summary>
    /// Only checks that the values are present and never decrypts them. A stored token that fails
    /// to decrypt passes this check and is reported as a failure by SendAsync.
    /// </summary>
    public bool IsEnabled(AppConfig config) =>
        config.Notifications.TelegramEnabled &&
        !string.IsNullOrWhiteSpace(config.Notifications.TelegramBotTokenProtected) &&
        !string.IsNullOrWhiteSpace(config.Notifications.TelegramChatId);

    public async Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken)
    {
        var token = SecretProtector.Unprotect(config.Notifications.TelegramBotTokenProtected);
        var chatId = config.Notifications.TelegramChatId.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return NotificationProviderResult.Failed(Channel, chatId, "Telegram token is empty or cannot be decrypted");
        }

        // TrimEnd('/') prevents a base URL that ends in a slash from producing a double slash
        // before "bot". The decrypted token becomes part of the request path.
        var url = $"{config.Notifications.TelegramApiUrl.TrimEnd('/')}/bot{token}/sendMessage";
        // The request body is form-encoded, so reply_markup travels as a JSON string inside one
        // form field.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["chat_id"] = chatId,
            ["text"] = message.ToPlainTextWithCommands(),
            ["reply_markup"] = BuildTelegramReplyMarkup(message)
        });

        using var response = await _httpClient.PostAsync(url, content, cancellationToken);
        // The body is read on every response but used only in the failure text, where the status
        // code and the raw response are reported together.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        return response.IsSuccessStatusCode
            ? NotificationProviderResult.Sent(Channel, chatId, "Отправлено")
            : NotificationProviderResult.Failed(Channel, chatId, $"HTTP {(int)response.StatusCode}: {payload}");
    }

    private static string BuildTelegramReplyMarkup(NotificationMessage message)
    {
        if (!message.HasActions)
        {
            // With no actions, an empty inline_keyboard is still sent instead of leaving the field
            // out.
            return JsonSerializer.Serialize(new { inline_keyboard = Array.Empty<object>() });
        }

        // One row of three buttons. The ack and mute callback data are cut to 64 characters; the
        // status command is passed unchanged.
        var buttons = new[]
        {
            new[]
            {
                new { text = "Принял", callback_data = TruncateCallback(message.AckCommand) },
                new { text = "Заглушить", callback_data = TruncateCallback(message.MuteCommand) },
                new { text = "Статус", callback_data = message.StatusCommand }
            }
        };
        return JsonSerializer.Serialize(new { inline_keyboard = buttons });
    }

    /// <summary>
    /// Keeps the first 64 UTF-16 chars; for example, a 70-char command loses its last 6 chars,
    /// while shorter values pass through as they are.
    /// </summary>
    private static string TruncateCallback(string value) => value.Length <= 64 ? value : value[..64];
}

public sealed class DiscordNotificationProvider : INotificationProvider
{
    private readonly HttpClient _httpClient;

    public DiscordNotificationProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string Channel => "Discord";

    public bool IsEnabled(AppConfig config) =>
        config.Notifications.Discord.Enabled && !string.IsNullOrWhiteSpace(config.Notifications.Discord.WebhookUrlProtected);

    public async Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken)
    {
        // If the decrypted value is empty or not an absolute URI, the method fails with an empty
        // target and no request is sent.
        if (!Uri.TryCreate(SecretProtector.Unprotect(config.Notifications.Discord.WebhookUrlProtected), UriKind.Absolute, out var uri))
        {
            return NotificationProviderResult.Failed(Channel, target: "", message: "Discord webhook URL is invalid");
        }

        // A retry happens only when the first attempt failed and the message has actions. The
        // second attempt drops the components, and its result is returned as is, so the first
        // attempt's error text is lost.
        var result = await SendDiscordPayloadAsync(uri, message, includeComponents: true, cancellationToken);
        if (!result.Success && message.HasActions)
        {
            return await SendDiscordPayloadAsync(uri, message, includeComponents: false, cancellationToken);
        }

        return result;
    }

    private async Task<NotificationProviderResult> SendDiscordPayloadAsync(Uri uri, NotificationMessage message, bool includeComponents, CancellationToken cancellationToken)
    {
        // content repeats the full plain text with commands, while the embed carries the title,
        // the text and three inline fields.
        var payload = JsonSerializer.Serialize(new
        {
            content = message.ToPlainTextWithCommands(),
            embeds = new[]
            {
                new
                {
                    title = message.Title,
                    description = message.Text,
                    color = ColorForStatus(message.Status),
                    fields = new[]
                    {
                        new { name = "Статус", value = message.Status, inline = true },
                        new { name = "Главная причина", value = message.RootCauseDeviceName, inline = true },
                        new { name = "Затронуто ниже", value = message.AffectedDeviceCount.ToString(), inline = true }
                    }
                }
            },
            components = includeComponents ? BuildDiscordComponents(message) : Array.Empty<object>()
        });

        // Only the host is reported as the target, so the rest of the decrypted webhook URL stays
        // out of the result.
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(uri, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return response.IsSuccessStatusCode
            ? NotificationProviderResult.Sent(Channel, uri.Host, "Отправлено")
            : NotificationProviderResult.Failed(Channel, uri.Host, $"HTTP {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// Returns one nested object whose components are three labelled entries. Each custom_id is
    /// prefixed with "renvetra:", and the status entry uses a fixed id instead of
    /// message.StatusCommand.
    /// </summary>
    private static object[] BuildDiscordComponents(NotificationMessage message)
    {
        if (!message.HasActions)
        {
            return [];
        }

        return
        [
            new
            {
                type = 1,
                components = new object[]
                {
                    new { type = 2, style = 2, label = "Принял", custom_id = $"renvetra:{message.AckCommand}" },
                    new { type = 2, style = 2, label = "Заглушить", custom_id = $"renvetra:{message.MuteCommand}" },
                    new { type = 2, style = 1, label = "Статус", custom_id = "renvetra:status" }
                }
            }
        ];
    }

    /// <summary>
    /// Only "Warning" (any casing) gets the first colour. Every other status, including unknown
    /// ones, gets the second.
    /// </summary>
    private static int ColorForStatus(string status) =>
        status.Equals("Warning", StringComparison.OrdinalIgnoreCase) ? 0xC68A12 : 0xBF2A2A;
}

public sealed class EmailNotificationProvider : INotificationProvider
{
    public string Channel => "Email";

    /// <summary>
    /// Checks presence only. To may list several addresses and is parsed in SendAsync.
    /// </summary>
    public bool IsEnabled(AppConfig config)
    {
        var email = config.Notifications.Email;
        return email.Enabled &&
               !string.IsNullOrWhiteSpace(email.SmtpHost) &&
               !string.IsNullOrWhiteSpace(email.From) &&
               !string.IsNullOrWhiteSpace(email.To);
    }

    public async Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken)
    {
        var email = config.Notifications.Email;
        // Invalid From or recipient addresses throw here or in To.Add; they are not turned into a
        // failed result.
        using var mail = new MailMessage
        {
            From = new MailAddress(email.From),
            Subject = message.Title,
            Body = message.ToPlainText()
        };
        // Splits on commas or semicolons, trims each part and drops empty ones. For example, "a,
        // b;" yields two recipients, a and b.
        foreach (var recipient in email.To.Split([",", ";"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            mail.To.Add(recipient);
        }

        using var smtp = new SmtpClient(email.SmtpHost, email.SmtpPort)
        {
            EnableSsl = email.UseSsl
        };
        // The password is decrypted unconditionally, but credentials are attached only when a
        // username is set; otherwise none are assigned here.
        var password = SecretProtector.Unprotect(email.PasswordProtected);
        if (!string.IsNullOrWhiteSpace(email.Username))
        {
            smtp.Credentials = new System.Net.NetworkCredential(email.Username, password);
        }

        // The registration hooks SendAsyncCancel to the token for as long as the send runs and is
        // removed when the method exits.
        using var registration = cancellationToken.Register(smtp.SendAsyncCancel);
        await smtp.SendMailAsync(mail, cancellationToken);
        // The reported target is the raw To string, not the parsed recipient list.
        return NotificationProviderResult.Sent(Channel, email.To, "Отправлено");
    }
}

public sealed class WebhookNotificationProvider : INotificationProvider
{
    private readonly HttpClient _httpClient;

    public WebhookNotificationProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string Channel => "Webhook";

    public bool IsEnabled(AppConfig config) =>
        config.Notifications.Webhook.Enabled && !string.IsNullOrWhiteSpace(config.Notifications.Webhook.UrlProtected);

    public async Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken)
    {
        // If the decrypted URL is empty or invalid, the method fails with an empty target before
        // any request is sent.
        if (!Uri.TryCreate(SecretProtector.Unprotect(config.Notifications.Webhook.UrlProtected), UriKind.Absolute, out var uri))
        {
            return NotificationProviderResult.Failed(Channel, target: "", message: "Webhook URL is invalid");
        }

        // The JSON property names come straight from these member names, such as "evt" for
        // EventType, so renaming a member changes the payload that receivers get.
        var payload = new
        {
            product = "RENVETRA NetWatch",
            evt = message.EventType,
            incidentId = message.IncidentId,
            deviceId = message.DeviceId,
            deviceName = message.DeviceName,
            status = message.Status,
            rootCauseDeviceName = message.RootCauseDeviceName,
            affectedDeviceCount = message.AffectedDeviceCount,
            text = message.Text
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        // The header is added only when the decrypted secret is not blank; the secret value itself
        // is sent as the header.
        var secret = SecretProtector.Unprotect(config.Notifications.Webhook.SecretProtected);
        if (!string.IsNullOrWhiteSpace(secret))
        {
            request.Headers.Add("X-RENVETRA-NetWatch-Secret", secret);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return response.IsSuccessStatusCode
            ? NotificationProviderResult.Sent(Channel, uri.Host, "Отправлено")
            : NotificationProviderResult.Failed(Channel, uri.Host, $"HTTP {(int)response.StatusCode}: {body}");
    }
}

public sealed class MaxNotificationProvider : INotificationProvider
{
    private readonly HttpClient _httpClient;

    public MaxNotificationProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string Channel => "MAX";

    public bool IsEnabled(AppConfig config) =>
        config.Notifications.Max.Enabled &&
        !string.IsNullOrWhiteSpace(config.Notifications.Max.ApiUrl) &&
        !string.IsNullOrWhiteSpace(config.Notifications.Max.TokenProtected) &&
        !string.IsNullOrWhiteSpace(config.Notifications.Max.ChatId);

    public async Task<NotificationProviderResult> SendAsync(NotificationMessage message, AppConfig config, CancellationToken cancellationToken)
    {
        var max = config.Notifications.Max;
        // Unlike the other URLs here, ApiUrl is stored in plain form and is not passed through
        // SecretProtector.
        if (!Uri.TryCreate(max.ApiUrl, UriKind.Absolute, out var uri))
        {
            return NotificationProviderResult.Failed(Channel, target: "", message: "MAX API URL is invalid");
        }

        var token = SecretProtector.Unprotect(max.TokenProtected);
        if (string.IsNullOrWhiteSpace(token))
        {
            return NotificationProviderResult.Failed(Channel, max.ChatId, "MAX token is empty or cannot be decrypted");
        }

        // The first attempt always includes the attachments key, which is an empty array when the
        // message has no actions.
        var payload = BuildMaxPayload(max.ChatId, message, includeButtons: true);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return NotificationProviderResult.Sent(Channel, max.ChatId, "Отправлено");
        }

        // If the buttonless retry also fails, the result below reports the first response's status
        // and body, not the retry's.
        if (message.HasActions)
        {
            var plain = await SendMaxPayloadAsync(uri, token, max.ChatId, message, includeButtons: false, cancellationToken);
            if (plain.Success)
            {
                return plain;
            }
        }

        return NotificationProviderResult.Failed(Channel, max.ChatId, $"HTTP {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// Sends one request with or without buttons and maps its status to a result. SendAsync uses it
    /// only for the buttonless retry.
    /// </summary>
    private async Task<NotificationProviderResult> SendMaxPayloadAsync(Uri uri, string token, string chatId, NotificationMessage message, bool includeButtons, CancellationToken cancellationToken)
    {
        var payload = BuildMaxPayload(chatId, message, includeButtons);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return response.IsSuccessStatusCode
            ? NotificationProviderResult.Sent(Channel, chatId, "Отправлено")
            : NotificationProviderResult.Failed(Channel, chatId, $"HTTP {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// With includeButtons false, the attachments key is left out entirely rather than sent as an
    /// empty array.
    /// </summary>
    private static string BuildMaxPayload(string chatId, NotificationMessage message, bool includeButtons)
    {
        if (!includeButtons)
        {
            return JsonSerializer.Serialize(new
            {
                chat_id = chatId,
                text = message.ToPlainTextWithCommands()
            });
        }

        return JsonSerializer.Serialize(new
        {
            chat_id = chatId,
            text = message.ToPlainTextWithCommands(),
            attachments = BuildMaxButtons(message)
        });
    }

    /// <summary>
    /// Builds a flat list of text/payload pairs. Unlike the Telegram and Discord variants, the
    /// commands are neither truncated nor prefixed.
    /// </summary>
    private static object[] BuildMaxButtons(NotificationMessage message)
    {
        if (!message.HasActions)
        {
            return [];
        }

        return
        [
            new { text = "Принял", payload = message.AckCommand },
            new { text = "Заглушить", payload = message.MuteCommand },
            new { text = "Статус", payload = message.StatusCommand }
        ];
    }
}
