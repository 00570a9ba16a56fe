/*
 * Turns an alert notification into the read-only text an alert window shows: a title, a subtitle
 * that counts affected downstream devices, and the runbook's summary, steps, prohibitions and
 * contacts. Each runbook part falls back to a fixed Russian default when the device's runbook
 * leaves it empty, and the summary falls back to the problem type.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Models;
using TelsaRel.App.Services;
using Forms = System.Windows.Forms;

namespace TelsaRel.App.Windows;

public sealed class AlertWindowViewModel
{
    public AlertWindowViewModel(AlertNotification notification)
    {
        Incident = notification.Incident;
        Device = notification.Device;
        // Reminders get a reminder prefix before the device name, while first alerts show the name
        // alone.
        Title = notification.IsReminder ? "Напоминание: " + Incident.DeviceName : Incident.DeviceName;
        // With three affected device IDs, the subtitle is the problem type followed by a sentence
        // giving the count 3; with none, it is the problem type alone.
        Subtitle = Incident.AffectedDeviceIds.Count == 0
            ? Incident.ProblemType
            : $"{Incident.ProblemType} Затронуто устройств ниже: {Incident.AffectedDeviceIds.Count}.";
        Summary = string.IsNullOrWhiteSpace(Device.Runbook.Summary) ? Incident.ProblemType : Device.Runbook.Summary;
        // An empty runbook list becomes a one-item default, and a non-empty list is exposed as it
        // is.
        Steps = Device.Runbook.Steps.Count == 0 ? ["Проверить питание, кабель и доступность зависимых устройств."] : Device.Runbook.Steps;
        DoNot = Device.Runbook.DoNot.Count == 0 ? ["Не менять настройки без разрешения."] : Device.Runbook.DoNot;
        Contacts = Device.Runbook.Contacts.Count == 0 ? ["Ответственный не указан"] : Device.Runbook.Contacts;
    }

    public IncidentRecord Incident { get; }
    public DeviceConfig Device { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Summary { get; }
    public IReadOnlyList<string> Steps { get; }
    public IReadOnlyList<string> DoNot { get; }
    public IReadOnlyList<string> Contacts { get; }
}
