/*
 * Tests the panel's page, its JSON status, the bot health endpoint, and the Discord and MAX bot
 * endpoints. InitializeAsync builds a test bed, sets the club name, port, Discord public key and
 * webhook secret, then starts the panel with a handler that passes bot commands to
 * NotificationCommandProcessor. Discord requests are signed with the test's private key over the
 * timestamp followed by the body. Other tests change one header or the body and expect 401 with no
 * state change.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.Tests;

// The local web panel on http://localhost:<free port>/ over a real engine and storage; its bot endpoints run commands
// through NotificationCommandProcessor. The Discord application key is an Ed25519 pair the test makes for itself.
public sealed class WebPanelServerTests : IAsyncLifetime
{
    /// <summary>
    /// Its raw public key goes into the config as hex, so the panel can check signatures that Sign
    /// makes with this key.
    /// </summary>
    private readonly Key _discordKey = Key.Create(SignatureAlgorithm.Ed25519);
    private NotificationTestBed _bed = null!;
    private WebPanelServer _panel = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _bed = await NotificationTestBed.CreateAsync();
        _bed.Config.App.ClubName = "Клуб Тест";
        _bed.Config.App.WebPanelEnabled = true;
        _bed.Config.App.WebPanelPort = NetworkCheckRunnerTests.FreeTcpPort();
        _bed.Config.Notifications.Discord.PublicKey = Convert.ToHexString(_discordKey.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        _bed.Config.Notifications.Webhook.SecretProtected = "s3cret";
        // Config is supplied as a delegate reading _bed.Config, so the panel sees the values set
        // above.
        _panel = new WebPanelServer(_bed.Storage, () => _bed.Config)
        {
            CommandHandler = (request, cancellationToken) => NotificationCommandProcessor.ExecuteAsync(request, _bed.Engine, _bed.Storage, cancellationToken)
        };
        _panel.Start();
        // The base address is the panel's own Url, so every test can use relative paths.
        _http = new HttpClient { BaseAddress = new Uri(_panel.Url) };
    }

    public Task DisposeAsync()
    {
        _http.Dispose();
        _panel.Dispose();
        _discordKey.Dispose();
        _bed.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Panel_ServesThePage_TheStatus_AndTheBotHealth()
    {
        using var page = await _http.GetAsync("/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("<h1>Клуб Тест - RENVETRA NetWatch</h1>", html);
        Assert.Contains("<td>Устройство router</td>", html);

        var status = await GetJsonAsync("/api/status");
        // The bed is expected to hold two devices and one active incident, which must be its own
        // incident.
        Assert.Equal((2, 1), (status.GetProperty("totals").GetProperty("devices").GetInt32(), status.GetProperty("totals").GetProperty("activeIncidents").GetInt32()));
        Assert.Equal(_bed.IncidentId, status.GetProperty("incidents")[0].GetProperty("id").GetString());

        var health = await GetJsonAsync("/api/bot/health");
        Assert.True(health.GetProperty("ok").GetBoolean());
        // The health reply lists exactly two endpoints, in this order.
        Assert.Equal(["/api/bot/discord", "/api/bot/max"], health.GetProperty("endpoints").EnumerateArray().Select(endpoint => endpoint.GetString()!));
    }

    [Fact]
    public async Task Discord_SignedPingAndButton_AreAnswered_AndTheButtonsCommandRuns()
    {
        // Type 1 is a ping, and the panel must answer with type 1.
        var ping = await PostDiscordAsync("""{"type":1,"id":"1"}""");
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
        Assert.Equal(1, (await ReadJsonAsync(ping)).GetProperty("type").GetInt32());

        // Replace puts the bed's incident id into custom_id, so the ack button targets that
        // incident.
        var button = await PostDiscordAsync("""{"type":3,"id":"2","data":{"custom_id":"renvetra:ack:ID"},"member":{"user":{"username":"ivan"}}}""".Replace("ID", _bed.IncidentId));
        var reply = await ReadJsonAsync(button);
        Assert.Equal(4, reply.GetProperty("type").GetInt32());
        Assert.Equal("Incident accepted: Устройство router", reply.GetProperty("data").GetProperty("content").GetString());
        // The acknowledgement is stored with the Discord user name from member.user.username.
        Assert.Equal("Discord: ivan", (await _bed.StoredIncidentAsync())!.AcknowledgedBy);
    }

    [Fact]
    public async Task Max_WithTheSharedSecret_RunsTheCommand()
    {
        // The payload "mute:pc" should reach the command processor, and the secret header has to
        // match the SecretProtected value set in InitializeAsync.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/bot/max") { Content = new StringContent("""{"callback":{"payload":"mute:pc"},"user":{"name":"Ольга"}}""") };
        request.Headers.Add("X-RENVETRA-NetWatch-Secret", "s3cret");

        var reply = await ReadJsonAsync(await _http.SendAsync(request));

        Assert.Equal((true, "MAX", "Device muted: Устройство pc"), (reply.GetProperty("ok").GetBoolean(), reply.GetProperty("channel").GetString(), reply.GetProperty("message").GetString()));
        Assert.True(_bed.Pc.IsMuted);
    }

    [Theory]
    [InlineData("discord", "bad signature")]
    [InlineData("max", null)]
    [InlineData("max", "wrong")]
    public async Task BotEndpoints_RefuseRequestsWithoutAValidSignatureOrSecret(string endpoint, string? credential)
    {
        // If any request got through, this body would mute pc, so the check below shows that none
        // did.
        const string body = """{"type":3,"command":"mute pc","data":{"custom_id":"renvetra:mute:pc"}}""";
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/bot/" + endpoint) { Content = new StringContent(body) };
        if (endpoint == "discord")
        {
            request.Headers.Add("X-Signature-Timestamp", "1700000000");
            // The signature covers a body with "ack" in place of "mute", so it does not match the
            // body actually sent.
            request.Headers.Add("X-Signature-Ed25519", Sign("1700000000", body.Replace("mute", "ack")));
        }
        else if (credential is not null)
        {
            // For MAX, the case with no credential sends no header; the other sends a wrong Bearer
            // value instead of the shared secret.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        }

        using var response = await _http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.False(_bed.Pc.IsMuted);
    }

    private async Task<HttpResponseMessage> PostDiscordAsync(string body)
    {
        // The current Unix time in seconds is both sent in the header and signed together with the
        // body.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/bot/discord") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-Signature-Timestamp", timestamp);
        request.Headers.Add("X-Signature-Ed25519", Sign(timestamp, body));
        return await _http.SendAsync(request);
    }

    /// <summary>
    /// The signature covers the UTF-8 bytes of the timestamp followed directly by the body, sent as
    /// hex.
    /// </summary>
    private string Sign(string timestamp, string body) =>
        Convert.ToHexString(SignatureAlgorithm.Ed25519.Sign(_discordKey, Encoding.UTF8.GetBytes(timestamp + body)));

    private async Task<JsonElement> GetJsonAsync(string path) => await ReadJsonAsync(await _http.GetAsync(path));

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        // The response is disposed only after its body has been read into a string and parsed.
        using (response)
        {
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
    }
}
