using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.Tests;

public sealed class CsvDeviceImportServiceTests
{
    [Theory]
    [InlineData(',')]
    [InlineData(';')]
    public async Task GoodRowsAreTaken_ARowWithoutHostIsSkipped(char delimiter)
    {
        var path = Path.Combine(TestData.NewDirectory(), "devices.csv");
        await File.WriteAllLinesAsync(path, new[]
        {
            "id,name,host,group,type,criticality,dependsOn",
            "core,Роутер,192.168.1.1,Сеть,Router,Critical,",
            "pc1,ПК 1,192.168.1.21,Зал,PC,,\"core\"",
            "broken,Без адреса,,Зал,PC,,"
        }.Select(line => line.Replace(',', delimiter)));

        var devices = await CsvDeviceImportService.ImportDevicesAsync(path);

        Assert.Equal(["Роутер", "ПК 1"], devices.Select(device => device.Name));
        Assert.Equal(("192.168.1.1", "Сеть", "Router", Criticality.Critical), (devices[0].Host, devices[0].Group, devices[0].Type, devices[0].Criticality));
        Assert.Equal(Criticality.Normal, devices[1].Criticality);
        Assert.Equal(["core"], devices[1].DependsOn);

        // Each device gets the ping check of a new device, with the thresholds of the app settings.
        var config = new AppConfig { App = new AppSettings { CheckIntervalDefaultSec = 30, CriticalAfter = 6 }, Devices = devices };
        ConfigFileService.Normalize(config);
        Assert.All(devices, device =>
        {
            var check = Assert.Single(device.Checks);
            Assert.Equal((CheckType.Ping, 30, 6, 1500), (check.Type, check.IntervalSec, check.FailThreshold, check.TimeoutMs));
        });
    }
}
