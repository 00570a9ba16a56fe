/*
 * Shows Windows toast notifications of two kinds: plain info toasts, and incident alert toasts
 * with open and acknowledge buttons. Each method builds toast XML with escaped text, loads it into
 * an XmlDocument, and sets a sanitized tag, a group and an expiry. It then shows the toast through
 * a notifier for the app id, logging any exception and returning false instead of throwing. Alert
 * toasts are stored by tag so their Activated handlers stay reachable. A click parses the
 * query-string arguments and raises AlertActivated, and expired entries are pruned each time a new
 * alert is stored.
 */
using System.Security;
using System.Text;
using System.Web;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using TelsaRel.App.Monitoring;
using Serilog;

namespace TelsaRel.App.Services;

public static class WindowsToastService
{
    public const string AppUserModelId = "RENVETRA.NetWatch";

    /// <summary>The alert toasts shown (by tag, both callers run on the UI thread), held so that their Activated handlers live while they can be clicked.</summary>
    private static readonly Dictionary<string, ToastNotification> ShownAlerts = new();

    /// <summary>A click on an alert toast or its button while the app runs: the action ("open" or "ack") and the incident's Id, on a thread-pool thread.</summary>
    public static event Action<string, string>? AlertActivated;

    /// <summary>
    /// Info toasts expire after 30 minutes, go in the "system" group and get no Activated handler.
    /// True means Show returned without an exception.
    /// </summary>
    public static bool ShowInfo(string title, string body, string tag = "system")
    {
        try
        {
            var xml = BuildInfoToastXml(title, body);
            var document = new XmlDocument();
            document.LoadXml(xml);
            var toast = new ToastNotification(document)
            {
                Tag = SanitizeTag(tag),
                Group = "system",
                ExpirationTime = DateTimeOffset.Now.AddMinutes(30)
            };
            ToastNotificationManager.CreateToastNotifier(AppUserModelId).Show(toast);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to show Windows info toast notification");
            return false;
        }
    }

    /// <summary>
    /// The title depends on IsReminder, and the body gets the count of affected downstream devices
    /// appended only when that count is above zero.
    /// </summary>
    public static bool ShowAlert(AlertNotification notification)
    {
        try
        {
            var incident = notification.Incident;
            var title = notification.IsReminder ? "Напоминание: " + incident.DeviceName : $"RENVETRA NetWatch: {incident.Status}";
            var body = incident.ProblemType;
            if (incident.AffectedDeviceIds.Count > 0)
            {
                body += $" Затронуто ниже: {incident.AffectedDeviceIds.Count}.";
            }

            var xml = BuildToastXml(title, body, incident.Id);
            var document = new XmlDocument();
            document.LoadXml(xml);
            var toast = new ToastNotification(document)
            {
                Tag = SanitizeTag(incident.Id),
                Group = "incidents",
                ExpirationTime = DateTimeOffset.Now.AddMinutes(15)
            };
            // If the event args are not ToastActivatedEventArgs, an empty string is parsed, so the
            // action falls back to "open" and the id falls back to the incident captured here.
            toast.Activated += (_, args) =>
            {
                var arguments = HttpUtility.ParseQueryString((args as ToastActivatedEventArgs)?.Arguments ?? "");
                AlertActivated?.Invoke(arguments["action"] ?? "open", arguments["incidentId"] ?? incident.Id);
            };
            // The keys are copied with ToList before any removal, because removing from the
            // dictionary while enumerating it would throw.
            foreach (var expired in ShownAlerts.Where(pair => pair.Value.ExpirationTime < DateTimeOffset.Now).Select(pair => pair.Key).ToList())
            {
                ShownAlerts.Remove(expired);
            }

            // A repeat alert for the same incident gets the same sanitized tag, so it replaces the
            // stored toast and its handler.
            ShownAlerts[toast.Tag] = toast;
            ToastNotificationManager.CreateToastNotifier(AppUserModelId).Show(toast);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to show Windows toast notification");
            return false;
        }
    }

    private static string BuildToastXml(string title, string body, string incidentId)
    {
        // Escaping turns the & into &amp; so the query string is valid inside an XML attribute.
        // For incident "42" this gives "action=open&amp;incidentId=42", which XML parsing turns
        // back into the plain string read by ParseQueryString.
        var open = SecurityElement.Escape("action=open&incidentId=" + incidentId) ?? "";
        var ack = SecurityElement.Escape("action=ack&incidentId=" + incidentId) ?? "";
        return $"""
<toast launch="{open}">
  <visual>
    <binding template="ToastGeneric">
      <text>{Escape(title)}</text>
      <text>{Escape(body)}</text>
    </binding>
  </visual>
  <actions>
    <action content="Открыть" arguments="{open}" activationType="foreground" />
    <action content="Принял" arguments="{ack}" activationType="foreground" />
  </actions>
</toast>
""";
    }

    /// <summary>
    /// The launch argument carries no incident id, and there are no buttons.
    /// </summary>
    private static string BuildInfoToastXml(string title, string body)
    {
        return $"""
<toast launch="action=open">
  <visual>
    <binding template="ToastGeneric">
      <text>{Escape(title)}</text>
      <text>{Escape(body)}</text>
    </binding>
  </visual>
</toast>
""";
    }

    /// <summary>
    /// The null that SecurityElement.Escape gives for null input becomes an empty string, so the
    /// XML text node is empty rather than the build failing.
    /// </summary>
    private static string Escape(string value)
    {
        return SecurityElement.Escape(value) ?? "";
    }

    /// <summary>
    /// Only letters, digits, '-' and '_' are kept, so "inc:42/a" becomes "inc42a". If nothing
    /// survives, a new GUID keeps the tag non-empty, but then every call gets a different tag and
    /// such toasts never replace each other.
    /// </summary>
    private static string SanitizeTag(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch) || ch is '-' or '_')
            {
                sb.Append(ch);
            }
        }

        return sb.Length == 0 ? Guid.NewGuid().ToString("N") : sb.ToString();
    }
}
