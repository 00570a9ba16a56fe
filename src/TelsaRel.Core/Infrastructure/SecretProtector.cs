/*
 * Protects string secrets with Windows DPAPI. Protect encrypts under machine scope, Base64-encodes
 * the result and adds a marker prefix, and Unprotect strips the prefix and decrypts. Text without
 * the prefix passes through unchanged both ways, so plain and protected values can sit side by
 * side.
 */
using System.Security.Cryptography;
using System.Text;

namespace TelsaRel.App.Infrastructure;

public static class SecretProtector
{
    private const string Prefix = "dpapi:";

    public static string Protect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Input that already carries the prefix (matched ignoring case) is returned as is, so
        // protecting twice never wraps a value twice.
        if (value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return ProtectPlain(value);
    }

    private static string ProtectPlain(string value)
    {
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value),
            null,
            DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return "";
        }

        if (!protectedValue.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return protectedValue;
        }

        try
        {
            var raw = protectedValue[Prefix.Length..];
            var protectedBytes = Convert.FromBase64String(raw);
            // Tries user scope first, then machine scope, so blobs from either scope decrypt; if
            // both fail, the result is an empty string.
            var bytes = TryUnprotect(protectedBytes, DataProtectionScope.CurrentUser)
                ?? TryUnprotect(protectedBytes, DataProtectionScope.LocalMachine);
            return bytes is null ? "" : Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Malformed Base64 ends up here, yielding an empty string instead of an exception.
            return "";
        }
    }

    private static byte[]? TryUnprotect(byte[] protectedBytes, DataProtectionScope scope)
    {
        try
        {
            return ProtectedData.Unprotect(protectedBytes, null, scope);
        }
        catch
        {
            return null;
        }
    }
}
