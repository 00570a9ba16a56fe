/*
 * Holds the immutable outcome of a license check. The private constructor forces use of Valid,
 * which keeps the license and fingerprint match count and builds a message from customer name and
 * license type, or Invalid, which keeps only the message.
 */
using TelsaRel.Licensing;

namespace TelsaRel.App.Infrastructure;

public sealed class LicenseValidationResult
{
    private LicenseValidationResult(bool isValid, string message, LicensePayload? license, int fingerprintMatches)
    {
        IsValid = isValid;
        Message = message;
        License = license;
        FingerprintMatches = fingerprintMatches;
    }

    public bool IsValid { get; }
    public string Message { get; }
    /// <summary>
    /// Null exactly when IsValid is false, because only Invalid passes null here, along with zero
    /// fingerprint matches.
    /// </summary>
    public LicensePayload? License { get; }
    public int FingerprintMatches { get; }

    public static LicenseValidationResult Valid(LicensePayload license, int fingerprintMatches)
    {
        return new LicenseValidationResult(
            true,
            $"Активировано: {license.CustomerName} ({license.LicenseType})",
            license,
            fingerprintMatches);
    }

    public static LicenseValidationResult Invalid(string message)
    {
        return new LicenseValidationResult(false, message, null, 0);
    }
}
