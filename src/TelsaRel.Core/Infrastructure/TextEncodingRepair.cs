using System.Text;

namespace TelsaRel.App.Infrastructure;

/// <summary>
/// Mends text whose UTF-8 bytes were once decoded in a single-byte code page (Windows-1251 or Windows-1252),
/// e.g. "РџСЂРѕРІРµСЂРєР°" back to "Проверка". Text that does not round-trip to valid UTF-8 is left as it is.
/// </summary>
public static class TextEncodingRepair
{
    /// <summary>
    /// Strict decoding throws on malformed bytes instead of inserting U+FFFD, so text that was
    /// never mis-decoded fails the round trip and stays as it is.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Encoding[] WrongCodePages = CreateCodePages();

    public static string Repair(string? value)
    {
        // Null becomes empty, and the result is always trimmed, even when nothing is repaired.
        var text = value?.Trim() ?? "";
        // Pure ASCII has the same bytes in both code pages and in UTF-8, so a round trip cannot
        // change it.
        if (text.All(char.IsAscii))
        {
            return text;
        }

        // 1251 is tried before 1252, and the first code page that gives a different valid string
        // wins.
        foreach (var codePage in WrongCodePages)
        {
            try
            {
                var repaired = StrictUtf8.GetString(codePage.GetBytes(text));
                if (repaired != text)
                {
                    return repaired;
                }
            }
            catch (Exception exception) when (exception is EncoderFallbackException or DecoderFallbackException)
            {
            }
        }

        return text;
    }

    public static List<string> RepairList(IEnumerable<string>? values) =>
        (values ?? []).Select(Repair).Where(value => value.Length > 0).ToList();

    private static Encoding[] CreateCodePages()
    {
        // This must run before GetEncoding, because .NET does not include 1251 or 1252 without
        // this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return
        [
            Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
            Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
        ];
    }
}
