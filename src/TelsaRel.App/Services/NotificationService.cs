/*
 * Shows a local alert for each AlertNotification (an optional system sound, a tray balloon, a
 * toast and a non-modal alert window) and then hands the same notification to the dispatcher on a
 * thread-pool task without awaiting it. Settings are read through the config delegate on every
 * call, so changes apply to the next alert. Tray balloons appear only after AttachTray has
 * supplied an icon; until then that step is skipped.
 */
using System.Windows;
using Forms = System.Windows.Forms;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Windows;

namespace TelsaRel.App.Services;

public sealed class NotificationService : IDisposable
{
    private readonly Func<AppConfig> _configProvider;
    private readonly Func<IncidentRecord, Task> _acknowledge;
    private readonly Action _showMainWindow;
    private readonly Func<bool> _canPlaySound;
    private readonly NotificationDispatcher _dispatcher;
    private Forms.NotifyIcon? _notifyIcon;
    private bool _disposed;

    public NotificationService(
        Func<AppConfig> configProvider,
        Func<IncidentRecord, Task> acknowledge,
        Action showMainWindow,
        NotificationDispatcher dispatcher,
        Func<bool>? canPlaySound = null)
    {
        _configProvider = configProvider;
        _acknowledge = acknowledge;
        _showMainWindow = showMainWindow;
        _dispatcher = dispatcher;
        // With no sound gate supplied, sound depends only on the config flag and the incident
        // state.
        _canPlaySound = canPlaySound ?? (() => true);
    }

    public void AttachTray(Forms.NotifyIcon notifyIcon)
    {
        _notifyIcon = notifyIcon;
    }

    public void ShowAlert(AlertNotification notification)
    {
        // Incidents that are already acknowledged stay silent. A failure while playing the sound
        // is swallowed so that the visual alerts still appear.
        if (_configProvider().Notifications.SoundEnabled && _canPlaySound() && notification.Incident.State != IncidentState.Acknowledged)
        {
            try
            {
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch
            {
            }
        }

        _notifyIcon?.ShowBalloonTip(
            10000,
            notification.IsReminder ? "RENVETRA NetWatch: напоминание" : "RENVETRA NetWatch: тревога",
            notification.Incident.ProblemType,
            Forms.ToolTipIcon.Warning);

        WindowsToastService.ShowAlert(notification);

        // The first delegate awaits the acknowledgement before bringing up the main window. The
        // second delegate opens the main window without acknowledging.
        var alertWindow = new AlertWindow(notification, async incident =>
        {
            await _acknowledge(incident);
            _showMainWindow();
        }, _showMainWindow)
        {
            Owner = Application.Current.MainWindow
        };
        alertWindow.Show();

        // Fire-and-forget: any exception from external delivery is caught inside the task, so it
        // never surfaces to the caller on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await _dispatcher.DispatchAsync(notification);
            }
            catch
            {
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only the reference is dropped here; the tray icon itself is not disposed by this class.
        _notifyIcon = null;
        _dispatcher.Dispose();
    }
}
