using TelsaRel.App.Models;
using TelsaRel.Licensing;

namespace TelsaRel.App.Services;

/// <summary>The status counts and summary JSON that a heartbeat carries to the cloud.</summary>
public sealed record CloudSyncSnapshot(
    int TotalDevices,
    int OnlineDevices,
    int WarningDevices,
    int CriticalDevices,
    int OfflineDevices,
    int ActiveIncidents,
    string SummaryJson);

/// <summary>What one cloud sync gave: the club, the checksum uploaded this time and the package the cloud assigned.</summary>
public sealed record CloudSyncResult(
    bool Success,
    bool Skipped,
    string Message,
    string ClubId,
    string UploadedChecksum,
    ConfigPackage? AssignedPackage,
    DateTimeOffset? ServerUtc)
{
    public static CloudSyncResult SkippedResult(string message) => new(false, true, message, "", "", null, null);

    public static CloudSyncResult Failed(string message) => new(false, false, message, "", "", null, null);
}

// The four calls of the cloud API (api/v5), serialised with LicenseCodec.JsonOptions.
internal sealed record CloudRegisterRequest(
    string LicenseText,
    LicenseActivationRequest Activation,
    string ClubId,
    string InstallationId,
    string InstallationName,
    string InstallationMode,
    string InstallationToken,
    string AppVersion,
    string ConfigId,
    int ConfigRevisionNumber,
    string ConfigChecksum);

internal sealed record CloudRegisterResponse(string ClubId);

internal sealed record CloudHeartbeatRequest(
    string LicenseText,
    LicenseActivationRequest Activation,
    string ClubId,
    string InstallationId,
    string InstallationToken,
    string InstallationName,
    string InstallationMode,
    string AppVersion,
    string ConfigId,
    int ConfigRevisionNumber,
    string ConfigChecksum,
    int TotalDevices,
    int OnlineDevices,
    int WarningDevices,
    int CriticalDevices,
    int OfflineDevices,
    int ActiveIncidents,
    string SummaryJson);

internal sealed record CloudHeartbeatResponse(string Message, DateTimeOffset? ServerUtc);

internal sealed record CloudConfigUploadRequest(
    string LicenseText,
    LicenseActivationRequest Activation,
    string ClubId,
    string InstallationId,
    string InstallationToken,
    string ConfigId,
    int RevisionNumber,
    string Checksum,
    string Comment,
    string PackageJson);

internal sealed record CloudConfigUploadResponse(bool Success);

internal sealed record CloudConfigSyncRequest(
    string LicenseText,
    LicenseActivationRequest Activation,
    string ClubId,
    string InstallationId,
    string InstallationToken,
    string ConfigId,
    int ConfigRevisionNumber,
    string ConfigChecksum);

internal sealed record CloudConfigSyncResponse(bool Success, bool HasAssignment, string PackageJson);
