using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.Licensing;
using TelsaRel.Stubs.LicenseServer;

namespace TelsaRel.Tests;

public sealed class LicenseServiceTests
{
    private readonly LicenseService _service = new();

    public LicenseServiceTests() => File.Delete(AppPaths.LicensePath);

    [Fact]
    public async Task NoLicenceFile_IsNotActivated()
    {
        var result = await _service.ValidateInstalledLicenseAsync(new AppSettings());

        Assert.False(result.IsValid);
        Assert.Equal("Программа не активирована.", result.Message);
    }

    [Fact]
    public async Task FileThatDoesNotDecode_IsRefused()
    {
        await File.WriteAllTextAsync(AppPaths.LicensePath, "это не лицензия");

        var result = await _service.ValidateInstalledLicenseAsync(new AppSettings());

        Assert.False(result.IsValid);
        Assert.Equal("Файл лицензии повреждён или имеет неверный формат.", result.Message);
    }

    [Fact]
    public async Task WellFormedLicence_IsRefusedAsUnverifiable_WithoutAskingTheServer()
    {
        await using var server = StartServer();
        await File.WriteAllTextAsync(AppPaths.LicensePath, WellFormedLicence());
        var settings = new AppSettings { LicenseServerUrl = server.Url };

        var result = await _service.ValidateInstalledLicenseAsync(settings, force: true);

        Assert.False(result.IsValid);
        Assert.Null(result.License);
        Assert.StartsWith("Подпись лицензии не может быть проверена", result.Message);
        Assert.Empty(server.Received);
        Assert.Null(settings.LastLicenseOnlineCheckUtc);
    }

    [Fact]
    public async Task Login_AgainstTheRefusingServer_GivesItsMessage_AndWritesNoLicence()
    {
        await using var server = StartServer();

        var result = await _service.LoginAccountLicenseAsync(server.Url, "admin@club.ru", "секрет", "Клуб");

        Assert.False(result.Success);
        Assert.True(string.IsNullOrEmpty(result.LicenseText));
        var request = Assert.Single(server.Received);
        Assert.Equal("api/v1/license/login", request.Path);
        Assert.Equal(request.Reply, result.Message);
        Assert.Contains("admin@club.ru", result.Message);
        Assert.Contains("Клуб", request.Body);
        Assert.DoesNotContain("секрет", request.Body);
        Assert.False(File.Exists(AppPaths.LicensePath));
    }

    [Fact]
    public void InstallLicense_OfAnUnverifiableLicence_WritesNothing()
    {
        var result = _service.InstallLicense(WellFormedLicence());

        Assert.False(result.IsValid);
        Assert.False(File.Exists(AppPaths.LicensePath));
    }

    [Fact]
    public void ActivationRequest_NamesThisMachineByFourStableParts()
    {
        var first = _service.CreateActivationRequest("Клуб");
        var second = _service.CreateActivationRequest("Клуб");

        Assert.Equal("Клуб", first.ClubName);
        Assert.Equal(Environment.MachineName, first.MachineName);
        Assert.Equal(4, first.Fingerprint.Distinct().Count());
        Assert.Equal(first.Fingerprint, second.Fingerprint);
    }

    // Right in form and bound to this machine, but its "signature" is random bytes: nobody here can sign one.
    private string WellFormedLicence()
    {
        var payload = new LicensePayload
        {
            CustomerName = "Клуб «Тест»",
            LicenseType = "Pro",
            ExpiresUtc = DateTimeOffset.UtcNow.AddYears(1),
            MaxDevices = 50,
            Modules = ["branding"],
            Fingerprint = _service.CreateActivationRequest("Клуб").Fingerprint
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, LicenseCodec.JsonOptions);
        return $"{Base64Url.EncodeToString(json)}.{Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(64))}";
    }

    private static LicenseServerStub StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return LicenseServerStub.Start($"http://127.0.0.1:{port}/");
    }
}
