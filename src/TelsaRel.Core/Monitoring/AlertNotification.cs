/*
 * Carries what an alert toast needs: the incident, its device, and whether it is a reminder, which
 * changes the toast title.
 */
using TelsaRel.App.Models;

namespace TelsaRel.App.Monitoring;

public sealed class AlertNotification
{
    public required IncidentRecord Incident { get; init; }
    public required DeviceConfig Device { get; init; }
    public bool IsReminder { get; init; }
}
