/*
 * Presents one incident record for display and acknowledgement, turning enum values into Russian
 * labels, formatting times and durations, and resolving affected device ids to names through a
 * case-insensitive lookup. Every text read from the record passes through TextEncodingRepair
 * before display. Replacing Incident or Device raises change notifications for the derived
 * properties through RaiseAll. UpdateDeviceLookup rebuilds only the id-to-name map and notifies
 * the single property that reads it.
 */
using System.Collections.Generic;
using System.Linq;
using TelsaRel.App.Models;

namespace TelsaRel.App.ViewModels;

public sealed class IncidentViewModel : ObservableObject
{
    private IncidentRecord _incident;
    private DeviceConfig? _device;
    /// <summary>
    /// Maps a device id to its repaired device name using case-insensitive keys, and only
    /// AffectedDeviceNamesText reads it.
    /// </summary>
    private IReadOnlyDictionary<string, string> _deviceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IncidentViewModel(IncidentRecord incident, DeviceConfig? device = null, IEnumerable<DeviceConfig>? devices = null)
    {
        _incident = incident;
        _device = device;
        _deviceNames = BuildDeviceLookup(devices);
    }

    public IncidentRecord Incident
    {
        get => _incident;
        set
        {
            // RaiseAll runs only when SetProperty reports that the value changed, so assigning the
            // same instance again sends no extra notifications.
            if (SetProperty(ref _incident, value))
            {
                RaiseAll();
            }
        }
    }

    public DeviceConfig? Device
    {
        get => _device;
        set
        {
            if (SetProperty(ref _device, value))
            {
                RaiseAll();
            }
        }
    }

    public string Id => Incident.Id;
    public string DeviceName => RepairText(Incident.DeviceName);
    /// <summary>
    /// Falls back to the incident's own device name when no root cause name is recorded.
    /// </summary>
    public string RootCauseDeviceName => !string.IsNullOrWhiteSpace(Incident.RootCauseDeviceName) ? RepairText(Incident.RootCauseDeviceName) : DeviceName;
    public string ProblemType => RepairText(Incident.ProblemType);
    public string Status => Incident.Status.ToString();
    public string State => Incident.State switch
    {
        IncidentState.Active => "Активен",
        IncidentState.Acknowledged => "Принят",
        IncidentState.Resolved => "Восстановлен",
        IncidentState.Suppressed => "Подавлен",
        _ => Incident.State.ToString()
    };
    public string StateText => State;
    public Criticality Severity => Incident.Severity;
    public string SeverityText => Incident.Severity switch
    {
        Criticality.Critical => "Критично",
        Criticality.High => "Высокая",
        Criticality.Normal => "Обычная",
        Criticality.Low => "Низкая",
        _ => Incident.Severity.ToString()
    };
    public DateTimeOffset StartedAtUtc => Incident.StartedAtUtc;
    public DateTimeOffset? RestoredAtUtc => Incident.RestoredAtUtc;
    public string StartedText => StartedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    public string RestoredText => RestoredAtUtc.HasValue ? RestoredAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "Еще не восстановлен";
    public string DurationText => FormatDuration(Incident.Duration);
    public string AcknowledgedBy => RepairText(Incident.AcknowledgedBy);
    public string AcknowledgedByText => string.IsNullOrWhiteSpace(AcknowledgedBy) ? "Не назначен" : AcknowledgedBy;
    public string AdminComment => RepairText(Incident.AdminComment);
    public string AdminCommentText => string.IsNullOrWhiteSpace(AdminComment) ? "Комментарий пока не добавлен." : AdminComment;
    public int AffectedDeviceCount => Incident.AffectedDeviceIds.Count;
    public string AffectedDevicesText => AffectedDeviceCount == 0 ? "Нет" : AffectedDeviceCount.ToString();
    /// <summary>
    /// Ids missing from the lookup are shown as the raw id. Names that are found were already
    /// repaired when the lookup was built and go through RepairText again here.
    /// </summary>
    public string AffectedDeviceNamesText => Incident.AffectedDeviceIds.Count == 0
        ? "Нет зависимых устройств"
        : string.Join(", ", Incident.AffectedDeviceIds.Select(id => _deviceNames.TryGetValue(id, out var name) ? name : id).Select(RepairText));
    public bool IsResolved => Incident.State == IncidentState.Resolved;
    /// <summary>
    /// Only Active and Suppressed incidents can be acknowledged, so Acknowledged and Resolved ones
    /// cannot.
    /// </summary>
    public bool CanAcknowledge => Incident.State is IncidentState.Active or IncidentState.Suppressed;
    /// <summary>
    /// An incident counts as dependent if it was suppressed by a dependency, or if its root cause
    /// device id is set and differs from its own device id. The comparison ignores case, so "SW1"
    /// and "sw1" are the same device.
    /// </summary>
    public bool IsDependencyIncident => Incident.SuppressedByDependency ||
        (!string.IsNullOrWhiteSpace(Incident.RootCauseDeviceId) && !Incident.RootCauseDeviceId.Equals(Incident.DeviceId, StringComparison.OrdinalIgnoreCase));
    public string DependencyText => IsDependencyIncident ? "Зависимое: " + DeviceName : "Корневая проблема";
    /// <summary>
    /// When history exists this returns a deferred query, so the repair runs again each time the
    /// lines are enumerated.
    /// </summary>
    public IEnumerable<string> EventHistoryLines => Incident.EventHistory.Count == 0
        ? ["История пока пуста."]
        : Incident.EventHistory.Select(RepairText);
    /// <summary>
    /// Null when no device configuration is attached.
    /// </summary>
    public RunbookConfig? Runbook => Device?.Runbook;

    /// <summary>
    /// Call this when the device list changes so that affected ids resolve to current names.
    /// </summary>
    public void UpdateDeviceLookup(IEnumerable<DeviceConfig>? devices)
    {
        _deviceNames = BuildDeviceLookup(devices);
        OnPropertyChanged(nameof(AffectedDeviceNamesText));
    }

    /// <summary>
    /// The names here must match the getters above: a derived property that is not listed here will
    /// not refresh when Incident or Device is replaced.
    /// </summary>
    public void RaiseAll()
    {
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(RootCauseDeviceName));
        OnPropertyChanged(nameof(ProblemType));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(Severity));
        OnPropertyChanged(nameof(SeverityText));
        OnPropertyChanged(nameof(StartedAtUtc));
        OnPropertyChanged(nameof(RestoredAtUtc));
        OnPropertyChanged(nameof(StartedText));
        OnPropertyChanged(nameof(RestoredText));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(AcknowledgedBy));
        OnPropertyChanged(nameof(AcknowledgedByText));
        OnPropertyChanged(nameof(AdminComment));
        OnPropertyChanged(nameof(AdminCommentText));
        OnPropertyChanged(nameof(AffectedDeviceCount));
        OnPropertyChanged(nameof(AffectedDevicesText));
        OnPropertyChanged(nameof(AffectedDeviceNamesText));
        OnPropertyChanged(nameof(IsResolved));
        OnPropertyChanged(nameof(CanAcknowledge));
        OnPropertyChanged(nameof(IsDependencyIncident));
        OnPropertyChanged(nameof(DependencyText));
        OnPropertyChanged(nameof(EventHistoryLines));
        OnPropertyChanged(nameof(Runbook));
    }

    /// <summary>
    /// A duration of a day or more shows whole days plus hours:minutes, so 1 day 2 h 5 min gives "1
    /// д 02:05". From one hour, 1 h 2 min 3 s gives "1:02:03", and below an hour, 45 s gives
    /// "0:45".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays} д {duration:hh\\:mm}";
        }

        return duration.TotalHours >= 1 ? duration.ToString(@"h\:mm\:ss") : duration.ToString(@"m\:ss");
    }

    /// <summary>
    /// Grouping by id without case means duplicate ids keep the first device's name instead of
    /// making ToDictionary throw. A null sequence yields an empty case-insensitive dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildDeviceLookup(IEnumerable<DeviceConfig>? devices)
    {
        return devices?
            .GroupBy(device => device.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => RepairText(group.First().Name), StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static string RepairText(string? value)
    {
        return Infrastructure.TextEncodingRepair.Repair(value);
    }
}
