using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;
using Serilog;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.Licensing;

public sealed class LicenseService
{
    // The vendor's Ed25519 public key (32 raw bytes, base64) is not in these sources, so no licence can be
    // verified and every one is refused. Only the vendor's own build carries it; nothing else may stand in for it.
    private const string VendorPublicKey = "";

    /// <summary>
    /// Three of the four fingerprint parts must match, so one part, such as a replaced network
    /// adapter, may differ.
    /// </summary>
    private const int MinimumFingerprintMatches = 3;
    /// <summary>
    /// Last-seen may be up to an hour ahead of now. For example, last seen 12:30 passes at 11:45
    /// and is refused at 11:20.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(1);
    /// <summary>
    /// One client for all requests. Its 15 s timeout appears as TaskCanceledException, which
    /// IsUnreachable counts as the server being unreachable.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<LicenseValidationResult> ValidateInstalledLicenseAsync(
        AppSettings settings,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(AppPaths.LicensePath))
        {
            return LicenseValidationResult.Invalid("Программа не активирована.");
        }

        var licenseText = await File.ReadAllTextAsync(AppPaths.LicensePath, cancellationToken);
        // Local checks run first, so a damaged or foreign file is refused without contacting the
        // server.
        var local = Validate(licenseText);
        if (!local.IsValid)
        {
            return local;
        }

        var now = DateTimeOffset.UtcNow;
        // A null last-seen makes this false, so a first run passes.
        if (settings.LicenseLastSeenUtc - ClockRollbackTolerance > now)
        {
            return LicenseValidationResult.Invalid("Системное время компьютера переведено назад. Исправьте дату и время и повторите проверку.");
        }

        // Settings change only in memory here; this method writes nothing to disk.
        settings.LicenseLastSeenUtc = now;
        // With a 6 h interval and a last check at 08:00, the next check is due from 14:00.
        var due = force
            || settings.LastLicenseOnlineCheckUtc is null
            || now - settings.LastLicenseOnlineCheckUtc >= TimeSpan.FromHours(settings.LicenseOnlineCheckIntervalHours);
        return due ? await CheckOnlineAsync(settings, licenseText, local, now, cancellationToken) : local;
    }

    public async Task<LicenseServerReply> LoginAccountLicenseAsync(
        string serverUrl,
        string email,
        string password,
        string clubName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A cancellation by the caller is not caught and propagates.
            return await PostAsync(serverUrl, "api/v1/license/login", new LoginRequest(email, password, CreateActivationRequest(clubName)), cancellationToken);
        }
        catch (Exception ex) when (IsUnreachable(ex, cancellationToken))
        {
            Log.Warning(ex, "License server login failed at {ServerUrl}", serverUrl);
            return new LicenseServerReply(false, $"Сервер лицензий недоступен: {ex.Message}");
        }
    }

    public LicenseValidationResult InstallLicense(string licenseText)
    {
        var result = Validate(licenseText);
        if (result.IsValid)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LicensePath)!);
            // Stored trimmed, because CheckOnlineAsync compares trimmed text to decide whether a
            // returned licence is new.
            File.WriteAllText(AppPaths.LicensePath, licenseText.Trim());
            Log.Information("License installed for {Customer}", result.License!.CustomerName);
        }

        return result;
    }

    /// <summary>
    /// The fingerprint is computed fresh on every call. Version falls back to "1.0.0" when the
    /// assembly carries none.
    /// </summary>
    public LicenseActivationRequest CreateActivationRequest(string clubName) => new(
        clubName ?? "",
        Environment.MachineName,
        RuntimeInformation.OSDescription,
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
        MachineFingerprint(),
        DateTimeOffset.UtcNow);

    private static LicenseValidationResult Validate(string licenseText)
    {
        if (LicenseCodec.Decode(licenseText) is not { } decoded)
        {
            return LicenseValidationResult.Invalid("Файл лицензии повреждён или имеет неверный формат.");
        }

        if (VerifySignature(decoded) is { } signatureError)
        {
            return LicenseValidationResult.Invalid(signatureError);
        }

        var license = decoded.Payload;
        if (license.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            return LicenseValidationResult.Invalid($"Срок действия лицензии истёк {license.ExpiresUtc:dd.MM.yyyy}.");
        }

        // The hashes are hex, so case is ignored. At most four can match.
        var matches = MachineFingerprint().Count(hash => license.Fingerprint.Contains(hash, StringComparer.OrdinalIgnoreCase));
        return matches >= MinimumFingerprintMatches
            ? LicenseValidationResult.Valid(license, matches)
            : LicenseValidationResult.Invalid("Лицензия выдана для другого компьютера. Войдите в личный кабинет, чтобы активировать эту установку.");
    }

    private static string? VerifySignature(DecodedLicense decoded)
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        if (string.IsNullOrEmpty(VendorPublicKey)
            || !PublicKey.TryImport(algorithm, Convert.FromBase64String(VendorPublicKey), KeyBlobFormat.RawPublicKey, out var publicKey))
        {
            return "Подпись лицензии не может быть проверена: открытого ключа производителя нет в этой сборке.";
        }

        return algorithm.Verify(publicKey!, decoded.SignedBytes, decoded.Signature)
            ? null
            : "Подпись лицензии неверна: файл изменён или выдан не производителем.";
    }

    private async Task<LicenseValidationResult> CheckOnlineAsync(
        AppSettings settings,
        string licenseText,
        LicenseValidationResult local,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        LicenseServerReply reply;
        try
        {
            var request = new CheckRequest(licenseText.Trim(), settings.LicenseGraceToken, CreateActivationRequest(settings.ClubName));
            reply = await PostAsync(settings.LicenseServerUrl, "api/v1/license/check", request, cancellationToken);
        }
        catch (Exception ex) when (IsUnreachable(ex, cancellationToken))
        {
            // The server's grace date is used first, else the last online check plus the grace
            // days. For example, a check on the 1st at 10:00 with 7 days runs until the 8th at
            // 10:00. If both are null, the comparison is false and the licence is refused.
            var graceUntil = settings.LicenseGraceUntilUtc ?? settings.LastLicenseOnlineCheckUtc?.AddDays(settings.LicenseOfflineGraceDays);
            Log.Warning(ex, "License server unreachable; offline grace until {GraceUntil}", graceUntil);
            // Working offline also requires a grace token from an earlier successful check.
            return graceUntil > now && !string.IsNullOrWhiteSpace(settings.LicenseGraceToken)
                ? local
                : LicenseValidationResult.Invalid("Сервер лицензий недоступен, а срок автономной работы истёк. Подключитесь к интернету и обновите статус лицензии.");
        }

        if (!reply.Success)
        {
            Log.Warning("License server refused the licence: {Message}", reply.Message);
            // A refusal clears the grace date and token, so a later offline start cannot fall back
            // on them.
            settings.LicenseGraceUntilUtc = null;
            settings.LicenseGraceToken = "";
            return LicenseValidationResult.Invalid(string.IsNullOrWhiteSpace(reply.Message) ? "Сервер лицензий отклонил лицензию." : reply.Message);
        }

        // Only a successful reply moves the check time and the grace period forward.
        settings.LastLicenseOnlineCheckUtc = now;
        settings.LicenseGraceUntilUtc = reply.GraceUntilUtc ?? now.AddDays(settings.LicenseOfflineGraceDays);
        settings.LicenseGraceToken = reply.GraceToken ?? "";
        // A returned licence replaces the file only when its text differs. It still goes through
        // InstallLicense, so if it is invalid the old file stays and Invalid is returned.
        return string.IsNullOrWhiteSpace(reply.LicenseText) || reply.LicenseText.Trim() == licenseText.Trim()
            ? local
            : InstallLicense(reply.LicenseText);
    }

    private static async Task<LicenseServerReply> PostAsync(string serverUrl, string path, object request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            throw new HttpRequestException("адрес сервера лицензий не задан.");
        }

        // The trailing slash makes the path append rather than replace the last segment. For
        // example, a base ending in /lic becomes /lic/api/v1/license/check; without the slash,
        // "lic" would be dropped.
        var uri = new Uri(new Uri(serverUrl.Trim().TrimEnd('/') + "/"), path);
        // An HTTP error status does not throw here; the body is read anyway.
        using var response = await HttpClient.PostAsJsonAsync(uri, request, LicenseCodec.JsonOptions, cancellationToken);
        var reply = await response.Content.ReadFromJsonAsync<LicenseServerReply>(LicenseCodec.JsonOptions, cancellationToken);
        // A reply without a Message is treated as an unreachable server, whatever the status code.
        return reply is { Message: not null }
            ? reply
            : throw new HttpRequestException($"сервер ответил HTTP {(int)response.StatusCode} без сообщения.");
    }

    private static bool IsUnreachable(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException or JsonException or UriFormatException or NotSupportedException
        || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    // One hash per part; a licence names the parts of the machine it was issued for.
    private static List<string> MachineFingerprint()
    {
        // Loopback, tunnel and all-zero addresses are dropped, and the rest are sorted, so adapter
        // order does not change the hash.
        var macs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .Where(mac => mac.Any(c => c != '0'))
            .Order(StringComparer.Ordinal);
        (string Name, string Value)[] parts =
        [
            ("machine", Environment.MachineName),
            ("os", $"{Environment.OSVersion.Platform}/{RuntimeInformation.OSArchitecture}"),
            ("cpu", $"{Environment.ProcessorCount}/{RuntimeInformation.ProcessArchitecture}"),
            ("mac", string.Join(",", macs))
        ];
        // Values are upper-cased so case differences do not change a hash. The part name keeps
        // equal values of different parts apart.
        return parts
            .Select(part => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"telsarel:{part.Name}:{part.Value.ToUpperInvariant()}"))))
            .ToList();
    }

    private sealed record LoginRequest(string Email, string Password, LicenseActivationRequest Activation);

    private sealed record CheckRequest(string LicenseText, string GraceToken, LicenseActivationRequest Activation);
}

/// <summary>What identifies this installation's machine to the licence server and the cloud.</summary>
public sealed record LicenseActivationRequest(
    string ClubName,
    string MachineName,
    string OsDescription,
    string AppVersion,
    List<string> Fingerprint,
    DateTimeOffset CreatedUtc);

/// <summary>The licence server's answer to a login or an online check.</summary>
public sealed record LicenseServerReply(
    bool Success,
    string Message,
    string LicenseText = "",
    DateTimeOffset? GraceUntilUtc = null,
    string GraceToken = "");
