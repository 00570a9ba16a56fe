/*
 * Writes theme colours, density sizes and font size into the application's resource dictionary. On
 * the first call it also adds keyed and implicit styles and two converters that read those
 * resources. Styles refer to the brushes and sizes through dynamic resource references, and each
 * window's background, foreground and font size are bound the same way, so a later Apply also
 * changes controls already on screen. Apply can run repeatedly: brushes are recoloured in place
 * and sizes replaced, while styles, converters and the window class handler are added only once.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.App;

/// <summary>
/// Puts the theme (light or dark), the density and the font size into the application's resources: the brushes,
/// styles and converters the windows look up. Brushes keep their instances and only change colour, so what has
/// already taken a brush follows a later change of theme.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Each key maps to a light and a dark colour, and Apply picks one of the pair for every key.
    /// </summary>
    private static readonly Dictionary<string, (Color Light, Color Dark)> Palette = new()
    {
        ["WindowBackgroundBrush"] = (Color.FromRgb(244, 247, 251), Color.FromRgb(24, 27, 33)),
        ["TextBrush"] = (Color.FromRgb(31, 45, 61), Color.FromRgb(229, 233, 240)),
        ["MutedTextBrush"] = (Color.FromRgb(102, 112, 133), Color.FromRgb(152, 162, 179)),
        ["SecondaryTextBrush"] = (Color.FromRgb(71, 84, 103), Color.FromRgb(190, 198, 210)),
        ["PanelBackgroundBrush"] = (Colors.White, Color.FromRgb(34, 38, 46)),
        ["PanelBorderBrush"] = (Color.FromRgb(215, 226, 239), Color.FromRgb(58, 64, 76)),
        ["SubtleBorderBrush"] = (Color.FromRgb(229, 236, 244), Color.FromRgb(48, 54, 64)),
        ["ControlBackgroundBrush"] = (Color.FromRgb(250, 251, 253), Color.FromRgb(42, 47, 56)),
        ["AccentBrush"] = (Color.FromRgb(13, 110, 253), Color.FromRgb(77, 148, 255)),
        ["WarningBrush"] = (Color.FromRgb(181, 71, 8), Color.FromRgb(245, 158, 11)),
        ["DangerBrush"] = (Color.FromRgb(180, 35, 24), Color.FromRgb(240, 82, 72))
    };

    private static bool _windowsFollowTheme;

    public static void Apply(AppSettings settings)
    {
        var resources = Application.Current.Resources;
        // Only a UiTheme of Dark, in any letter case, selects the dark colours; every other value
        // gives light.
        var dark = string.Equals(settings.UiTheme, "Dark", StringComparison.OrdinalIgnoreCase);
        foreach (var (key, colors) in Palette)
        {
            var color = dark ? colors.Dark : colors.Light;
            // An unfrozen brush already in the resources is recoloured, so everything holding that
            // instance updates. A missing or frozen brush is replaced with a new one.
            if (resources[key] is SolidColorBrush { IsFrozen: false } brush)
            {
                brush.Color = color;
            }
            else
            {
                resources[key] = new SolidColorBrush(color);
            }
        }

        // An unknown density falls back to the middle size: padding 10,4 and minimum height 30.
        var (padding, minHeight) = settings.UiDensity switch
        {
            "Compact" => (new Thickness(8, 2, 8, 2), 24d),
            "Large" => (new Thickness(14, 7, 14, 7), 36d),
            _ => (new Thickness(10, 4, 10, 4), 30d)
        };
        resources["ControlPadding"] = padding;
        resources["ControlMinHeight"] = minHeight;
        // Clamped to the range 11 to 18; for example, a setting of 24 becomes 18 and 9 becomes 11.
        resources["BaseFontSize"] = Math.Clamp(settings.UiFontSize, 11, 18);

        // CardStyle marks that styles and converters are already in place, so later calls skip
        // adding them again.
        if (!resources.Contains("CardStyle"))
        {
            AddStylesAndConverters(resources);
        }

        // The class handler is registered once per process and binds each window as it loads;
        // windows that already exist are bound here directly.
        if (!_windowsFollowTheme)
        {
            _windowsFollowTheme = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => FollowTheme((Window)sender)));
            foreach (Window window in Application.Current.Windows)
            {
                FollowTheme(window);
            }
        }
    }

    private static void FollowTheme(Window window)
    {
        // These are resource references rather than values, so the window follows later changes of
        // these keys.
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        window.SetResourceReference(Control.FontSizeProperty, "BaseFontSize");
    }

    private static void AddStylesAndConverters(ResourceDictionary resources)
    {
        resources["RoleLabel"] = new RoleLabelConverter();
        resources["LocalTime"] = new LocalTimeConverter();

        // A setter value that is a DynamicResourceExtension becomes a dynamic resource reference,
        // so the styles track later brush and size changes.
        resources["CardStyle"] = CreateStyle(typeof(Border), null,
            (Border.BackgroundProperty, Dynamic("PanelBackgroundBrush")),
            (Border.BorderBrushProperty, Dynamic("PanelBorderBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(10)));
        resources["EllipsisTextBlockStyle"] = CreateStyle(typeof(TextBlock), null,
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            (TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
            (TextBlock.MarginProperty, new Thickness(4, 0, 4, 0)));

        // buttonBase is not stored under a key. The keyed button styles and the implicit Button
        // style all derive from it, so they share padding, minimum height, margin and border.
        var buttonBase = CreateStyle(typeof(Button), null,
            (Control.PaddingProperty, Dynamic("ControlPadding")),
            (FrameworkElement.MinHeightProperty, Dynamic("ControlMinHeight")),
            (FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 8)),
            (Control.BorderThicknessProperty, new Thickness(1)));
        resources["PrimaryButtonStyle"] = CreateStyle(typeof(Button), buttonBase,
            (Control.BackgroundProperty, Dynamic("AccentBrush")),
            (Control.BorderBrushProperty, Dynamic("AccentBrush")),
            (Control.ForegroundProperty, Brushes.White));
        resources["SecondaryButtonStyle"] = CreateStyle(typeof(Button), buttonBase,
            (Control.BackgroundProperty, Dynamic("ControlBackgroundBrush")),
            (Control.BorderBrushProperty, Dynamic("PanelBorderBrush")),
            (Control.ForegroundProperty, Dynamic("TextBrush")));
        resources["WarningButtonStyle"] = CreateStyle(typeof(Button), buttonBase,
            (Control.BackgroundProperty, Dynamic("WarningBrush")),
            (Control.BorderBrushProperty, Dynamic("WarningBrush")),
            (Control.ForegroundProperty, Brushes.White));
        resources["DangerButtonStyle"] = CreateStyle(typeof(Button), buttonBase,
            (Control.BackgroundProperty, Dynamic("DangerBrush")),
            (Control.BorderBrushProperty, Dynamic("DangerBrush")),
            (Control.ForegroundProperty, Brushes.White));
        resources["GhostButtonStyle"] = CreateStyle(typeof(Button), buttonBase,
            (Control.BackgroundProperty, Brushes.Transparent),
            (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.ForegroundProperty, Dynamic("AccentBrush")));

        // Implicit styles: the plain controls take the theme's colours and the density too.
        resources[typeof(Button)] = CreateStyle(typeof(Button), buttonBase);
        resources[typeof(ToggleButton)] = CreateStyle(typeof(ToggleButton), null,
            (Control.PaddingProperty, Dynamic("ControlPadding")),
            (FrameworkElement.MinHeightProperty, Dynamic("ControlMinHeight")));
        // A separate style is created for each type because a style's target type must match the
        // control.
        foreach (var type in new[] { typeof(TextBox), typeof(PasswordBox), typeof(ComboBox) })
        {
            resources[type] = CreateStyle(type, null,
                (FrameworkElement.MinHeightProperty, Dynamic("ControlMinHeight")),
                (Control.BackgroundProperty, Dynamic("ControlBackgroundBrush")),
                (Control.BorderBrushProperty, Dynamic("PanelBorderBrush")),
                (Control.ForegroundProperty, Dynamic("TextBrush")));
        }

        resources[typeof(DataGrid)] = CreateStyle(typeof(DataGrid), null,
            (Control.BackgroundProperty, Dynamic("PanelBackgroundBrush")),
            (DataGrid.RowBackgroundProperty, Dynamic("PanelBackgroundBrush")),
            (Control.ForegroundProperty, Dynamic("TextBrush")),
            (Control.BorderBrushProperty, Dynamic("PanelBorderBrush")),
            (DataGrid.HorizontalGridLinesBrushProperty, Dynamic("SubtleBorderBrush")),
            (DataGrid.VerticalGridLinesBrushProperty, Dynamic("SubtleBorderBrush")),
            (DataGrid.MinRowHeightProperty, Dynamic("ControlMinHeight")));
    }

    private static DynamicResourceExtension Dynamic(string key) => new(key);

    /// <summary>
    /// Builds a style whose setters are added in the given order; basedOn may be null.
    /// </summary>
    private static Style CreateStyle(Type targetType, Style? basedOn, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(targetType, basedOn);
        foreach (var (property, value) in setters)
        {
            style.Setters.Add(new Setter(property, value));
        }

        return style;
    }

    private sealed class RoleLabelConverter : IValueConverter
    {
        /// <summary>
        /// A role shows its label from AccessControl, any other value shows its text, and null
        /// shows an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is UserRole role ? AccessControl.RoleLabel(role) : value?.ToString() ?? "";

        /// <summary>
        /// Both converters are one-way; converting back leaves the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private sealed class LocalTimeConverter : IValueConverter
    {
        /// <summary>
        /// DateTimeOffset and DateTime values are shown in local time to the second, formatted with
        /// the binding's culture; any other value is shown as text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
        {
            DateTimeOffset time => time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", culture),
            DateTime time => time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", culture),
            _ => value?.ToString() ?? ""
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
