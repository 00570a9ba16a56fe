/*
 * A popup for a single alert notification. Open shows the main window through a callback, and
 * Acknowledge stores the trimmed comment on the incident and awaits the acknowledge callback. Both
 * close the popup afterwards.
 */
using System.Windows;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Models;

namespace TelsaRel.App.Windows;

public partial class AlertWindow : Window
{
	private readonly AlertNotification _notification;

	private readonly Func<IncidentRecord, Task> _acknowledge;

	private readonly Action _openMainWindow;

	public AlertWindow(AlertNotification notification, Func<IncidentRecord, Task> acknowledge, Action openMainWindow)
	{
		InitializeComponent();
		_notification = notification;
		_acknowledge = acknowledge;
		_openMainWindow = openMainWindow;
		DataContext = new AlertWindowViewModel(notification);
	}

	private void Open_Click(object sender, RoutedEventArgs e)
	{
		_openMainWindow();
		this.Close();
	}

	private async void Acknowledge_Click(object sender, RoutedEventArgs e)
	{
		// The comment is set before the callback runs, so the callback receives the incident with
		// it. If the callback fails, Close is skipped.
		_notification.Incident.AdminComment = CommentBox.Text.Trim();
		await _acknowledge(_notification.Incident);
		this.Close();
	}
}
