using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using TelsaRel.Licensing;
using TelsaRel.Stubs.CloudApi;

namespace TelsaRel.Tests;

// CloudSyncService reads the licence file of the shared data folder (a process-wide setting): each test points it
// at a folder of its own, so nothing runs beside them. The licence is only read and sent, never validated here.
[CollectionDefinition(nameof(CloudSyncServiceTests), DisableParallelization = true)]
[Collection(nameof(CloudSyncServiceTests))]
public sealed class CloudSyncServiceTests : IDisposable
{
    private static readonly CloudSyncSnapshot Snapshot = new(5, 2, 1, 1, 1, 2, "{\"devices\":[]}");
    private readonly string? _dataDirectory = Environment.GetEnvironmentVariable("TELSAREL_DATA_DIR");
    private readonly CloudSyncService _service = new();
    private readonly LicenseService _licenseService = new();

    public CloudSyncServiceTests() => Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", TestData.NewDirectory());

    [Theory]
    [InlineData(false, "http://127.0.0.1:9/")]
    [InlineData(true, " ")]
    public async Task Sync_IsSkipped_WhenOffOrWithoutAddress(bool enabled, string url)
    {
        var config = Config(url);
        config.App.CloudSyncEnabled = enabled;

        var result = await _service.SyncAsync(config, _licenseService, Snapshot, null);

        Assert.True(result.Skipped);
        Assert.Equal("Cloud sync is disabled.", result.Message);
    }

    [Theory]
    [InlineData(false, "tok_1", "License file is missing.")]
    [InlineData(true, "", "Installation token is empty.")]
    public async Task Sync_Fails_WithoutLicenceFileOrInstallationToken(bool licence, string token, string message)
    {
        if (licence)
        {
            await File.WriteAllTextAsync(AppPaths.LicensePath, "лицензия клуба");
        }

        var config = Config("http://127.0.0.1:9/");
        config.App.InstallationTokenProtected = token;

        var result = await _service.SyncAsync(config, _licenseService, Snapshot, null);

        Assert.False(result.Success);
        Assert.False(result.Skipped);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public async Task FullSync_Registers_SendsHeartbeat_UploadsOnce_AndBringsBackTheAssignedPackage()
    {
        await using var cloud = StartCloud();
        await File.WriteAllTextAsync(AppPaths.LicensePath, "лицензия клуба");
        var config = Config(cloud.Url);
        var package = ConfigPackageService.CreatePackage(config, "tech", "новый роутер", includeProtectedSecrets: false);

        var first = await _service.SyncAsync(config, _licenseService, Snapshot, package);

        Assert.True(first.Success);
        Assert.Equal(config.App.ClubId, first.ClubId);
        Assert.Equal(package.Checksum, first.UploadedChecksum);
        Assert.Null(first.AssignedPackage);
        Assert.Equal("Heartbeat принят: устройств 5, в сети 2, активных инцидентов 2.", first.Message);
        var installation = cloud.Installations[config.App.InstallationId];
        Assert.Equal(SecretProtector.Unprotect(config.App.InstallationTokenProtected), installation.InstallationToken);
        var heartbeat = Assert.Single(cloud.Heartbeats);
        Assert.Equal((5, 2, 1, 1, 1, 2), (heartbeat.TotalDevices, heartbeat.OnlineDevices, heartbeat.WarningDevices,
            heartbeat.CriticalDevices, heartbeat.OfflineDevices, heartbeat.ActiveIncidents));

        config.App.CloudLastUploadedChecksum = first.UploadedChecksum;
        var second = await _service.SyncAsync(config, _licenseService, Snapshot, package);

        Assert.Equal("", second.UploadedChecksum);
        Assert.Single(cloud.Packages);

        using var http = new HttpClient();
        var assign = await http.PostAsJsonAsync(new Uri(new Uri(cloud.Url), "api/v5/config/assign"),
            new { config.App.InstallationId, package.Checksum });
        assign.EnsureSuccessStatusCode();
        var third = await _service.SyncAsync(config, _licenseService, Snapshot, package);

        Assert.Equal(package.Checksum, third.AssignedPackage!.Checksum);
        Assert.Equal(config.Devices.Count, third.AssignedPackage.Config.Devices.Count);
        Assert.Equal($"Cloud sync: assigned config {package.ConfigId} rev.{package.RevisionNumber}.", third.Message);
        Assert.Equal(3, cloud.Heartbeats.Count);
    }

    [Fact]
    public async Task ErrorStatus_FromTheServer_FailsWithItsText()
    {
        await using var cloud = StartCloud();
        await File.WriteAllTextAsync(AppPaths.LicensePath, "лицензия клуба");
        var config = Config(cloud.Url);
        await _service.SyncAsync(config, _licenseService, Snapshot, null);
        config.App.InstallationTokenProtected = SecretProtector.Protect("tok_другой");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SyncAsync(config, _licenseService, Snapshot, null));

        Assert.StartsWith("Cloud API api/v5/installations/register failed: HTTP 403.", error.Message);
        Assert.Contains("уже зарегистрирована с другим токеном", error.Message);
    }

    public void Dispose()
    {
        _service.Dispose();
        Environment.SetEnvironmentVariable("TELSAREL_DATA_DIR", _dataDirectory);
    }

    private static AppConfig Config(string url)
    {
        var config = DefaultConfigFactory.Create();
        config.App.CloudSyncEnabled = true;
        config.App.CloudApiUrl = url;
        ConfigFileService.Normalize(config);
        return config;
    }

    private static CloudApiStub StartCloud()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return CloudApiStub.Start($"http://127.0.0.1:{port}/");
    }
}
