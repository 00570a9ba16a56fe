/*
 * Rebuilds and redraws the window's monitoring views: the monitoring engine, a dependency tree of
 * devices, a canvas map of device cards with dependency lines, and a latency chart for one device.
 * RebuildEngineAsync is the entry point. It replaces the engine, wires the engine's events to UI
 * updates, copies the engine's device states into _devices, and then rebuilds the tree and the map
 * from that collection. The tree and the map both link devices through Device.DependsOn ids,
 * compared case-insensitively. Status colours come from small switch helpers shared by cards and
 * lines. The chart loads its series asynchronously and uses a version counter so that a stale load
 * does not draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;
using TelsaRel.App.Monitoring;
using TelsaRel.App.Services;
using TelsaRel.App.ViewModels;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using MediaPenLineCap = System.Windows.Media.PenLineCap;

namespace TelsaRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops and disposes the previous engine before creating the new one. Event handlers are
    /// attached before StartAsync, so events raised while starting already reach the UI.
    /// </summary>
    private async Task RebuildEngineAsync(bool start)
    {
        // In Mirror installation mode the engine is built and its devices are shown, but it is
        // never started, whatever the caller passes.
        if (_config.App.InstallationMode == InstallationMode.Mirror)
        {
            start = false;
        }

        if (_engine != null)
        {
            await _engine.StopAsync();
            _engine.Dispose();
            _engine = null;
        }

        var incidents = await _storage.LoadActiveIncidentsAsync();
        // The engine gets the incidents that storage reports as active, plus a callback that
        // marshals its actions onto the window's dispatcher synchronously through
        // Dispatcher.Invoke.
        _engine = new MonitoringEngine(_config, _storage, _runner, incidents, action => Dispatcher.Invoke(action));
        _engine.DeviceChanged += _ => UpdateCounts();
        _engine.IncidentChanged += UpsertIncident;
        _engine.EventAdded += AddEventToUi;
        // The incident id is recorded in _toastIncidentIds even when _notificationService is null
        // and no alert is shown.
        _engine.AlertRaised += notification =>
        {
            _toastIncidentIds.Add(notification.Incident.Id);
            _notificationService?.ShowAlert(notification);
        };
        RefreshWebPanelServer();
        // _devices is cleared and refilled from the new engine's DeviceStates. This makes the
        // grids, the tree and the map show the new engine's state objects, which is why the tree
        // and the map are rebuilt only after this loop.
        _devices.Clear();
        foreach (var device in _engine.DeviceStates)
        {
            _devices.Add(device);
        }

        RebuildNetworkTree();
        RenderClubMap();
        // A first row is selected only when a grid has no selection and there is at least one
        // device.
        if (_devices.Count > 0 && DevicesGrid.SelectedItem == null)
        {
            DevicesGrid.SelectedIndex = 0;
        }
        if (_devices.Count > 0 && StatsGrid.SelectedItem == null)
        {
            StatsGrid.SelectedIndex = 0;
        }

        if (start)
        {
            await _engine.StartAsync();
        }

        // Counts are refreshed once more after the optional start.
        UpdateCounts();
    }

    /// <summary>
    /// Makes one node per device, keyed by Device.Id without regard to case. ToDictionary throws if
    /// two devices share an id, including ids that differ only in case.
    /// </summary>
    private void RebuildNetworkTree()
    {
        _networkTree.Clear();
        var nodes = _devices.ToDictionary(
            state => state.Device.Id,
            state => new NetworkTreeNode(state),
            StringComparer.OrdinalIgnoreCase);
        var childIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var state in _devices)
        {
            var node = nodes[state.Device.Id];
            // The parent is the first DependsOn id that names a loaded device. Unknown ids are
            // skipped. For example, DependsOn ["wan","sw1"] with no "wan" device gives parent
            // "sw1". A device with no matching id stays a root.
            var parentId = state.Device.DependsOn.FirstOrDefault(id => nodes.ContainsKey(id));
            if (parentId == null)
            {
                continue;
            }

            node.Parent = nodes[parentId];
            nodes[parentId].Children.Add(node);
            childIds.Add(state.Device.Id);
        }

        // Only devices that did not become a child are added at top level, sorted by Group and
        // then by Name.
        foreach (var state in _devices
                     .Where(state => !childIds.Contains(state.Device.Id))
                     .OrderBy(state => state.Group)
                     .ThenBy(state => state.Name))
        {
            _networkTree.Add(nodes[state.Device.Id]);
        }

        // The empty-state panel reflects root count, and groups UI is refreshed after every tree
        // rebuild.
        NetworkTreeEmptyPanel.Visibility = _networkTree.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshGroupsUi();
    }

    /// <summary>
    /// Does nothing until the window is initialized. With no devices it shows the empty-state panel
    /// and keeps a fixed 920×360 canvas.
    /// </summary>
    private void RenderClubMap()
    {
        if (!_initialized)
        {
            return;
        }

        ClubMapCanvas.Children.Clear();
        ClubMapEmptyStatePanel.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_devices.Count == 0)
        {
            ClubMapCanvas.Width = 920;
            ClubMapCanvas.Height = 360;
            ApplyClubMapZoom();
            return;
        }

        var positions = new Dictionary<string, (double X, double Y, double W, double H)>(StringComparer.OrdinalIgnoreCase);
        // Devices with a blank or whitespace group are gathered under one placeholder group.
        // Groups are sorted by that key.
        var groups = _devices
            .GroupBy(device => string.IsNullOrWhiteSpace(device.Group) ? "Без группы" : device.Group)
            .OrderBy(group => group.Key)
            .ToList();

        // Each group is a column 190 wide, and each column starts 218 to the right of the previous
        // one (190 + 28). Cards start at y=52 and are spaced 92 apart, so there is 16 between
        // 76-high cards. For example, the third column is at x=460, and the third card in a column
        // is at y=236.
        double x = 24;
        double maxY = 360;
        const double cardWidth = 190;
        const double cardHeight = 76;
        const double gap = 92;

        foreach (var group in groups)
        {
            var groupTitle = new TextBlock
            {
                Text = group.Key,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 45, 61)),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Width = cardWidth,
            };
            Canvas.SetLeft(groupTitle, x);
            Canvas.SetTop(groupTitle, 18);
            ClubMapCanvas.Children.Add(groupTitle);

            // The group title sits at y=18, above the first card.
            double y = 52;
            foreach (var device in group.OrderBy(device => device.Name))
            {
                var card = CreateMapCard(device, cardWidth, cardHeight);
                Canvas.SetLeft(card, x);
                Canvas.SetTop(card, y);
                ClubMapCanvas.Children.Add(card);
                // Positions are recorded by device Id so the dependency lines below can find both
                // ends.
                positions[device.Id] = (x, y, cardWidth, cardHeight);
                y += gap;
            }

            // maxY is the y after the last card plus 40. For a group of five cards, y ends at 512,
            // so maxY is 552. It never drops below 360.
            maxY = Math.Max(maxY, y + 40);
            x += cardWidth + 28;
        }

        // Draws a line for each dependency where both devices have a card. The line runs from the
        // middle of the dependency card's right edge to the middle of the dependent card's left
        // edge. Ids without a card are skipped.
        foreach (var state in _devices)
        {
            if (!positions.TryGetValue(state.Id, out var target))
            {
                continue;
            }

            foreach (var dependencyId in state.Device.DependsOn)
            {
                if (!positions.TryGetValue(dependencyId, out var source))
                {
                    continue;
                }

                // Colour and style follow the dependent device's status. Problem statuses get a
                // solid 2.6 line, and all others a dashed 1.7 line with a 5,4 pattern.
                var line = new Line
                {
                    X1 = source.X + source.W,
                    Y1 = source.Y + source.H / 2,
                    X2 = target.X,
                    Y2 = target.Y + target.H / 2,
                    Stroke = MapLineBrushFor(state.Status),
                    StrokeThickness = IsProblemStatus(state.Status) ? 2.6 : 1.7,
                    StrokeStartLineCap = MediaPenLineCap.Round,
                    StrokeEndLineCap = MediaPenLineCap.Round,
                    StrokeDashArray = IsProblemStatus(state.Status) ? null : new System.Windows.Media.DoubleCollection { 5, 4 },
                };
                // Lines are inserted at index 0 so they draw beneath the titles and cards added
                // earlier.
                ClubMapCanvas.Children.Insert(0, line);
            }
        }

        // After the loop, x is one column step past the last column, so the width covers all
        // columns. It is at least 920.
        ClubMapCanvas.Width = Math.Max(920, x + 12);
        ClubMapCanvas.Height = Math.Max(360, maxY);
        ApplyClubMapZoom();
    }

    /// <summary>
    /// Builds a card with an auto-width column for the type badge, which spans all three rows, and
    /// a star column for the text. Row 0 holds the name with a status dot laid over its right end;
    /// the 18 right margin keeps the name clear of the dot. Row 1 holds the host and status text,
    /// and row 2 the status message. Problem statuses get a 2-wide border instead of 1.
    /// </summary>
    private static Border CreateMapCard(DeviceRuntimeState device, double width, double height)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var iconBadge = new Border
        {
            Width = 28,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 246, 255)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(207, 227, 250)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 1, 10, 0),
            Child = new TextBlock
            {
                Text = DeviceTypeBadge(device.Type),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 110, 253)),
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        Grid.SetRowSpan(iconBadge, 3);
        grid.Children.Add(iconBadge);

        var title = new TextBlock
        {
            Text = device.Name,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 18, 0),
            ToolTip = device.Name,
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        var status = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = StatusBrushFor(device.Status),
            Stroke = System.Windows.Media.Brushes.White,
            StrokeThickness = 1.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0),
            ToolTip = device.StatusText,
        };
        Grid.SetColumn(status, 1);
        Grid.SetRow(status, 0);
        grid.Children.Add(status);

        var hostLine = new TextBlock
        {
            Text = $"{device.Host} · {device.StatusText}",
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(87, 101, 116)),
            FontSize = 11,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = $"{device.Host}\n{device.StatusText}\n{device.StatusMessage}",
        };
        Grid.SetColumn(hostLine, 1);
        Grid.SetRow(hostLine, 1);
        grid.Children.Add(hostLine);

        var message = new TextBlock
        {
            Text = device.StatusMessage,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
            FontSize = 11,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = device.StatusMessage,
        };
        Grid.SetColumn(message, 1);
        Grid.SetRow(message, 2);
        grid.Children.Add(message);

        return new Border
        {
            Width = width,
            Height = height,
            Background = MapCardBackgroundFor(device.Status),
            BorderBrush = StatusBrushFor(device.Status),
            BorderThickness = new Thickness(IsProblemStatus(device.Status) ? 2 : 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Child = grid,
            ToolTip = $"{device.Name}\n{device.Host}\n{device.StatusText}: {device.StatusMessage}",
        };
    }

    /// <summary>
    /// Critical and Offline share the same red, and Suppressed and Muted share the same grey. Any
    /// other value falls back to a slate grey. Each call returns a new brush.
    /// </summary>
    private static System.Windows.Media.Brush StatusBrushFor(DeviceStatus status)
    {
        var color = status switch
        {
            DeviceStatus.Online => System.Windows.Media.Color.FromRgb(34, 139, 80),
            DeviceStatus.Warning => System.Windows.Media.Color.FromRgb(198, 138, 18),
            DeviceStatus.Critical or DeviceStatus.Offline => System.Windows.Media.Color.FromRgb(191, 42, 42),
            DeviceStatus.Maintenance => System.Windows.Media.Color.FromRgb(37, 99, 235),
            DeviceStatus.Suppressed or DeviceStatus.Muted => System.Windows.Media.Color.FromRgb(105, 111, 120),
            _ => System.Windows.Media.Color.FromRgb(148, 163, 184),
        };
        return new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Returns without effect when ClubMapScaleTransform is null. Otherwise it applies _clubMapZoom
    /// equally on both axes.
    /// </summary>
    private void ApplyClubMapZoom()
    {
        if (ClubMapScaleTransform == null)
        {
            return;
        }

        ClubMapScaleTransform.ScaleX = _clubMapZoom;
        ClubMapScaleTransform.ScaleY = _clubMapZoom;
    }

    private void SetClubMapZoom(double zoom)
    {
        // The zoom is clamped to 0.6–1.8. For example, a request of 2.0 becomes 1.8 and 0.5
        // becomes 0.6.
        _clubMapZoom = Math.Clamp(zoom, 0.6, 1.8);
        ApplyClubMapZoom();
    }

    /// <summary>
    /// Only Warning, Critical and Offline count as problems. Maintenance, Suppressed and Muted do
    /// not, so they keep thin borders and dashed lines.
    /// </summary>
    private static bool IsProblemStatus(DeviceStatus status) =>
        status is DeviceStatus.Warning or DeviceStatus.Critical or DeviceStatus.Offline;

    /// <summary>
    /// Online lines use a muted grey rather than the green used for Online card borders. Unlisted
    /// statuses use a lighter grey.
    /// </summary>
    private static System.Windows.Media.Brush MapLineBrushFor(DeviceStatus status)
    {
        var color = status switch
        {
            DeviceStatus.Warning => System.Windows.Media.Color.FromRgb(198, 138, 18),
            DeviceStatus.Critical or DeviceStatus.Offline => System.Windows.Media.Color.FromRgb(191, 42, 42),
            DeviceStatus.Maintenance => System.Windows.Media.Color.FromRgb(37, 99, 235),
            DeviceStatus.Suppressed or DeviceStatus.Muted => System.Windows.Media.Color.FromRgb(105, 111, 120),
            DeviceStatus.Online => System.Windows.Media.Color.FromRgb(148, 163, 184),
            _ => System.Windows.Media.Color.FromRgb(203, 213, 225),
        };
        return new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Card fill is a pale tint of the status colour. Online and unlisted statuses get white.
    /// </summary>
    private static System.Windows.Media.Brush MapCardBackgroundFor(DeviceStatus status)
    {
        var color = status switch
        {
            DeviceStatus.Warning => System.Windows.Media.Color.FromRgb(255, 247, 230),
            DeviceStatus.Critical or DeviceStatus.Offline => System.Windows.Media.Color.FromRgb(254, 242, 242),
            DeviceStatus.Maintenance => System.Windows.Media.Color.FromRgb(238, 246, 255),
            DeviceStatus.Suppressed or DeviceStatus.Muted => System.Windows.Media.Color.FromRgb(248, 250, 252),
            _ => System.Windows.Media.Color.FromRgb(255, 255, 255),
        };
        return new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Checks the groups in a fixed order, and the first group with a case-insensitive substring
    /// match wins. For example, "Windows web server" gives "S" because the server group is checked
    /// before web, and "cloud gateway" gives "R". A type matching nothing gives "DEV".
    /// </summary>
    private static string DeviceTypeBadge(string type)
    {
        if (ContainsAny(type, "роут", "router", "mikrotik", "gateway", "шлюз"))
        {
            return "R";
        }

        if (ContainsAny(type, "сервер", "server", "windows", "linux", "svc", "service"))
        {
            return "S";
        }

        if (ContainsAny(type, "камера", "camera", "rtsp", "nvr", "dvr"))
        {
            return "C";
        }

        if (ContainsAny(type, "интернет", "internet", "dns", "wan", "cloud"))
        {
            return "WAN";
        }

        if (ContainsAny(type, "свитч", "switch", "коммутатор"))
        {
            return "SW";
        }

        if (ContainsAny(type, "web", "http", "site", "сайт"))
        {
            return "WEB";
        }

        return "DEV";
    }

    private static bool ContainsAny(string source, params string[] fragments) =>
        fragments.Any(fragment => source.Contains(fragment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Skips drawing when storage is null or the window is not initialized. With no grid selection
    /// it falls back to the first device.
    /// </summary>
    private async Task DrawLatencyChartAsync()
    {
        if (_storage == null || !_initialized)
        {
            return;
        }

        var selected = StatsGrid.SelectedItem as DeviceRuntimeState ?? _devices.FirstOrDefault();
        // The counter is bumped before the await. If another call bumps it while this one waits
        // for data, this call returns without drawing, so an older result cannot overwrite the
        // newer chart.
        var version = ++_latencyChartVersion;
        LatencyChartCanvas.Children.Clear();
        // Width is at least 520. It uses 620 while the canvas has not been measured.
        var width = Math.Max(520, LatencyChartCanvas.ActualWidth > 0 ? LatencyChartCanvas.ActualWidth : 620);
        var chart = new ChartLayout { owner = this, width = width };

        if (selected == null)
        {
            LatencyChartTitle.Text = "График задержки";
            AddChartLabel("Выберите устройство, чтобы увидеть задержку.", 20, 34, 13, ref chart);
            return;
        }

        var period = GetLatencyChartPeriod();
        LatencyChartTitle.Text = $"Задержка: {selected.Name} · {period.Label}";
        // Loads the series from the period start for the selected device, then drops points
        // without a ResponseMs value. Those points are neither plotted nor counted.
        var points = (await _storage.LoadLatencySeriesAsync(selected.Id, period.From, 800)).Where(point => point.ResponseMs.HasValue).ToList();
        if (version != _latencyChartVersion)
        {
            return;
        }

        // Height is at least 78, with 82 used before layout. The margins leave room for the max
        // label on the left and the time labels below. For example, 620×82 gives a 560×54 plot.
        var height = Math.Max(78, LatencyChartCanvas.ActualHeight > 0 ? LatencyChartCanvas.ActualHeight : 82);
        const double left = 44;
        const double right = 16;
        const double top = 8;
        const double bottom = 20;
        var plotWidth = width - left - right;
        var plotHeight = height - top - bottom;
        LatencyChartCanvas.Width = width;

        AddChartLine(left, top, left, top + plotHeight, System.Windows.Media.Brushes.LightGray, 1, ref chart);
        AddChartLine(left, top + plotHeight, left + plotWidth, top + plotHeight, System.Windows.Media.Brushes.LightGray, 1, ref chart);

        // With fewer than two timed points, only the axes and a message are drawn.
        if (points.Count < 2)
        {
            AddChartLabel("Данных по задержке за выбранный период пока нет.", 54, 32, 13, ref chart);
            return;
        }

        var minTime = points.Min(point => point.TimestampUtc);
        var maxTime = points.Max(point => point.TimestampUtc);
        // maxValue and range are at least 1, so a series of zero latencies or identical timestamps
        // does not divide by zero.
        var maxValue = Math.Max(1, points.Max(point => point.ResponseMs!.Value));
        var range = Math.Max(1, (maxTime - minTime).TotalSeconds);

        var maxLabel = new TextBlock { Text = $"{maxValue} мс", Foreground = System.Windows.Media.Brushes.DimGray, FontSize = 11 };
        LatencyChartCanvas.Children.Add(maxLabel);
        Canvas.SetLeft(maxLabel, 0);
        Canvas.SetTop(maxLabel, top - 3);
        AddChartLabel(minTime.ToLocalTime().ToString("dd.MM HH:mm"), left, top + plotHeight + 5, 10, ref chart);
        // The end time label is kept at least 120 right of the axis so it does not overlap the
        // start label on narrow plots.
        AddChartLabel(maxTime.ToLocalTime().ToString("dd.MM HH:mm"), Math.Max(left + 120, left + plotWidth - 88), top + plotHeight + 5, 10, ref chart);

        var polyline = new System.Windows.Shapes.Polyline
        {
            Stroke = System.Windows.Media.Brushes.DodgerBlue,
            StrokeThickness = 2,
        };

        foreach (var point in points)
        {
            // Time maps linearly across the plot width. Latency is inverted so that larger values
            // sit higher. For example, with the 560×54 plot, a point halfway through the range at
            // 50 ms of a 100 ms max lands at x=324, y=35.
            var x = left + ((point.TimestampUtc - minTime).TotalSeconds / range * plotWidth);
            var y = top + plotHeight - ((point.ResponseMs!.Value / (double)maxValue) * plotHeight);
            polyline.Points.Add(new Point(x, y));
            // Points marked unsuccessful that still have a response time also get a red 6×6 dot
            // centred on them.
            if (!point.Success)
            {
                var dot = new Ellipse { Width = 6, Height = 6, Fill = System.Windows.Media.Brushes.Firebrick };
                LatencyChartCanvas.Children.Add(dot);
                Canvas.SetLeft(dot, x - 3);
                Canvas.SetTop(dot, y - 3);
            }
        }

        // The polyline is added after the dots, so it draws on top of them.
        LatencyChartCanvas.Children.Add(polyline);
    }
}
