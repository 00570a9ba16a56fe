/*
 * Mutable settings objects for network device discovery: DiscoverySettings holds global switches,
 * address limits, timing values and a list of DiscoveryProfile entries, and the two enums supply
 * its scan-profile and schedule choices. Nothing here contains logic, and defaults come only from
 * property initializers.
 */
namespace TelsaRel.App.Models;

public sealed class DiscoverySettings
{
    public bool FeatureEnabled { get; set; }
    public bool ManualFastScanEnabled { get; set; } = true;
    public bool ManualFullScanEnabled { get; set; } = true;
    public bool AutoScanEnabled { get; set; }
    public bool ScanOnStartup { get; set; }
    public bool ScanOnNetworkChange { get; set; }
    public bool OnlySuggestDevices { get; set; } = true;
    public bool AutoAddDevices { get; set; }
    public bool AllowExternalNetworks { get; set; }
    public bool RestrictToLocalAndAllowedSubnets { get; set; } = true;
    /// <summary>
    /// Both lists start empty rather than null, though the public setters can still assign null.
    /// </summary>
    public List<string> AllowedSubnets { get; set; } = [];
    public List<DiscoveryProfile> Profiles { get; set; } = [];
    /// <summary>
    /// If left unset, both scan-profile properties hold Fast, which is the enum's zero value, and
    /// ScheduleMode holds Disabled.
    /// </summary>
    public DiscoveryScanProfile ManualDefaultProfile { get; set; }
    public DiscoveryScanProfile AutoScanProfile { get; set; }
    public DiscoveryScheduleMode ScheduleMode { get; set; }
    /// <summary>
    /// Kept as plain text, and nothing in this class checks its format.
    /// </summary>
    public string DailyScanTime { get; set; } = "08:00";
    public int PingTimeoutMs { get; set; } = 800;
    public int TcpTimeoutMs { get; set; } = 1000;
    public int MaxParallelism { get; set; } = 32;
    public int MaxAddressesPerManualScan { get; set; } = 512;
    public int MaxAddressesPerAutoScan { get; set; } = 256;
    public int MinFullScanIntervalMinutes { get; set; } = 60;
    public bool NotifyAboutNewDevices { get; set; } = true;
    public bool SnmpDiscoveryEnabled { get; set; }
    public bool MacVendorLookupEnabled { get; set; } = true;
}

public enum DiscoveryScanProfile
{
    Fast,
    Full
}

public enum DiscoveryScheduleMode
{
    Disabled,
    ManualOnly,
    Every15Minutes,
    Every30Minutes,
    Hourly,
    Daily,
    DailyAtTime
}

public sealed class DiscoveryProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DiscoveryScanProfile Profile { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool UseArp { get; set; }
    public bool UsePing { get; set; }
    public bool UseHostnameLookup { get; set; }
    public bool UseTcpProbe { get; set; }
    public bool UseHttpProbe { get; set; }
    public bool UseSnmpProbe { get; set; }
    /// <summary>
    /// Unlike in DiscoverySettings, these numeric fields default to zero and the flags to false,
    /// because no initializers are given.
    /// </summary>
    public List<int> TcpPorts { get; set; } = [];
    public int PingTimeoutMs { get; set; }
    public int TcpTimeoutMs { get; set; }
    public int MaxParallelism { get; set; }
}
