/*
 * Edits a JSON round-trip copy of a device, so the caller's device stays unchanged; the caller
 * reads the result from Device after the dialog returns true. The other devices fill the
 * dependency list. Save checks the host, the checks list and dependency cycles before it writes
 * the form back into the copy and closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App.Windows;

/// <summary>Edits a copy of a device and hands it back in <see cref="Device"/> when saved.</summary>
public partial class DeviceEditorWindow
{
    private readonly List<DeviceConfig> _otherDevices;
    private readonly ObservableCollection<CheckConfig> _checks;

    public DeviceEditorWindow(DeviceConfig device, IEnumerable<DeviceConfig> devices)
    {
        InitializeComponent();
        // Serialising and then deserialising produces a separate copy, and a null result gives an
        // empty device.
        var json = JsonSerializer.Serialize(device, JsonConfigSerializer.Options);
        Device = JsonSerializer.Deserialize<DeviceConfig>(json, JsonConfigSerializer.Options) ?? new DeviceConfig();
        // The device itself is left out by Id, ignoring case; when the Id is empty, every device
        // is listed.
        _otherDevices = devices
            .Where(other => string.IsNullOrWhiteSpace(Device.Id) || !other.Id.Equals(Device.Id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(other => other.Name)
            .ToList();
        // The collection is new, but its items are the copy's own check objects, so grid edits
        // change them directly.
        _checks = new ObservableCollection<CheckConfig>(Device.Checks);

        Title = string.IsNullOrWhiteSpace(Device.Name) ? "Устройство" : "Устройство: " + Device.Name;
        NameBox.Text = Device.Name;
        GroupBox.Text = Device.Group;
        TypeBox.Text = Device.Type;
        HostBox.Text = Device.Host;
        LocationBox.Text = Device.Location;
        CriticalityBox.SelectedItem = Device.Criticality;
        ChecksGrid.ItemsSource = _checks;
        DependenciesList.ItemsSource = _otherDevices;
        foreach (var dependency in _otherDevices.Where(other => Device.DependsOn.Contains(other.Id, StringComparer.OrdinalIgnoreCase)))
        {
            DependenciesList.SelectedItems.Add(dependency);
        }

        RunbookSummaryBox.Text = Device.Runbook.Summary;
        RunbookStepsBox.Text = string.Join(Environment.NewLine, Device.Runbook.Steps);
        RunbookDoNotBox.Text = string.Join(Environment.NewLine, Device.Runbook.DoNot);
        RunbookContactsBox.Text = string.Join(Environment.NewLine, Device.Runbook.Contacts);
        Loaded += (_, _) => NameBox.Focus();
    }

    public DeviceConfig Device { get; }

    public bool CheckAfterSave => CheckAfterSaveBox.IsChecked == true;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits a row that is still being edited, so its values are included in the checks
        // below.
        ChecksGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var host = HostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            MessageBox.Show(this, "Укажите IP-адрес или имя устройства.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_checks.Count == 0)
        {
            MessageBox.Show(this, "Добавьте хотя бы одну проверку, например Ping.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A new device gets its Id before the cycle check, which needs the Id to place the device
        // in the graph.
        if (string.IsNullOrWhiteSpace(Device.Id))
        {
            Device.Id = Guid.NewGuid().ToString("N");
        }

        var dependsOn = DependenciesList.SelectedItems.OfType<DeviceConfig>().Select(other => other.Id).ToList();
        if (FindDependencyCycle(dependsOn) is { } cycle)
        {
            MessageBox.Show(this, "Зависимости образуют цикл: " + cycle + ".", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty name falls back to the host.
        Device.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? host : NameBox.Text.Trim();
        Device.Group = GroupBox.Text.Trim();
        Device.Type = TypeBox.Text.Trim();
        Device.Host = host;
        Device.Location = LocationBox.Text.Trim();
        Device.Criticality = CriticalityBox.SelectedItem is Criticality criticality ? criticality : Criticality.Normal;
        Device.DependsOn = dependsOn;
        Device.Checks = _checks.ToList();
        foreach (var check in Device.Checks.Where(check => string.IsNullOrWhiteSpace(check.Id)))
        {
            check.Id = Guid.NewGuid().ToString("N");
        }

        Device.Runbook.Summary = RunbookSummaryBox.Text.Trim();
        Device.Runbook.Steps = Lines(RunbookStepsBox.Text);
        Device.Runbook.DoNot = Lines(RunbookDoNotBox.Text);
        Device.Runbook.Contacts = Lines(RunbookContactsBox.Text);
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>The names along a dependency cycle that the chosen dependencies would close, or null.</summary>
    private string? FindDependencyCycle(List<string> dependsOn)
    {
        // The graph holds copies of the other devices, with their dependency lists copied too,
        // plus this device with the chosen dependencies. The check therefore alters no real
        // configuration.
        var devices = _otherDevices
            .Select(other => new DeviceConfig { Id = other.Id, Name = other.Name, Host = other.Host, DependsOn = other.DependsOn.ToList() })
            .Append(new DeviceConfig { Id = Device.Id, Name = NameBox.Text.Trim(), Host = HostBox.Text.Trim(), DependsOn = dependsOn })
            .ToList();
        if (!ConfigFileService.TryFindDependencyCycle(new AppConfig { Devices = devices }, out var cycle))
        {
            return null;
        }

        var names = devices.ToDictionary(device => device.Id, device => device.Name, StringComparer.OrdinalIgnoreCase);
        // The Ids along the cycle are shown as device names joined by arrows; an Id with no known
        // device is shown as it is.
        return string.Join(" -> ", cycle.Select(id => names.GetValueOrDefault(id, id)));
    }

    /// <summary>
    /// TrimEntries also strips the carriage return, so Windows line breaks work: "a\r\n\r\nb" gives
    /// a and b, with the blank line dropped.
    /// </summary>
    private static List<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
