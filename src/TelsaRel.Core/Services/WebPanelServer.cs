/*
 * Runs a small HTTP server on localhost that serves a read-only status page, a JSON status
 * endpoint, and two POST callback endpoints that turn chat-bot payloads into notification
 * commands. Start opens an HttpListener and starts a background accept loop, and each accepted
 * request is routed by HandleAsync on its own task. The Discord and MAX handlers share the same
 * sequence: check the method, read the body, authorize, parse the JSON into a
 * ParsedCommandCallback, run CommandHandler, then write JSON. Status and HTML pages re-read
 * config, active incidents and 24-hour uptime from storage on every request. Stop cancels the
 * shared token and tears down the listener, which ends the loop.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NSec.Cryptography;
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

public sealed class WebPanelServer : IDisposable
{
    /// <summary>
    /// Source of stored config, active incidents and uptime summaries for both status renderings.
    /// </summary>
    private readonly SqliteStorage _storage;
    /// <summary>
    /// Read on every Start and on every callback, so the enable flag, port, secrets and public key
    /// are always taken fresh; a port change still only applies when Start is called again.
    /// </summary>
    private readonly Func<AppConfig> _configAccessor;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Remembered so Start can tell whether a running listener already uses the configured port;
    /// Url reports it even after Stop.
    /// </summary>
    private int _port;

    public WebPanelServer(SqliteStorage storage, Func<AppConfig> configAccessor)
    {
        _storage = storage;
        _configAccessor = configAccessor;
    }

    public bool IsRunning => _listener?.IsListening == true;
    public string Url => $"http://localhost:{_port}/";
    /// <summary>
    /// Set by the owner to execute parsed commands; while it is null every callback still
    /// authenticates and parses but returns a failed result.
    /// </summary>
    public Func<NotificationCommandRequest, CancellationToken, Task<NotificationCommandResult>>? CommandHandler { get; set; }

    /// <summary>
    /// Can be called again after a config change: it stops the server when the panel is disabled,
    /// does nothing if the server is already listening on the configured port, and otherwise
    /// restarts on the new port.
    /// </summary>
    public void Start()
    {
        var config = _configAccessor();
        if (!config.App.WebPanelEnabled)
        {
            Stop();
            return;
        }

        var port = config.App.WebPanelPort;
        if (IsRunning && port == _port)
        {
            return;
        }

        // Stop runs first so the old listener and token are released before the new ones replace
        // the fields.
        Stop();
        _port = port;
        _cts = new CancellationTokenSource();
        var cancellationToken = _cts.Token;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://localhost:{_port}/");
        _listener.Start();
        // The loop receives the token by value, so a later restart with a new _cts never revives
        // an old loop.
        _loop = Task.Run(() => ListenAsync(cancellationToken));
        Log.Information("Web panel started at {Url}", Url);
    }

    /// <summary>
    /// Cancelling the token first makes a pending WaitAsync in ListenAsync throw
    /// OperationCanceledException, so the loop exits instead of logging an error; errors from Stop
    /// or Close are only logged at debug level.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Web panel stop failed");
        }
        finally
        {
            // The fields are cleared even when shutdown throws, so IsRunning reports false and a
            // later Start builds everything anew.
            _listener = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Accepts requests until the token is cancelled or the listener is gone; cancellation and
    /// disposal end the loop, and any other accept error is logged before the loop keeps going.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The field is re-read on each pass, so a listener cleared by Stop ends the loop even
            // if cancellation has not been seen yet.
            HttpListener? listener = _listener;
            if (listener is null || !listener.IsListening)
            {
                break;
            }

            HttpListenerContext context;
            try
            {
                // WaitAsync lets cancellation interrupt the wait for a request, which
                // GetContextAsync alone does not accept.
                context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Web panel listener error");
                continue;
            }

            // Each request runs on its own task so a slow handler never blocks the next accept;
            // the handler receives the loop token, so requests still running see the cancellation
            // from Stop.
            _ = Task.Run(() => HandleAsync(context, cancellationToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// Routes by exact path without case sensitivity; every unknown path, including the root, gets
    /// the HTML page, and any exception becomes a 500 plain-text reply.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Trailing slashes are trimmed so "/api/status/" matches "/api/status"; the root "/"
            // becomes an empty string and falls through to the HTML page.
            string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
            if (path.Equals("/api/status", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(context, await BuildStatusAsync(cancellationToken), cancellationToken);
                return;
            }

            if (path.Equals("/api/bot/health", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(context, new
                {
                    ok = true,
                    endpoints = new[] { "/api/bot/discord", "/api/bot/max" },
                    timeUtc = DateTimeOffset.UtcNow
                }, cancellationToken);
                return;
            }

            if (path.Equals("/api/bot/discord", StringComparison.OrdinalIgnoreCase))
            {
                await HandleDiscordCallbackAsync(context, cancellationToken);
                return;
            }

            if (path.Equals("/api/bot/max", StringComparison.OrdinalIgnoreCase))
            {
                await HandleMaxCallbackAsync(context, cancellationToken);
                return;
            }

            await WriteHtmlAsync(context, await BuildHtmlAsync(cancellationToken), cancellationToken);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Web panel request failed");
            try
            {
                // Setting the status can itself throw when the response has already been closed or
                // partly sent, in which case the inner catch aborts the connection.
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                await WriteTextAsync(context, "Internal error", "text/plain; charset=utf-8", cancellationToken);
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }

    /// <summary>
    /// Reads the body before authorizing because the Ed25519 check signs the raw body; an unsigned
    /// request falls back to the shared secret.
    /// </summary>
    private async Task HandleDiscordCallbackAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            await WriteJsonAsync(context, new { ok = false, error = "POST required" }, cancellationToken);
            return;
        }

        string body = await ReadBodyAsync(context.Request, cancellationToken);
        AppConfig config = _configAccessor();
        if (!IsDiscordRequestAuthorized(context.Request, body, config))
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            await WriteJsonAsync(context, new { ok = false, error = "Unauthorized" }, cancellationToken);
            return;
        }

        ParsedCommandCallback callback;
        try
        {
            callback = ParseDiscordCallback(body);
        }
        catch (JsonException)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { ok = false, error = "Invalid JSON" }, cancellationToken);
            return;
        }

        // A ping is answered with type 1 before the command check, because a ping carries no
        // command and would otherwise get a 400.
        if (callback.IsPing)
        {
            await WriteJsonAsync(context, new
            {
                type = 1
            }, cancellationToken);
            return;
        }

        if (string.IsNullOrWhiteSpace(callback.Command))
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { ok = false, error = "Command not found" }, cancellationToken);
            return;
        }

        NotificationCommandResult result = await ExecuteNotificationCommandAsync(new NotificationCommandRequest
        {
            Channel = "Discord",
            Command = callback.Command,
            Actor = callback.Actor,
            RequestId = callback.RequestId
        }, cancellationToken);

        // Interaction payloads get a response in Discord's interaction shape with the result
        // message, always with status 200; any other payload gets the generic
        // ok/channel/message/data JSON with 400 on failure.
        if (callback.IsInteraction)
        {
            await WriteJsonAsync(context, new
            {
                type = 4,
                data = new
                {
                    content = result.Message,
                    flags = 64
                }
            }, cancellationToken);
            return;
        }

        context.Response.StatusCode = result.Success ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
        await WriteJsonAsync(context, new
        {
            ok = result.Success,
            channel = "Discord",
            message = result.Message,
            data = result.Data
        }, cancellationToken);
    }

    /// <summary>
    /// Same flow as the Discord handler, but authorization is only by shared secret, and there is
    /// neither a ping case nor an interaction-style reply.
    /// </summary>
    private async Task HandleMaxCallbackAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            await WriteJsonAsync(context, new { ok = false, error = "POST required" }, cancellationToken);
            return;
        }

        string body = await ReadBodyAsync(context.Request, cancellationToken);
        AppConfig config = _configAccessor();
        if (!IsSharedSecretAuthorized(context.Request, config))
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            await WriteJsonAsync(context, new { ok = false, error = "Unauthorized" }, cancellationToken);
            return;
        }

        ParsedCommandCallback callback;
        try
        {
            callback = ParseMaxCallback(body);
        }
        catch (JsonException)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { ok = false, error = "Invalid JSON" }, cancellationToken);
            return;
        }

        if (string.IsNullOrWhiteSpace(callback.Command))
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { ok = false, error = "Command not found" }, cancellationToken);
            return;
        }

        NotificationCommandResult result = await ExecuteNotificationCommandAsync(new NotificationCommandRequest
        {
            Channel = "MAX",
            Command = callback.Command,
            Actor = callback.Actor,
            RequestId = callback.RequestId
        }, cancellationToken);
        context.Response.StatusCode = result.Success ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
        await WriteJsonAsync(context, new
        {
            ok = result.Success,
            channel = "MAX",
            message = result.Message,
            data = result.Data
        }, cancellationToken);
    }

    /// <summary>
    /// Turns a missing handler or a handler exception into a failed result, so callers always
    /// receive a result to serialize.
    /// </summary>
    private async Task<NotificationCommandResult> ExecuteNotificationCommandAsync(NotificationCommandRequest request, CancellationToken cancellationToken)
    {
        if (CommandHandler is null)
        {
            return NotificationCommandResult.Failed("Command handler is not configured");
        }

        try
        {
            return await CommandHandler(request, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a failure; it reaches the
            // catch-all in HandleAsync, which tries to send a 500.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Notification command failed: {Channel} {Command}", request.Channel, request.Command);
            return NotificationCommandResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Tries command sources in order: a top-level "command", then the interaction "data" object,
    /// then a top-level "content", then "message.content". The first value that is not blank wins.
    /// Malformed JSON throws JsonException, which the caller turns into a 400.
    /// </summary>
    private static ParsedCommandCallback ParseDiscordCallback(string body)
    {
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        // isInteraction is true whenever an integer "type" can be read, for example 2, not only
        // for type 1; when the field is missing, type stays 0, so the ping check cannot fire.
        bool isInteraction = TryReadInt(root, "type", out int type);
        if (type == 1)
        {
            return new ParsedCommandCallback
            {
                IsInteraction = true,
                IsPing = true,
                RequestId = ReadString(root, "id")
            };
        }

        string command = ReadString(root, "command");
        if (string.IsNullOrWhiteSpace(command) && TryGetProperty(root, "data", out JsonElement data))
        {
            command = ReadDiscordDataCommand(data);
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            command = ReadString(root, "content");
        }

        if (string.IsNullOrWhiteSpace(command) && TryGetProperty(root, "message", out JsonElement message))
        {
            command = ReadString(message, "content");
        }

        return new ParsedCommandCallback
        {
            IsInteraction = isInteraction,
            Command = command,
            Actor = ReadDiscordActor(root),
            RequestId = ReadString(root, "id")
        };
    }

    /// <summary>
    /// Searches the root, then "callback", then "message", then "message.body", each time for
    /// "command", "payload", "data" or "text" in that order. A field that holds an object reads as
    /// blank, so the search moves on. Example: {"message":{"body":{"text":"status"}}} finds nothing
    /// at the first three levels and yields "status" from the body.
    /// </summary>
    private static ParsedCommandCallback ParseMaxCallback(string body)
    {
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        string command = ReadFirstString(root, "command", "payload", "data", "text");
        if (string.IsNullOrWhiteSpace(command) && TryGetProperty(root, "callback", out JsonElement callback))
        {
            command = ReadFirstString(callback, "command", "payload", "data", "text");
        }

        if (string.IsNullOrWhiteSpace(command) && TryGetProperty(root, "message", out JsonElement message))
        {
            command = ReadFirstString(message, "command", "payload", "data", "text");
            if (string.IsNullOrWhiteSpace(command) && TryGetProperty(message, "body", out JsonElement messageBody))
            {
                command = ReadFirstString(messageBody, "command", "payload", "data", "text");
            }
        }

        // RequestId is whichever of update_id, callback_id, message_id or id is first non-blank,
        // so numeric ids are returned as their JSON text.
        return new ParsedCommandCallback
        {
            Command = command,
            Actor = ReadMaxActor(root),
            RequestId = ReadFirstString(root, "update_id", "callback_id", "message_id", "id")
        };
    }

    /// <summary>
    /// Builds a text command from interaction data. A button custom_id takes priority and is
    /// normalized; "status" and "help" pass through bare; other names get an id argument from named
    /// options or from the first option that is not blank. Example: name "mute" with option
    /// incident=42 gives "mute 42".
    /// </summary>
    private static string ReadDiscordDataCommand(JsonElement data)
    {
        string customId = ReadString(data, "custom_id");
        if (!string.IsNullOrWhiteSpace(customId))
        {
            return NotificationCommandProcessor.NormalizeCommand(customId);
        }

        string name = ReadString(data, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        if (name.Equals("status", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            return name;
        }

        // An option that exists but has a blank value yields "" rather than null, which stops the
        // fallback chain early; the blank id then drops the argument below.
        string? id = ReadDiscordOption(data, "id")
                     ?? ReadDiscordOption(data, "incident")
                     ?? ReadDiscordOption(data, "incident_id")
                     ?? ReadDiscordOption(data, "device")
                     ?? ReadDiscordOption(data, "device_id")
                     ?? ReadFirstDiscordOption(data);

        // "maint" is accepted as an alias, and the output always uses the word "maintenance".
        // Example: name "maint" with option id=7 and no minutes or duration gives "maintenance 7
        // 15".
        if (name.Equals("maintenance", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("maint", StringComparison.OrdinalIgnoreCase))
        {
            string minutes = ReadDiscordOption(data, "minutes")
                             ?? ReadDiscordOption(data, "duration")
                             ?? "15";
            // Without a target the maintenance command is dropped to an empty string, which the
            // handler reports as "Command not found".
            return string.IsNullOrWhiteSpace(id) ? "" : $"maintenance {id} {minutes}";
        }

        return string.IsNullOrWhiteSpace(id) ? name : $"{name} {id}";
    }

    /// <summary>
    /// Returns the value of the first option whose name matches without case sensitivity; null
    /// means no such option or no options array, while "" means the option exists but has no scalar
    /// value.
    /// </summary>
    private static string? ReadDiscordOption(JsonElement data, string name)
    {
        if (!TryGetProperty(data, "options", out JsonElement options) ||
            options.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (JsonElement option in options.EnumerateArray())
        {
            if (ReadString(option, "name").Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return ReadString(option, "value");
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the value of the first option that is not blank, regardless of its name, as a last
    /// resort for the target id.
    /// </summary>
    private static string ReadFirstDiscordOption(JsonElement data)
    {
        if (!TryGetProperty(data, "options", out JsonElement options) ||
            options.ValueKind != JsonValueKind.Array)
        {
            return "";
        }

        foreach (JsonElement option in options.EnumerateArray())
        {
            string value = ReadString(option, "value");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Prefers the guild member's user, then a top-level user, then a message author, taking the
    /// global display name before the username; empty when none are present.
    /// </summary>
    private static string ReadDiscordActor(JsonElement root)
    {
        return ReadNestedString(root, "member", "user", "global_name")
               ?? ReadNestedString(root, "member", "user", "username")
               ?? ReadNestedString(root, "user", "global_name")
               ?? ReadNestedString(root, "user", "username")
               ?? ReadNestedString(root, "author", "username")
               ?? "";
    }

    /// <summary>
    /// Looks at the user, then the sender, then the message sender, taking the name before the
    /// username; empty when none are present.
    /// </summary>
    private static string ReadMaxActor(JsonElement root)
    {
        return ReadNestedString(root, "user", "name")
               ?? ReadNestedString(root, "user", "username")
               ?? ReadNestedString(root, "sender", "name")
               ?? ReadNestedString(root, "sender", "username")
               ?? ReadNestedString(root, "message", "sender", "name")
               ?? "";
    }

    /// <summary>
    /// A request carrying either signature header is treated as signed and must pass Ed25519
    /// verification when a public key is configured; with no signature headers or no configured
    /// key, it is judged by the shared secret instead.
    /// </summary>
    private static bool IsDiscordRequestAuthorized(HttpListenerRequest request, string body, AppConfig config)
    {
        bool hasSignature = !string.IsNullOrWhiteSpace(request.Headers["X-Signature-Ed25519"]) ||
                            !string.IsNullOrWhiteSpace(request.Headers["X-Signature-Timestamp"]);
        if (!hasSignature)
        {
            return IsSharedSecretAuthorized(request, config);
        }

        string publicKey = config.Notifications.Discord.PublicKey;
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            return IsSharedSecretAuthorized(request, config);
        }

        return TryVerifyDiscordSignature(request, body, publicKey);
    }

    /// <summary>
    /// Verifies the Ed25519 signature over the timestamp header followed by the raw body. Missing
    /// headers give false; bad hex, a key of the wrong length or any other error is logged and also
    /// gives false.
    /// </summary>
    private static bool TryVerifyDiscordSignature(HttpListenerRequest request, string body, string publicKeyHex)
    {
        try
        {
            string signature = request.Headers["X-Signature-Ed25519"] ?? "";
            string timestamp = request.Headers["X-Signature-Timestamp"] ?? "";
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(timestamp))
            {
                return false;
            }

            byte[] signatureBytes = Convert.FromHexString(signature.Trim());
            byte[] publicKeyBytes = Convert.FromHexString(publicKeyHex.Trim());
            // The signed message is the timestamp string directly followed by the body text, with
            // no separator.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(timestamp + body);
            var algorithm = SignatureAlgorithm.Ed25519;
            // RawPublicKey expects the 32 raw key bytes decoded from the configured hex string.
            var key = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            return algorithm.Verify(key, bodyBytes, signatureBytes);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Discord callback signature verification failed");
            return false;
        }
    }

    /// <summary>
    /// Accepts the secret from a custom header, the "secret" or "token" query parameter, or a
    /// Bearer Authorization header; any one match authorizes.
    /// </summary>
    private static bool IsSharedSecretAuthorized(HttpListenerRequest request, AppConfig config)
    {
        string expectedSecret = SecretProtector.Unprotect(config.Notifications.Webhook.SecretProtected);
        // When no secret is configured, or it unprotects to blank, every request is refused rather
        // than matched against an empty value.
        if (string.IsNullOrWhiteSpace(expectedSecret))
        {
            return false;
        }

        string authorization = request.Headers["Authorization"] ?? "";
        // The "Bearer " prefix is matched without case sensitivity and the rest is trimmed; any
        // other Authorization scheme gives an empty candidate that never matches.
        string bearer = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization["Bearer ".Length..].Trim()
            : "";

        return new[]
        {
            request.Headers["X-RENVETRA-NetWatch-Secret"],
            request.QueryString["secret"],
            request.QueryString["token"],
            bearer
        }.Any(candidate => SecureEquals(candidate, expectedSecret));
    }

    /// <summary>
    /// Both values are trimmed before comparison, so surrounding spaces never cause a mismatch; a
    /// blank candidate is rejected outright.
    /// </summary>
    private static bool SecureEquals(string? actual, string expected)
    {
        if (string.IsNullOrWhiteSpace(actual))
        {
            return false;
        }

        byte[] actualBytes = Encoding.UTF8.GetBytes(actual.Trim());
        byte[] expectedBytes = Encoding.UTF8.GetBytes(expected.Trim());
        // FixedTimeEquals compares equal-length arrays in time that does not depend on where they
        // differ; the length check handles the unequal case first.
        return actualBytes.Length == expectedBytes.Length &&
               CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
    }

    /// <summary>
    /// Decodes with the request's declared encoding and falls back to UTF-8; the whole body is held
    /// in memory as one string.
    /// </summary>
    private static async Task<string> ReadBodyAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the first named property whose scalar value is not blank, or "" when none qualifies.
    /// </summary>
    private static string ReadFirstString(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            string value = ReadString(element, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Walks the property path, where each step must be an object; a missing step or a blank final
    /// value gives null so ?? chains can try the next path.
    /// </summary>
    private static string? ReadNestedString(JsonElement element, params string[] path)
    {
        JsonElement current = element;
        foreach (string name in path)
        {
            if (!TryGetProperty(current, name, out current))
            {
                return null;
            }
        }

        string value = ReadElementAsString(current);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// A missing property and a non-scalar value both read as "".
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        return TryGetProperty(element, propertyName, out JsonElement value)
            ? ReadElementAsString(value)
            : "";
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding an invariant-culture integer, so "type":"1" also
    /// counts; value is 0 whenever false is returned.
    /// </summary>
    private static bool TryReadInt(JsonElement element, string propertyName, out int value)
    {
        value = 0;
        if (!TryGetProperty(element, propertyName, out JsonElement property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value))
        {
            return true;
        }

        return property.ValueKind == JsonValueKind.String &&
               int.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Matches names without case sensitivity by linear scan, and the first matching property wins
    /// when a name repeats in different casing; non-object elements never match.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty item in element.EnumerateObject())
            {
                if (item.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    property = item.Value;
                    return true;
                }
            }
        }

        property = default;
        return false;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, booleans become "true"/"false", and objects, arrays and
    /// null become "".
    /// </summary>
    private static string ReadElementAsString(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    /// <summary>
    /// Prefers config stored in the database and falls back to the in-memory accessor when storage
    /// returns null; uptime covers the last 24 hours.
    /// </summary>
    private async Task<object> BuildStatusAsync(CancellationToken cancellationToken)
    {
        AppConfig config = await _storage.LoadConfigAsync(cancellationToken) ?? _configAccessor();
        var incidents = await _storage.LoadActiveIncidentsAsync(cancellationToken);
        var uptime = await _storage.LoadUptimeAsync(DateTimeOffset.UtcNow.AddHours(-24), cancellationToken);
        var devices = config.Devices.Select(device =>
        {
            // Devices with no uptime summary report 0 percent and 0 samples instead of being left
            // out.
            uptime.TryGetValue(device.Id, out var summary);
            return new
            {
                device.Id,
                device.Name,
                device.Group,
                device.Type,
                device.Host,
                device.Location,
                device.Criticality,
                IsEnabled = device.IsEnabled,
                IsMuted = device.IsMuted,
                ManualMaintenance = device.ManualMaintenance,
                UptimePercent = summary?.UptimePercent ?? 0,
                TotalSamples = summary?.TotalSamples ?? 0
            };
        }).ToList();
        // Totals are counted from the projected device list, so they always agree with the devices
        // array in the same reply.
        return new
        {
            generatedAtUtc = DateTimeOffset.UtcNow,
            club = config.App.ClubName,
            totals = new
            {
                devices = devices.Count,
                activeIncidents = incidents.Count,
                muted = devices.Count(device => device.IsMuted),
                maintenance = devices.Count(device => device.ManualMaintenance)
            },
            devices,
            incidents = incidents.Select(incident => new
            {
                incident.Id,
                incident.DeviceId,
                incident.DeviceName,
                incident.State,
                incident.Severity,
                incident.ProblemType,
                incident.StartedAtUtc,
                incident.AcknowledgedBy
            }).ToList()
        };
    }

    /// <summary>
    /// Renders the same data as BuildStatusAsync into a static page; every value from config or
    /// storage passes through Html before insertion.
    /// </summary>
    private async Task<string> BuildHtmlAsync(CancellationToken cancellationToken)
    {
        AppConfig config = await _storage.LoadConfigAsync(cancellationToken) ?? _configAccessor();
        var incidents = await _storage.LoadActiveIncidentsAsync(cancellationToken);
        var uptime = await _storage.LoadUptimeAsync(DateTimeOffset.UtcNow.AddHours(-24), cancellationToken);
        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.AppendLine("<title>RENVETRA NetWatch</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;background:#f6f8fb;color:#1f2937}header{display:flex;justify-content:space-between;gap:16px;align-items:end}h1{margin:0}.muted{color:#667085}.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:10px;margin:18px 0}.card{background:white;border:1px solid #d0d5dd;border-radius:8px;padding:12px}.num{font-size:28px;font-weight:700}table{border-collapse:collapse;background:#fff;width:100%;font-size:13px}th,td{border:1px solid #d0d5dd;padding:7px;text-align:left}th{background:#eef2f6}.bad{color:#b42318}.ok{color:#067647}</style>");
        sb.AppendLine("</head><body><header>");
        // The header time is the server's local time formatted with the current culture.
        sb.AppendLine($"<div><h1>{Html(config.App.ClubName)} - RENVETRA NetWatch</h1><div class=\"muted\">{Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture))}</div></div>");
        sb.AppendLine("<a href=\"/api/status\">/api/status</a></header>");
        sb.AppendLine("<div class=\"grid\">");
        sb.AppendLine($"<div class=\"card\"><div class=\"muted\">Devices</div><div class=\"num\">{config.Devices.Count}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"muted\">Active incidents</div><div class=\"num bad\">{incidents.Count}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"muted\">Muted</div><div class=\"num\">{config.Devices.Count(d => d.IsMuted)}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"muted\">Maintenance</div><div class=\"num\">{config.Devices.Count(d => d.ManualMaintenance)}</div></div>");
        sb.AppendLine("</div><h2>Devices</h2><table><thead><tr><th>Name</th><th>Group</th><th>Host</th><th>Uptime 24h</th><th>Flags</th></tr></thead><tbody>");
        // Rows are sorted by group and then by name; incidents keep the order storage returns them
        // in.
        foreach (DeviceConfig device in config.Devices.OrderBy(d => d.Group).ThenBy(d => d.Name))
        {
            uptime.TryGetValue(device.Id, out var summary);
            // Only set flags are joined. Example: a disabled, muted device shows "disabled,
            // muted", and a device with no flags shows an empty cell.
            string flags = string.Join(", ", new[] { device.IsEnabled ? "" : "disabled", device.IsMuted ? "muted" : "", device.ManualMaintenance ? "maintenance" : "" }.Where(item => !string.IsNullOrWhiteSpace(item)));
            // Uptime is formatted with one decimal in the current culture, for example 99.456
            // becomes "99.5%", and a missing summary shows "0.0%".
            sb.AppendLine($"<tr><td>{Html(device.Name)}</td><td>{Html(device.Group)}</td><td>{Html(device.Host)}</td><td>{summary?.UptimePercent ?? 0:0.0}%</td><td>{Html(flags)}</td></tr>");
        }
        sb.AppendLine("</tbody></table><h2>Active incidents</h2><table><thead><tr><th>Started</th><th>Device</th><th>Severity</th><th>Problem</th><th>Ack</th></tr></thead><tbody>");
        foreach (IncidentRecord incident in incidents)
        {
            // Incident start times are converted from UTC to the server's local time.
            sb.AppendLine($"<tr><td>{incident.StartedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm}</td><td>{Html(incident.DeviceName)}</td><td>{Html(incident.Severity.ToString())}</td><td>{Html(incident.ProblemType)}</td><td>{Html(incident.AcknowledgedBy)}</td></tr>");
        }
        sb.AppendLine("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Serialization uses the shared JsonConfigSerializer options, so the property naming in the
    /// reply follows those settings.
    /// </summary>
    private static Task WriteJsonAsync(HttpListenerContext context, object value, CancellationToken cancellationToken)
        => WriteTextAsync(context, JsonSerializer.Serialize(value, JsonConfigSerializer.Options), "application/json; charset=utf-8", cancellationToken);

    private static Task WriteHtmlAsync(HttpListenerContext context, string html, CancellationToken cancellationToken)
        => WriteTextAsync(context, html, "text/html; charset=utf-8", cancellationToken);

    /// <summary>
    /// Writes the whole body and closes the response. Each handler path returns right after one
    /// write because the response cannot be written again once closed.
    /// </summary>
    private static async Task WriteTextAsync(HttpListenerContext context, string text, string contentType, CancellationToken cancellationToken)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.ContentType = contentType;
        // The exact byte length is set before writing, so the reply is sent with a Content-Length
        // header.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
        context.Response.Close();
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so missing fields render as empty cells.
    /// </summary>
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? "");

    public void Dispose() => Stop();

    /// <summary>
    /// Intermediate result of both parsers; string members default to "" so callers only test for
    /// blank values and never for null.
    /// </summary>
    private sealed class ParsedCommandCallback
    {
        public bool IsInteraction { get; init; }
        public bool IsPing { get; init; }
        public string Command { get; init; } = "";
        public string Actor { get; init; } = "";
        public string RequestId { get; init; } = "";
    }
}
