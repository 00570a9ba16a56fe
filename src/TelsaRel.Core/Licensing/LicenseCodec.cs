using System.Buffers.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaRel.Licensing;

/// <summary>
/// A licence is text of two base64url parts joined by a dot: the payload's UTF-8 JSON and the vendor's
/// Ed25519 signature over exactly those bytes.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Shared with the licence server requests, so both sides see enums as their names.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static DecodedLicense? Decode(string licenseText)
    {
        // Whitespace is removed anywhere, so a licence wrapped across lines still decodes. Empty
        // text or a second dot fails the two-part check.
        var parts = string.Concat((licenseText ?? "").Where(c => !char.IsWhiteSpace(c))).Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var signedBytes = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            // The payload is read from the same bytes the signature covers, not from JSON
            // serialized again.
            var payload = JsonSerializer.Deserialize<LicensePayload>(signedBytes, JsonOptions);
            // A JSON literal null gives no payload and is refused.
            return payload is null ? null : new DecodedLicense(payload, signedBytes, signature);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}

internal sealed record DecodedLicense(LicensePayload Payload, byte[] SignedBytes, byte[] Signature);
