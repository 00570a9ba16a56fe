/*
 * Holds the live, bindable state shown for monitored devices and their checks. DeviceRuntimeState
 * wraps a DeviceConfig, reads its identity fields straight from the config, and builds one
 * CheckRuntimeState per configured check when it is constructed. Result fields such as status,
 * message, response time and timestamps raise change notifications through SetProperty. Where a
 * computed text depends on one of them, that field's setter also notifies the text, so bound views
 * refresh. Because the pass-through identity properties have no notifications of their own,
 * RefreshIdentity must be called after the wrapped DeviceConfig is edited.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TelsaRel.App.Models;

namespace TelsaRel.App.ViewModels;

/// <summary>
/// Config is held as a reference, so DisplayName and the labels follow later edits to it, but no
/// change notification is raised for them.
/// </summary>
public sealed class CheckRuntimeState : ObservableObject
{
    private DeviceStatus _status;
    private string _lastMessage;
    private long? _lastResponseMs;
    private int _consecutiveFailures;
    private int _consecutiveSuccesses;
    private DateTimeOffset? _lastCheckedUtc;
    private DateTimeOffset _nextRunUtc;

    public CheckRuntimeState(CheckConfig config)
    {
        Config = config;
        // A disabled check starts as Muted rather than Unknown, with a matching message.
        _status = config.IsEnabled ? DeviceStatus.Unknown : DeviceStatus.Muted;
        _lastMessage = config.IsEnabled ? "Waiting for first check" : "Check is disabled";
        // MinValue puts the next run time in the past, so any comparison with the current time
        // finds it already reached.
        _nextRunUtc = DateTimeOffset.MinValue;
    }

    public CheckConfig Config { get; }
    public string DisplayName => !string.IsNullOrWhiteSpace(Config.Name) ? Config.Name : Config.Type switch
    {
        CheckType.Ping => $"Ping {TargetLabel}",
        CheckType.Tcp => $"TCP {TargetLabel}:{Config.Port}",
        CheckType.Http => $"HTTP {HttpLabel}",
        CheckType.Dns => $"DNS {TargetLabel}",
        CheckType.Snmp => $"SNMP {TargetLabel}",
        CheckType.WindowsService => $"Service {TargetLabel}",
        _ => Config.Type.ToString()
    };

    public string TargetLabel => !string.IsNullOrWhiteSpace(Config.Target) ? Config.Target : "host";
    /// <summary>
    /// HTTP checks are labelled by Url, not Target.
    /// </summary>
    public string HttpLabel => !string.IsNullOrWhiteSpace(Config.Url) ? Config.Url : "url";

    public DeviceStatus Status
    {
        get => _status;
        set
        {
            // SetProperty returns true only when the value actually changed. StatusText is
            // computed, so its notification has to be raised here by hand.
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Unknown and any unlisted status show the waiting text. Muted reads differently here than on
    /// the device card.
    /// </summary>
    public string StatusText => Status switch
    {
        DeviceStatus.Online => "Работает",
        DeviceStatus.Warning => "Внимание",
        DeviceStatus.Critical => "Проблема",
        DeviceStatus.Offline => "Не работает",
        DeviceStatus.Suppressed => "Подавлено",
        DeviceStatus.Maintenance => "Обслуживание",
        DeviceStatus.Muted => "Выключена",
        _ => "Ожидание"
    };

    public string ImportanceText => Config.IsCritical ? "Важная" : "Инфо";

    public string LastMessage { get => _lastMessage; set => SetProperty(ref _lastMessage, value); }

    public long? LastResponseMs
    {
        get => _lastResponseMs;
        set
        {
            // LastResponseText depends on this value, so it is notified alongside it.
            if (SetProperty(ref _lastResponseMs, value))
                OnPropertyChanged(nameof(LastResponseText));
        }
    }

    /// <summary>
    /// Stays empty until a time is recorded; 42 gives "42 мс".
    /// </summary>
    public string LastResponseText => LastResponseMs.HasValue ? $"{LastResponseMs} мс" : "";
    public int ConsecutiveFailures { get => _consecutiveFailures; set => SetProperty(ref _consecutiveFailures, value); }
    public int ConsecutiveSuccesses { get => _consecutiveSuccesses; set => SetProperty(ref _consecutiveSuccesses, value); }
    public DateTimeOffset? LastCheckedUtc
    {
        get => _lastCheckedUtc;
        set
        {
            // HasResult flips to true with the first non-null timestamp.
            if (SetProperty(ref _lastCheckedUtc, value))
                OnPropertyChanged(nameof(HasResult));
        }
    }

    public DateTimeOffset NextRunUtc { get => _nextRunUtc; set => SetProperty(ref _nextRunUtc, value); }
    public bool HasResult => LastCheckedUtc.HasValue;
}

public sealed class DeviceRuntimeState : ObservableObject
{
    private DeviceStatus _status;
    private string _statusMessage;
    private DateTimeOffset? _lastCheckedUtc;
    private long? _lastResponseMs;
    private bool _dependencySuppressed;
    private string _dependencyMessage;
    private string _activeIncidentId;
    private double _uptimePercent;
    private int _totalSamples;
    private int _successSamples;

    public DeviceRuntimeState(DeviceConfig device)
    {
        Device = device;
        // The collection is filled once. Checks added to device.Checks afterwards get no runtime
        // state here.
        Checks = new ObservableCollection<CheckRuntimeState>(device.Checks.Select(check => new CheckRuntimeState(check)));
        _statusMessage = "Ожидает первой проверки";
        _dependencyMessage = "";
        _activeIncidentId = "";
    }

    public DeviceConfig Device { get; }
    public ObservableCollection<CheckRuntimeState> Checks { get; }

    /// <summary>
    /// These pass-throughs read the config on each get, so they follow edits only after
    /// RefreshIdentity is called.
    /// </summary>
    public string Id => Device.Id;
    public string Name => Device.Name;
    public string Group => Device.Group;
    public string Type => Device.Type;
    public string Host => Device.Host;
    public string Location => Device.Location;
    public Criticality Criticality => Device.Criticality;
    public string CriticalityText => Criticality switch
    {
        Criticality.Low => "Низкая",
        Criticality.Normal => "Обычная",
        Criticality.High => "Высокая",
        Criticality.Critical => "Критичная",
        _ => Criticality.ToString()
    };
    /// <summary>
    /// A non-blank escalation contact string wins. Otherwise the first non-blank runbook contact is
    /// used, and the placeholder text appears only when neither exists.
    /// </summary>
    public string PrimaryContact => !string.IsNullOrWhiteSpace(Device.EscalationContacts)
        ? Device.EscalationContacts
        : Device.Runbook.Contacts.FirstOrDefault(contact => !string.IsNullOrWhiteSpace(contact)) ?? "Ответственный не указан";

    public DeviceStatus Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    public string StatusText => Status switch
    {
        DeviceStatus.Online => "Работает",
        DeviceStatus.Warning => "Внимание",
        DeviceStatus.Critical => "Проблема",
        DeviceStatus.Offline => "Нет связи",
        DeviceStatus.Suppressed => "Подавлено",
        DeviceStatus.Maintenance => "Обслуживание",
        DeviceStatus.Muted => "Заглушено",
        _ => "Ожидание"
    };

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public DateTimeOffset? LastCheckedUtc
    {
        get => _lastCheckedUtc;
        set
        {
            if (SetProperty(ref _lastCheckedUtc, value))
                OnPropertyChanged(nameof(LastCheckedText));
        }
    }

    /// <summary>
    /// The stored UTC time is shown in local time with a fixed day-first pattern.
    /// </summary>
    public string LastCheckedText => LastCheckedUtc.HasValue
        ? LastCheckedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
        : "еще не проверялось";

    public long? LastResponseMs
    {
        get => _lastResponseMs;
        set
        {
            if (SetProperty(ref _lastResponseMs, value))
                OnPropertyChanged(nameof(LastResponseText));
        }
    }

    /// <summary>
    /// Unlike a check, a device with no recorded time shows an explicit "no response" text instead
    /// of an empty string.
    /// </summary>
    public string LastResponseText => LastResponseMs.HasValue ? $"{LastResponseMs} мс" : "нет ответа";
    public bool DependencySuppressed { get => _dependencySuppressed; set => SetProperty(ref _dependencySuppressed, value); }
    public string DependencyMessage { get => _dependencyMessage; set => SetProperty(ref _dependencyMessage, value); }
    public string ActiveIncidentId
    {
        get => _activeIncidentId;
        set
        {
            if (SetProperty(ref _activeIncidentId, value))
                OnPropertyChanged(nameof(HasActiveIncident));
        }
    }

    /// <summary>
    /// Uptime and sample counts are only stored here, and nothing in this class derives one from
    /// the others.
    /// </summary>
    public double UptimePercent { get => _uptimePercent; set => SetProperty(ref _uptimePercent, value); }
    public int TotalSamples { get => _totalSamples; set => SetProperty(ref _totalSamples, value); }
    public int SuccessSamples { get => _successSamples; set => SetProperty(ref _successSamples, value); }
    /// <summary>
    /// The constructor sets the id to an empty string, which counts as no incident.
    /// </summary>
    public bool HasActiveIncident => !string.IsNullOrWhiteSpace(ActiveIncidentId);

    /// <summary>
    /// Raises notifications for every config-backed property, including the derived CriticalityText
    /// and PrimaryContact, so bound views reread the edited config.
    /// </summary>
    public void RefreshIdentity()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Group));
        OnPropertyChanged(nameof(Type));
        OnPropertyChanged(nameof(Host));
        OnPropertyChanged(nameof(Location));
        OnPropertyChanged(nameof(Criticality));
        OnPropertyChanged(nameof(CriticalityText));
        OnPropertyChanged(nameof(PrimaryContact));
    }
}
