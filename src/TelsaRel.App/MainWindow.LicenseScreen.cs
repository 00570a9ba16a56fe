/*
 * Builds two screens of the main window in code: the license tab and the notification channels
 * area. BuildLicenseScreenUi stacks cards for status, lost server contact, active license details,
 * account login, a status line and a service-mode block inside a scrollable column, and keeps the
 * controls that change later in fields. Small factory helpers give every card, value text,
 * two-column grid, labelled row and button the same styling and fallbacks.
 * BuildNotificationScreenUi replaces the content of the Border holding TestTelegramButton's panel
 * and adds a one-time empty-state overlay to the delivery history grid. GetLatencyChartPeriod
 * turns the latency period selection into a label and a start time.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsMenuStrip = System.Windows.Forms.ContextMenuStrip;
using FormsToolStripItem = System.Windows.Forms.ToolStripItem;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfListBox = System.Windows.Controls.ListBox;

namespace TelsaRel.App;

public partial class MainWindow
{
    /// <summary>
    /// Reads the Tag of the selected period item and returns a display label with the UTC start of
    /// the window, computed at call time. "Week" goes back seven days and "Month" one calendar
    /// month. Any other case falls to 24 hours: a missing box, no selection, a non-ComboBoxItem
    /// item or an unknown tag. For example, a call at 12:00 UTC with "Week" returns a start of
    /// 12:00 UTC seven days earlier.
    /// </summary>
    private (string Label, DateTimeOffset From) GetLatencyChartPeriod()
    {
        // The `as` cast yields null for items that are not ComboBoxItem, which sends them to the
        // "24h" default.
        var selected = LatencyPeriodBox?.SelectedItem as ComboBoxItem;
        var value = selected?.Tag?.ToString() ?? "24h";
        return value switch
        {
            "Week" => ("неделя", DateTimeOffset.UtcNow.AddDays(-7)),
            "Month" => ("месяц", DateTimeOffset.UtcNow.AddMonths(-1)),
            _ => ("24 часа", DateTimeOffset.UtcNow.AddHours(-24))
        };
    }

    /// <summary>
    /// Creates the whole license tab from scratch and assigns new controls to every license field.
    /// A second call would rebuild the tab and attach handlers to the new buttons only.
    /// </summary>
    private void BuildLicenseScreenUi()
    {
        // The width bounds keep the column readable on wide windows, and left alignment stops it
        // from stretching across the tab.
        var root = new StackPanel
        {
            MinWidth = 660,
            MaxWidth = 980,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };

        root.Children.Add(new TextBlock
        {
            Text = "Лицензия",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        LicenseStatusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            FontSize = 18
        };
        // TryFindResource returns null when the key is absent, and `as Brush` also turns a
        // non-brush resource into null, so DimGray is the fallback. Every muted text in this file
        // uses the same pattern.
        LicenseDetailsText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0)
        };
        root.Children.Add(CreateLicenseCard(new StackPanel
        {
            Children =
            {
                LicenseStatusText,
                LicenseDetailsText
            }
        }));

        _licenseOfflineTitleText = new TextBlock
        {
            Text = "Нет связи с сервером лицензий",
            FontWeight = FontWeights.SemiBold,
            FontSize = 16
        };
        _licenseOfflineDetailsText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 10)
        };
        var retryOfflineButton = new WpfButton
        {
            Content = "Повторить проверку",
            Style = TryFindResource("WarningButtonStyle") as Style
        };
        // The retry button shares the handler of the "Обновить статус" button, so both start the
        // same license check.
        retryOfflineButton.Click += RefreshAccountLicense_Click;
        _licenseOfflinePanel = CreateLicenseCard(new StackPanel
        {
            Children =
            {
                _licenseOfflineTitleText,
                _licenseOfflineDetailsText,
                retryOfflineButton
            }
        });
        root.Children.Add(_licenseOfflinePanel);

        // Each value text starts with the "нет данных" placeholder until real data is written into
        // it.
        _licenseAccountText = CreateLicenseValueText();
        _licenseClubText = CreateLicenseValueText();
        _licenseInstallationText = CreateLicenseValueText();
        _licenseModeText = CreateLicenseValueText();
        _licensePlanText = CreateLicenseValueText();
        _licenseExpiresText = CreateLicenseValueText();
        _licenseDeviceLimitText = CreateLicenseValueText();
        _licenseLastServerCheckText = CreateLicenseValueText();
        _licenseOfflineGraceText = CreateLicenseValueText();
        _licenseVersionText = CreateLicenseValueText();

        var activeRoot = new StackPanel();
        activeRoot.Children.Add(new TextBlock
        {
            Text = "Информация о лицензии",
            FontWeight = FontWeights.SemiBold,
            FontSize = 17,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        actions.Children.Add(CreateLicenseButton("Открыть личный кабинет", "SecondaryButtonStyle", OpenAccountCabinet_Click));
        // Only the refresh, deactivate and buy buttons are kept in fields. The cabinet button
        // lives only inside the actions row.
        AccountLicenseRefreshButton = CreateLicenseButton("Обновить статус", "PrimaryButtonStyle", RefreshAccountLicense_Click);
        actions.Children.Add(AccountLicenseRefreshButton);
        _licenseDeactivateButton = CreateLicenseButton("Отключить эту установку", "DangerButtonStyle", DeactivateInstallation_Click);
        actions.Children.Add(_licenseDeactivateButton);
        _licenseBuyButton = CreateLicenseButton("Купить / продлить", "SecondaryButtonStyle", OpenLicenseBuy_Click);
        actions.Children.Add(_licenseBuyButton);
        activeRoot.Children.Add(actions);

        var infoGrid = CreateLicenseInfoGrid();
        // Each AddLicenseInfoRow call appends one RowDefinition, so indexes 0 to 9 match the
        // definitions only while the calls stay in this order. WPF places a row index beyond the
        // defined rows in the last row.
        AddLicenseInfoRow(infoGrid, 0, "Аккаунт", _licenseAccountText);
        AddLicenseInfoRow(infoGrid, 1, "Клуб", _licenseClubText);
        AddLicenseInfoRow(infoGrid, 2, "Установка", _licenseInstallationText);
        AddLicenseInfoRow(infoGrid, 3, "Режим установки", _licenseModeText);
        AddLicenseInfoRow(infoGrid, 4, "Тариф", _licensePlanText);
        AddLicenseInfoRow(infoGrid, 5, "Срок действия", _licenseExpiresText);
        AddLicenseInfoRow(infoGrid, 6, "Лимит устройств", _licenseDeviceLimitText);
        AddLicenseInfoRow(infoGrid, 7, "Последняя проверка сервера", _licenseLastServerCheckText);
        AddLicenseInfoRow(infoGrid, 8, "Offline grace", _licenseOfflineGraceText);
        AddLicenseInfoRow(infoGrid, 9, "Версия приложения", _licenseVersionText);
        activeRoot.Children.Add(infoGrid);
        _licenseActivePanel = CreateLicenseCard(activeRoot);
        root.Children.Add(_licenseActivePanel);

        // The password field is a PasswordBox, so its input is masked and read through its own
        // Password property rather than Text.
        AccountLicenseServerUrlBox = new WpfTextBox();
        AccountLicenseEmailBox = new WpfTextBox();
        AccountLicensePasswordBox = new PasswordBox();
        AccountLicenseLoginButton = CreateLicenseButton("Войти и активировать", "PrimaryButtonStyle", AccountLicenseLogin_Click);
        _licenseCreateAccountButton = CreateLicenseButton("Создать аккаунт", "SecondaryButtonStyle", OpenAccountRegister_Click);
        // The trial button uses the same handler as "Создать аккаунт", so both open the
        // registration flow.
        _licenseStartTrialButton = CreateLicenseButton("Trial через кабинет", "SecondaryButtonStyle", OpenAccountRegister_Click);

        var inactiveRoot = new StackPanel();
        inactiveRoot.Children.Add(new TextBlock
        {
            Text = "Программа не активирована",
            FontWeight = FontWeights.SemiBold,
            FontSize = 17
        });
        inactiveRoot.Children.Add(new TextBlock
        {
            Text = "Войдите в личный кабинет. Сервер подтвердит эту установку и выдаст activation-token/lease-token автоматически. Коды запроса и ручные ключи обычному клиенту больше не нужны.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 12)
        });

        var loginGrid = CreateLicenseInfoGrid();
        AddLicenseInputRow(loginGrid, 0, "Сервер", AccountLicenseServerUrlBox);
        AddLicenseInputRow(loginGrid, 1, "Email", AccountLicenseEmailBox);
        AddLicenseInputRow(loginGrid, 2, "Пароль", AccountLicensePasswordBox);
        inactiveRoot.Children.Add(loginGrid);

        var inactiveActions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        inactiveActions.Children.Add(AccountLicenseLoginButton);
        inactiveActions.Children.Add(_licenseCreateAccountButton);
        inactiveActions.Children.Add(_licenseStartTrialButton);
        inactiveActions.Children.Add(CreateLicenseButton("Купить лицензию", "SecondaryButtonStyle", OpenLicenseBuy_Click));
        inactiveActions.Children.Add(CreateLicenseButton("Открыть кабинет", "GhostButtonStyle", OpenAccountCabinet_Click));
        inactiveRoot.Children.Add(inactiveActions);
        _licenseInactivePanel = CreateLicenseCard(inactiveRoot);
        root.Children.Add(_licenseInactivePanel);

        // This status line sits outside any card, between the login card and the service-mode
        // card, so it stays visible whichever card is shown.
        AccountLicenseStatusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(2, 0, 0, 12)
        };
        root.Children.Add(AccountLicenseStatusText);

        var legacyRoot = new StackPanel();
        legacyRoot.Children.Add(new TextBlock
        {
            Text = "Сервисный режим",
            FontWeight = FontWeights.SemiBold
        });
        legacyRoot.Children.Add(new TextBlock
        {
            Text = "Legacy-активация через код запроса скрыта для клиента. Этот блок показывается только в техрежиме, если включен флаг EnableLegacyManualActivation.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0)
        });
        _licenseLegacyPanel = CreateLicenseCard(legacyRoot);
        root.Children.Add(_licenseLegacyPanel);

        // Replaces whatever LicenseTab held before. The scrollbar appears only when the stacked
        // cards are taller than the tab.
        LicenseTab.Content = new ScrollViewer
        {
            Margin = new Thickness(0, 12, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root
        };
    }

    /// <summary>
    /// Wraps content in the shared card look. If "CardStyle" is missing, Style is null and the
    /// Border keeps its default look with the same padding and spacing.
    /// </summary>
    private Border CreateLicenseCard(System.Windows.UIElement child)
    {
        return new Border
        {
            Style = TryFindResource("CardStyle") as Style,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 14),
            Child = child
        };
    }

    private TextBlock CreateLicenseValueText()
    {
        return new TextBlock
        {
            Text = "нет данных",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// The label column is fixed at 190 pixels so labels line up across rows. The star column gives
    /// the values all remaining width.
    /// </summary>
    private Grid CreateLicenseInfoGrid()
    {
        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(190) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
    }

    /// <summary>
    /// Puts a muted label in column 0 and the value in column 1 of the given row. The label is
    /// top-aligned so it stays beside the first line when a long value wraps. The value's existing
    /// Margin is overwritten.
    /// </summary>
    private void AddLicenseInfoRow(Grid grid, int row, string label, TextBlock value)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 0, 12, 8),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        value.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(labelText, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(value);
    }

    /// <summary>
    /// Same layout as the info rows, but the label is centred vertically to line up with
    /// single-line input boxes.
    /// </summary>
    private void AddLicenseInputRow(Grid grid, int row, string label, System.Windows.FrameworkElement input)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            Margin = new Thickness(0, 0, 12, 8),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        input.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(labelText, row);
        Grid.SetRow(input, row);
        Grid.SetColumn(input, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(input);
    }

    /// <summary>
    /// A missing style key leaves Style null, so the button falls back to the default WPF look but
    /// still gets its handler.
    /// </summary>
    private WpfButton CreateLicenseButton(string content, string styleKey, System.Windows.RoutedEventHandler handler)
    {
        var button = new WpfButton
        {
            Content = content,
            Style = TryFindResource(styleKey) as Style
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Rebuilds the notification area inside the Border that holds TestTelegramButton's panel.
    /// </summary>
    private void BuildNotificationScreenUi()
    {
        // Walks up from TestTelegramButton: its parent must be a Panel whose parent is a Border,
        // or nothing changes. Assigning border.Child below detaches that panel from the Border.
        // After that the panel's Parent is null, so any later call returns here.
        if (TestTelegramButton.Parent is not System.Windows.Controls.Panel parent ||
            parent.Parent is not Border border)
        {
            return;
        }

        // The three collections are emptied so the channel cards built below start from an empty
        // state.
        _notificationChannelCards.Clear();
        _notificationTestButtons.Clear();
        _notificationConfigureButtons.Clear();

        var root = new StackPanel();
        // Setting Child drops the previous content, including the panel with TestTelegramButton,
        // from the visual tree.
        border.Child = root;

        root.Children.Add(new TextBlock
        {
            Text = "Каналы уведомлений",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        var intro = new TextBlock
        {
            Text = "Здесь видно, какие каналы настроены, что они отправляют и когда последний раз проверялись. Секреты скрыты.",
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12)
        };
        root.Children.Add(intro);

        var wrap = new System.Windows.Controls.WrapPanel();
        root.Children.Add(wrap);
        // Five cards are added in this order, each with a display name, a two-letter badge and a
        // short summary of what the channel sends.
        AddNotificationChannelCard(wrap, "Telegram", "TG", "Тревоги, recovery, команды");
        AddNotificationChannelCard(wrap, "Discord", "DC", "Тревоги, recovery, кнопки");
        AddNotificationChannelCard(wrap, "Email", "EM", "Тревоги и recovery");
        AddNotificationChannelCard(wrap, "Webhook", "WH", "Тревоги, recovery, API");
        AddNotificationChannelCard(wrap, "MAX", "MX", "Тревоги, recovery, кнопки");

        root.Children.Add(BuildNotificationPolicyBlock());

        // The refresh button only reloads the delivery history list and does not send anything.
        var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var refreshButton = new WpfButton
        {
            Content = "Обновить историю",
            Style = TryFindResource("SecondaryButtonStyle") as Style,
            ToolTip = "Перечитать последние попытки отправки уведомлений."
        };
        refreshButton.Click += RefreshNotificationDeliveries_Click;
        actions.Children.Add(refreshButton);
        root.Children.Add(actions);

        // The overlay is created once. The null check on the field stops a second copy, and it is
        // added only when the deliveries grid sits directly inside a Grid.
        if (NotificationDeliveriesGrid.Parent is Grid historyGrid && _notificationEmptyStateText is null)
        {
            _notificationEmptyStateText = new TextBlock
            {
                Text = "Уведомления ещё не отправлялись.",
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            // Row 1 puts the text over the deliveries list. Z-index 5 draws it above the list. Hit
            // testing is off so clicks reach the grid underneath, and the text starts collapsed
            // until shown.
            Grid.SetRow(_notificationEmptyStateText, 1);
            System.Windows.Controls.Panel.SetZIndex(_notificationEmptyStateText, 5);
            historyGrid.Children.Add(_notificationEmptyStateText);
        }
    }
}
