// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the library only
// when it is not built on Windows. It really encrypts: AES-GCM with a random 256-bit key per scope, kept in a
// key file of this machine's user profile, so that protected secrets round-trip here as they do on Windows.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(LoadKey(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadKey(scope), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey(DataProtectionScope scope)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "TelsaRel.DataProtection");
        var path = Path.Combine(directory, scope + ".key");
        lock (KeyLock)
        {
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }

            Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            return key;
        }
    }
}
