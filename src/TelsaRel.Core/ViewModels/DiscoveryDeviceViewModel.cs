/*
 * Wraps one discovered network device for display in discovery lists, and has no state of its own
 * beyond that reference: each property reads the wrapped DiscoveredDevice on every access, so
 * nothing is cached. Blank text fields are replaced by Russian placeholders. The monitoring status
 * maps to a label, a hint, a button caption and a sort rank. Open ports and substrings of the
 * predicted type drive the category flags. SearchText joins the resulting display strings,
 * placeholders included.
 */
using TelsaRel.App.Models;

namespace TelsaRel.App.ViewModels;

public sealed class DiscoveryDeviceViewModel
{
    public DiscoveryDeviceViewModel(DiscoveredDevice device)
    {
        Device = device;
    }

    public DiscoveredDevice Device { get; }
    public string Id => Device.Id;
    public string IpAddress => Device.IpAddress;
    /// <summary>
    /// Null, empty and whitespace-only values all show the placeholder, and the next three
    /// properties follow the same rule.
    /// </summary>
    public string MacAddress => string.IsNullOrWhiteSpace(Device.MacAddress) ? "не найден" : Device.MacAddress;
    public string Hostname => string.IsNullOrWhiteSpace(Device.Hostname) ? "нет имени" : Device.Hostname;
    public string Vendor => string.IsNullOrWhiteSpace(Device.Vendor) ? "неизвестно" : Device.Vendor;
    public string PredictedType => string.IsNullOrWhiteSpace(Device.PredictedType) ? "Неизвестное устройство" : Device.PredictedType;
    /// <summary>
    /// Bands are checked top-down: 80 gives "высокая (80%)", 60 gives "средняя (60%)" and 10 gives
    /// "низкая (10%)", while 0 or a negative value gives "низкая" with no percentage.
    /// </summary>
    public string ConfidenceText => Device.Confidence switch
    {
        >= 75 => $"высокая ({Device.Confidence}%)",
        >= 45 => $"средняя ({Device.Confidence}%)",
        > 0 => $"низкая ({Device.Confidence}%)",
        _ => "низкая"
    };
    /// <summary>
    /// Named services win over open ports, and with neither the device is described as only
    /// answering ping.
    /// </summary>
    public string ServicesText => Device.Services.Count > 0
        ? string.Join(", ", Device.Services)
        : Device.OpenPorts.Count > 0 ? $"Открыты порты: {string.Join(", ", Device.OpenPorts)}" : "отвечает на ping";
    public string OpenPortsText => Device.OpenPorts.Count == 0 ? "нет" : string.Join(", ", Device.OpenPorts);
    /// <summary>
    /// Enum values without a label fall back to the enum member name.
    /// </summary>
    public string MonitoringStatusText => Device.StatusInMonitoring switch
    {
        DiscoveryMonitoringStatus.New => "Новое",
        DiscoveryMonitoringStatus.KnownNotMonitored => "Известно, не добавлено",
        DiscoveryMonitoringStatus.AlreadyMonitored => "Уже в мониторинге",
        DiscoveryMonitoringStatus.Ignored => "Игнорируется",
        DiscoveryMonitoringStatus.Changed => "Изменился IP",
        DiscoveryMonitoringStatus.Conflict => "Конфликт IP/MAC",
        DiscoveryMonitoringStatus.Missing => "Больше не видно",
        _ => Device.StatusInMonitoring.ToString()
    };
    public string ActionHint => Device.StatusInMonitoring switch
    {
        DiscoveryMonitoringStatus.New => "можно добавить",
        DiscoveryMonitoringStatus.KnownNotMonitored => "запомнено",
        DiscoveryMonitoringStatus.AlreadyMonitored => "уже наблюдается",
        DiscoveryMonitoringStatus.Ignored => "скрыто правилом",
        DiscoveryMonitoringStatus.Changed => "проверьте IP",
        DiscoveryMonitoringStatus.Conflict => "нужна проверка",
        DiscoveryMonitoringStatus.Missing => "не найдено в последнем поиске",
        _ => "проверьте"
    };
    public string PrimaryActionText => Device.StatusInMonitoring switch
    {
        DiscoveryMonitoringStatus.AlreadyMonitored => "Открыть",
        DiscoveryMonitoringStatus.Ignored => "Вернуть",
        DiscoveryMonitoringStatus.Changed => "Обновить IP",
        DiscoveryMonitoringStatus.Conflict => "Разобрать",
        _ => "Добавить"
    };
    public string IgnoreActionText => Device.StatusInMonitoring == DiscoveryMonitoringStatus.Ignored
        ? "Не игнорировать"
        : "Игнорировать";
    /// <summary>
    /// Converts the UTC timestamp to the machine's local time zone before formatting it as
    /// day.month.year hours:minutes.
    /// </summary>
    public string LastSeenText => Device.LastSeenAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public bool IsNew => Device.StatusInMonitoring == DiscoveryMonitoringStatus.New;
    public bool IsKnown => Device.StatusInMonitoring == DiscoveryMonitoringStatus.KnownNotMonitored;
    public bool IsChanged => Device.StatusInMonitoring is DiscoveryMonitoringStatus.Changed or DiscoveryMonitoringStatus.Conflict;
    public bool IsIgnored => Device.StatusInMonitoring == DiscoveryMonitoringStatus.Ignored;
    public bool IsMissing => Device.StatusInMonitoring == DiscoveryMonitoringStatus.Missing;
    public bool HasWebInterface => Device.OpenPorts.Contains(80) || Device.OpenPorts.Contains(443);
    public bool HasRdp => Device.OpenPorts.Contains(3389);
    /// <summary>
    /// These category flags test the placeholder-substituted PredictedType, so a blank type reads
    /// as "Неизвестное устройство", which makes IsUnknown true and matches none of the other
    /// substrings. The flags are independent, so a device with ports 3389 and 554 open is both a
    /// server and a camera.
    /// </summary>
    public bool IsRouter => PredictedType.Contains("роут", StringComparison.OrdinalIgnoreCase) || Device.OpenPorts.Contains(8291);
    public bool IsServer => PredictedType.Contains("сервер", StringComparison.OrdinalIgnoreCase) ||
        PredictedType.Contains("windows", StringComparison.OrdinalIgnoreCase) ||
        Device.OpenPorts.Contains(3389) ||
        Device.OpenPorts.Contains(445);
    public bool IsCamera => PredictedType.Contains("камер", StringComparison.OrdinalIgnoreCase) ||
        PredictedType.Contains("регистратор", StringComparison.OrdinalIgnoreCase) ||
        Device.OpenPorts.Contains(554);
    public bool IsUnknown => PredictedType.Contains("неизвест", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Among the named statuses, Conflict ranks 0 and Ignored ranks 6, and any other value gets 10,
    /// which places it after all of them in an ascending order.
    /// </summary>
    public int StatusRank => Device.StatusInMonitoring switch
    {
        DiscoveryMonitoringStatus.Conflict => 0,
        DiscoveryMonitoringStatus.Changed => 1,
        DiscoveryMonitoringStatus.New => 2,
        DiscoveryMonitoringStatus.KnownNotMonitored => 3,
        DiscoveryMonitoringStatus.AlreadyMonitored => 4,
        DiscoveryMonitoringStatus.Missing => 5,
        DiscoveryMonitoringStatus.Ignored => 6,
        _ => 10
    };
    /// <summary>
    /// The parts are display strings, so a device without a hostname contains "нет имени" and one
    /// with neither services nor ports contains "отвечает на ping", and searches for those words
    /// match it.
    /// </summary>
    public string SearchText => string.Join(" ", [
        IpAddress,
        MacAddress,
        Hostname,
        Vendor,
        PredictedType,
        ServicesText,
        MonitoringStatusText,
        ActionHint
    ]);
}
