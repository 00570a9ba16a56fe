using System.Text.Json.Serialization;

namespace TelsaRel.App.Models;

public enum IncidentState
{
    Active,
    Acknowledged,
    Suppressed,
    Resolved
}

public enum EventLevel
{
    Info,
    Warning,
    Critical,
    Recovery,
    Error
}

public sealed class IncidentRecord
{
    public string Id { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ProblemType { get; set; } = "";
    public DeviceStatus Status { get; set; }
    public IncidentState State { get; set; }
    public Criticality Severity { get; set; }
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset? RestoredAtUtc { get; set; }
    public string AcknowledgedBy { get; set; } = "";
    public string AdminComment { get; set; } = "";
    public string RootCauseDeviceId { get; set; } = "";
    public string RootCauseDeviceName { get; set; } = "";
    public bool SuppressedByDependency { get; set; }
    public List<string> AffectedDeviceIds { get; set; } = [];
    public List<string> EventHistory { get; set; } = [];

    [JsonIgnore]
    public TimeSpan Duration => (RestoredAtUtc ?? DateTimeOffset.UtcNow) - StartedAtUtc;
}

public sealed class EventLogEntry
{
    public DateTimeOffset TimestampUtc { get; set; }
    public EventLevel Level { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Message { get; set; } = "";
    public string Details { get; set; } = "";
}

public sealed class NotificationDeliveryRecord
{
    public DateTimeOffset TimestampUtc { get; set; }
    public string IncidentId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string EventType { get; set; } = "";
    public string Target { get; set; } = "";
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
