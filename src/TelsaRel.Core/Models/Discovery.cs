namespace TelsaRel.App.Models;

public enum DiscoveryMonitoringStatus
{
    New,
    KnownNotMonitored,
    AlreadyMonitored,
    Ignored,
    Changed,
    Conflict,
    Missing
}

public enum DiscoveryEventType
{
    ScanFailed,
    DeviceRemembered,
    DeviceIgnored,
    DeviceRemindLater,
    DeviceUnignored
}

public sealed class DiscoveryScanResult
{
    public string ScanId { get; set; } = "";
    public DateTimeOffset CompletedAtUtc { get; set; }
    public int FoundDeviceCount { get; set; }
    public int NewDeviceCount { get; set; }
    public int ChangedDeviceCount { get; set; }
}

public sealed class DiscoveredDevice
{
    public string Id { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string PredictedType { get; set; } = "";
    public int Confidence { get; set; }
    public List<string> Services { get; set; } = [];
    public List<int> OpenPorts { get; set; } = [];
    public DiscoveryMonitoringStatus StatusInMonitoring { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
}

public sealed class KnownNetworkDevice
{
    public string Id { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string CurrentIpAddress { get; set; } = "";
    public string LastIpAddress { get; set; } = "";
    public List<string> IpHistory { get; set; } = [];
    public string MacAddress { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string PredictedType { get; set; } = "";
    public DiscoveryMonitoringStatus Status { get; set; }
    public string Source { get; set; } = "";
    public DateTimeOffset FirstSeenAtUtc { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
}

public sealed class IgnoredDiscoveryDevice
{
    public string Id { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Vendor { get; set; } = "";
    public bool IgnoreVendor { get; set; }
    public string Reason { get; set; } = "";
    public string AddedBy { get; set; } = "";
    public DateTimeOffset AddedAtUtc { get; set; }
    public DateTimeOffset? IgnoreUntilUtc { get; set; }
}

public sealed class DiscoveryEvent
{
    public DateTimeOffset TimestampUtc { get; set; }
    public DiscoveryEventType Type { get; set; }
    public EventLevel Level { get; set; }
    public string DeviceId { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Message { get; set; } = "";
    public string Details { get; set; } = "";
}

public enum DiscoveryRequestOrigin
{
    Manual,
    Startup,
    NetworkChanged,
    Scheduled
}

/// <summary>A scan someone asked for: its profile, who asked, the subnets (CIDR) and how many addresses they hold.</summary>
public sealed record DiscoveryScanRequest(
    DiscoveryScanProfile Profile,
    DiscoveryRequestOrigin Origin,
    IReadOnlyList<string> Subnets,
    int EstimatedAddressCount);

public sealed record DiscoveryScanProgress(int ScannedAddressCount, int EstimatedAddressCount, int FoundDeviceCount, string CurrentAddress);
