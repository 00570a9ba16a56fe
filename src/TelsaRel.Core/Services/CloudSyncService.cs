/*
 * Sends the installation's license, identity, device health counts and newest config package to a
 * cloud HTTP API, and returns any config the server assigns. SyncAsync first checks its
 * preconditions and then posts to register, heartbeat, an optional upload and config sync, in that
 * order. Calls after register use the ClubId it returns. The server base URI is kept in a field
 * that SyncAsync sets before the first post, so PostJsonAsync relies on that order. HTTP errors
 * and empty bodies throw exceptions instead of producing a failed result.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.Licensing;

namespace TelsaRel.App.Services;

public sealed class CloudSyncService : IDisposable
{
    /// <summary>
    /// One client is reused for every request, and the 12-second timeout applies to each call
    /// separately.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Null until SyncAsync sets it; PostJsonAsync dereferences it without a check.
    /// </summary>
    private Uri? _serverUri;

    public async Task<CloudSyncResult> SyncAsync(
        AppConfig config,
        LicenseService licenseService,
        CloudSyncSnapshot snapshot,
        ConfigPackage? latestPackage,
        CancellationToken cancellationToken = default)
    {
        // A disabled or unconfigured sync returns before reading any file or contacting the
        // network.
        if (!config.App.CloudSyncEnabled || string.IsNullOrWhiteSpace(config.App.CloudApiUrl))
        {
            return CloudSyncResult.SkippedResult("Cloud sync is disabled.");
        }

        if (!File.Exists(AppPaths.LicensePath))
        {
            return CloudSyncResult.Failed("License file is missing.");
        }

        var licenseText = await File.ReadAllTextAsync(AppPaths.LicensePath, cancellationToken);
        var activationRequest = licenseService.CreateActivationRequest(config.App.ClubName);
        // The token is decrypted from its protected setting, and an empty result stops the sync
        // before any request is sent.
        var token = SecretProtector.Unprotect(config.App.InstallationTokenProtected);
        if (string.IsNullOrWhiteSpace(token))
        {
            return CloudSyncResult.Failed("Installation token is empty.");
        }

        _serverUri = NormalizeServerUri(config.App.CloudApiUrl);
        // Falls back to "1.0.0" when the assembly carries no version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

        var register = await PostJsonAsync<CloudRegisterResponse>(
            "api/v5/installations/register",
            new CloudRegisterRequest(
                licenseText,
                activationRequest,
                config.App.ClubId,
                config.App.InstallationId,
                config.App.InstallationName,
                config.App.InstallationMode.ToString(),
                token,
                appVersion,
                config.App.ConfigId,
                config.App.ConfigRevisionNumber,
                config.App.ConfigChecksum),
            cancellationToken);

        // Uses the ClubId returned by register rather than the configured one; the upload and sync
        // requests do the same.
        var heartbeat = await PostJsonAsync<CloudHeartbeatResponse>(
            "api/v5/heartbeat",
            new CloudHeartbeatRequest(
                licenseText,
                activationRequest,
                register.ClubId,
                config.App.InstallationId,
                token,
                config.App.InstallationName,
                config.App.InstallationMode.ToString(),
                appVersion,
                config.App.ConfigId,
                config.App.ConfigRevisionNumber,
                config.App.ConfigChecksum,
                snapshot.TotalDevices,
                snapshot.OnlineDevices,
                snapshot.WarningDevices,
                snapshot.CriticalDevices,
                snapshot.OfflineDevices,
                snapshot.ActiveIncidents,
                snapshot.SummaryJson),
            cancellationToken);

        string uploadedChecksum = "";
        // Uploads only when the package's checksum differs, ignoring case, from the last uploaded
        // one. If the upload is skipped or reports no success, uploadedChecksum stays an empty
        // string.
        if (latestPackage is not null &&
            !string.IsNullOrWhiteSpace(latestPackage.Checksum) &&
            !latestPackage.Checksum.Equals(config.App.CloudLastUploadedChecksum, StringComparison.OrdinalIgnoreCase))
        {
            // The package is serialized with the config serializer options, while the request
            // envelope is serialized with LicenseCodec options inside PostJsonAsync.
            var packageJson = JsonSerializer.Serialize(latestPackage, JsonConfigSerializer.Options);
            var upload = await PostJsonAsync<CloudConfigUploadResponse>(
                "api/v5/config/upload",
                new CloudConfigUploadRequest(
                    licenseText,
                    activationRequest,
                    register.ClubId,
                    config.App.InstallationId,
                    token,
                    latestPackage.ConfigId,
                    latestPackage.RevisionNumber,
                    latestPackage.Checksum,
                    latestPackage.Comment,
                    packageJson),
                cancellationToken);

            if (upload.Success)
            {
                uploadedChecksum = latestPackage.Checksum;
            }
        }

        // Reports the config currently applied from config.App, not latestPackage, so the server
        // can decide whether to assign another.
        var sync = await PostJsonAsync<CloudConfigSyncResponse>(
            "api/v5/config/sync",
            new CloudConfigSyncRequest(
                licenseText,
                activationRequest,
                register.ClubId,
                config.App.InstallationId,
                token,
                config.App.ConfigId,
                config.App.ConfigRevisionNumber,
                config.App.ConfigChecksum),
            cancellationToken);

        ConfigPackage? assignedPackage = null;
        // The assigned package is parsed only when the sync succeeded, reported an assignment and
        // returned non-blank JSON.
        if (sync.Success && sync.HasAssignment && !string.IsNullOrWhiteSpace(sync.PackageJson))
        {
            assignedPackage = ConfigPackageService.ReadPackage(sync.PackageJson);
        }

        var message = assignedPackage is not null
            ? $"Cloud sync: assigned config {assignedPackage.ConfigId} rev.{assignedPackage.RevisionNumber}."
            : heartbeat.Message;
        // Success is true and skipped is false here, because reaching this point means every
        // request returned a success status.
        return new CloudSyncResult(true, false, message, register.ClubId, uploadedChecksum, assignedPackage, heartbeat.ServerUtc);
    }

    private async Task<T> PostJsonAsync<T>(string relativePath, object request, CancellationToken cancellationToken)
    {
        // The parameter is typed object, so the request's runtime type decides which properties
        // are written.
        var json = JsonSerializer.Serialize(request, LicenseCodec.JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(new Uri(_serverUri!, relativePath), content, cancellationToken);
        // The body is read before the status check so that error text can be included in the
        // exception.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Cloud API {relativePath} failed: HTTP {(int)response.StatusCode}. {responseJson}");
        }

        // A body of literal "null" deserializes to null and hits this throw.
        return JsonSerializer.Deserialize<T>(responseJson, LicenseCodec.JsonOptions)
               ?? throw new InvalidOperationException($"Cloud API {relativePath} returned empty response.");
    }

    private static Uri NormalizeServerUri(string serverUrl)
    {
        var url = (serverUrl ?? "").Trim();
        if (!url.EndsWith("/", StringComparison.Ordinal))
        {
            url += "/";
        }

        // A blank or relative URL becomes something like "/", which is not absolute, so the Uri
        // constructor throws.
        return new Uri(url, UriKind.Absolute);
    }

    public void Dispose() => _httpClient.Dispose();
}
