namespace TelsaRel.App.Models;

public enum DeviceStatus
{
    Unknown,
    Online,
    Warning,
    Critical,
    Offline,
    Suppressed,
    Maintenance,
    Muted
}

public enum Criticality
{
    Low,
    Normal,
    High,
    Critical
}

public enum CheckType
{
    Ping,
    Tcp,
    Http,
    Dns,
    Snmp,
    WindowsService
}

public sealed class DeviceConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Type { get; set; } = "";
    public string Host { get; set; } = "";
    public string Location { get; set; } = "";
    public string Description { get; set; } = "";
    public string EscalationContacts { get; set; } = "";
    public Criticality Criticality { get; set; } = Criticality.Normal;
    public bool IsEnabled { get; set; } = true;
    public bool IsMuted { get; set; }
    public bool ManualMaintenance { get; set; }
    public DateTimeOffset? MaintenanceUntilUtc { get; set; }
    public string MaintenanceBy { get; set; } = "";
    public List<string> DependsOn { get; set; } = [];
    public List<CheckConfig> Checks { get; set; } = [];
    public RunbookConfig Runbook { get; set; } = new();
}

public sealed class CheckConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public CheckType Type { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsCritical { get; set; } = true;
    public string Target { get; set; } = "";
    public int Port { get; set; }
    public string Url { get; set; } = "";
    public int ExpectedStatusCode { get; set; } = 200;
    public string ExpectedText { get; set; } = "";
    public int IntervalSec { get; set; } = 10;
    public int TimeoutMs { get; set; } = 1500;
    public int WarningLatencyMs { get; set; }
    public int WarningAfter { get; set; } = 2;
    public int FailThreshold { get; set; } = 4;
    public int RecoveryThreshold { get; set; } = 2;
}

public sealed class RunbookConfig
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> PossibleCauses { get; set; } = [];
    public List<string> Steps { get; set; } = [];
    public List<string> DoNot { get; set; } = [];
    public List<string> Contacts { get; set; } = [];
    public List<string> Links { get; set; } = [];
}

public sealed class DeviceTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public DeviceConfig Device { get; set; } = new();
}
