/*
 * Builds the settings tab entirely in code, with no XAML. BuildSettingsScreenUi creates each input
 * control, stores it in a window field, and places it in themed sections. Each section is a
 * labelled two-column form made by CreateSettingsFormGrid and AddSettingsRow, and
 * CreateSettingsSection wraps it in a card. The result is a two-row layout: a scrolling column of
 * sections above a fixed footer that holds the save button. Field edits take effect only through
 * SaveSettings_Click, while autostart and the import, backup and navigation buttons act through
 * their own handlers as soon as they are clicked.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NSec.Cryptography;
using TelsaRel.Licensing;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace TelsaRel.App
{
    public partial class MainWindow : Window
    {
        private void BuildSettingsScreenUi()
        {
            // The first row is star-sized and the second is Auto, so the footer keeps its natural
            // height at the bottom and the scroll area takes all remaining space. The scroll
            // viewer gets no Grid.Row and so stays in row 0.
            var layout = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The column is left-aligned and kept between 640 and 1060 pixels wide, so on wide
            // windows the forms do not stretch across the whole screen.
            var content = new StackPanel
            {
                MinWidth = 640,
                MaxWidth = 1060,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 16, 16)
            };

            content.Children.Add(new TextBlock
            {
                Text = "Настройки",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            content.Children.Add(new TextBlock
            {
                Text = "Параметры разделены по смыслу. Измените нужные поля и сохраните изменения нижней кнопкой.",
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Both hint blocks are created with empty text and added above the general form.
            // Nothing in this method fills them.
            ConfigVersionText = CreateSettingsHintText("");
            ConfigAccessHintText = CreateSettingsHintText("");

            InstallationNameBox = CreateSettingsTextBox();
            // Each item shows a Russian label but carries its stable value in Tag, for example
            // "Mirror". Code that reads the selection can then compare Tag values and stay
            // independent of the display text.
            InstallationModeBox = CreateSettingsComboBox(
                ("Основная установка", "Primary"),
                ("Зеркало мониторинга", "Mirror"),
                ("Дубль через VPN", "VpnDuplicate"));

            var generalGrid = CreateSettingsFormGrid();
            // The row argument must match the order of the calls, starting at 0. AddSettingsRow
            // appends one RowDefinition per call whatever index it receives, so a skipped or
            // repeated index would misplace rows in that grid.
            AddSettingsRow(generalGrid, 0, "Название установки", InstallationNameBox, "Понятное имя этой установки в клубе или офисе.");
            AddSettingsRow(generalGrid, 1, "Режим установки", InstallationModeBox, "Primary проверяет устройства, Mirror только отображает данные.");

            var generalStack = new StackPanel();
            generalStack.Children.Add(ConfigVersionText);
            generalStack.Children.Add(ConfigAccessHintText);
            generalStack.Children.Add(generalGrid);
            content.Children.Add(CreateSettingsSection("Основные", "Идентификатор конфигурации, режим установки и права на изменение параметров.", generalStack));

            ThemeBox = CreateSettingsComboBox(("Светлая", "Light"), ("Темная", "Dark"));
            DensityBox = CreateSettingsComboBox(("Компактный", "Compact"), ("Обычный", "Comfortable"), ("Крупный", "Large"));
            UiFontSizeBox = CreateSettingsTextBox(120);
            // The preview handler is attached to three triggers: a combo selection change, the
            // font box losing focus, and key presses in the font box. This lets the preview
            // refresh before the settings are saved.
            ThemeBox.SelectionChanged += InterfacePreview_Changed;
            DensityBox.SelectionChanged += InterfacePreview_Changed;
            UiFontSizeBox.LostFocus += InterfacePreview_Changed;
            UiFontSizeBox.KeyDown += InterfacePreview_KeyDown;

            BrandNameBox = CreateSettingsTextBox();
            BrandSubtitleBox = CreateSettingsTextBox();
            // The logo and avatar path boxes are read-only, so the path cannot be typed in. The
            // upload button next to each box runs its own click handler.
            BrandLogoPathBox = CreateSettingsTextBox(isReadOnly: true);
            BrandLogoButton = CreateSettingsButton("⇧ Загрузить", "SecondaryButtonStyle", BrandLogo_Click);
            BrandAvatarPathBox = CreateSettingsTextBox(isReadOnly: true);
            BrandAvatarButton = CreateSettingsButton("⇧ Загрузить", "SecondaryButtonStyle", BrandAvatar_Click);
            BrandLicenseText = CreateSettingsHintText("");
            BrandResetButton = CreateSettingsButton("× Сбросить брендирование", "DangerButtonStyle", BrandReset_Click);
            var interfaceGrid = CreateSettingsFormGrid();
            AddSettingsRow(interfaceGrid, 0, "Тема", ThemeBox);
            AddSettingsRow(interfaceGrid, 1, "Размер интерфейса", DensityBox);
            AddSettingsRow(interfaceGrid, 2, "Размер шрифта", UiFontSizeBox, "Например 13, 14 или 15.");
            AddSettingsRow(interfaceGrid, 3, "Название бренда", BrandNameBox);
            AddSettingsRow(interfaceGrid, 4, "Подзаголовок", BrandSubtitleBox);
            AddSettingsRow(interfaceGrid, 5, "Логотип", CreateSettingsInline(BrandLogoPathBox, BrandLogoButton));
            AddSettingsRow(interfaceGrid, 6, "Аватар", CreateSettingsInline(BrandAvatarPathBox, BrandAvatarButton));
            AddSettingsRow(interfaceGrid, 7, "Права лицензии", BrandLicenseText);
            // The help text only describes the reset. The action itself is whatever
            // BrandReset_Click does.
            AddSettingsRow(interfaceGrid, 8, "Опасное действие", BrandResetButton, "Сбросит локальные пути логотипа и аватара.");
            content.Children.Add(CreateSettingsSection("Интерфейс и брендирование", "Тема, плотность интерфейса, размер шрифта и брендирование, если оно разрешено лицензией.", interfaceGrid));

            // The numeric fields are plain TextBoxes with a narrow 120 minimum width. This code
            // does no parsing or range checks on them.
            DefaultIntervalBox = CreateSettingsTextBox(120);
            WarningAfterBox = CreateSettingsTextBox(120);
            CriticalAfterBox = CreateSettingsTextBox(120);
            RecoveryAfterBox = CreateSettingsTextBox(120);
            RetentionDaysBox = CreateSettingsTextBox(120);

            var monitoringGrid = CreateSettingsFormGrid();
            AddSettingsRow(monitoringGrid, 0, "Интервал по умолчанию, сек", DefaultIntervalBox, "Как часто выполнять проверки, если у устройства не задан свой интервал.");
            AddSettingsRow(monitoringGrid, 1, "Warning после ошибок", WarningAfterBox);
            AddSettingsRow(monitoringGrid, 2, "Critical после ошибок", CriticalAfterBox);
            AddSettingsRow(monitoringGrid, 3, "Recovery после успехов", RecoveryAfterBox);
            AddSettingsRow(monitoringGrid, 4, "Хранить журнал, дней", RetentionDaysBox);
            content.Children.Add(CreateSettingsSection("Мониторинг", "Пороговые значения проверок и срок хранения журнала.", monitoringGrid));

            var discoveryStack = new StackPanel();
            discoveryStack.Children.Add(CreateSettingsHintText("Discovery безопасно ищет устройства только в локальных разрешённых подсетях. Автодобавление выключено: найденные устройства сначала предлагаются пользователю."));
            // The discovery button and the license button further down share NavigateTab_Click,
            // and only their Tag strings differ. The Tag is therefore what separates the two
            // targets, and it must stay in step with whatever the handler expects.
            var openDiscoveryButton = CreateSettingsButton("⌕ Открыть поиск устройств", "SecondaryButtonStyle", NavigateTab_Click);
            openDiscoveryButton.Tag = "DiscoveryTab";
            discoveryStack.Children.Add(openDiscoveryButton);
            content.Children.Add(CreateSettingsSection("Обнаружение устройств", "Быстрый поиск, полный поиск и автопоиск вынесены в отдельный экран, чтобы не смешивать их с общей конфигурацией.", discoveryStack));

            // Checkboxes are built directly because no settings helper exists for them here. Their
            // Content doubles as the visible caption next to the row label.
            TelegramEnabledBox = new CheckBox { Content = "Включить Telegram" };
            // Tokens, webhook URLs, the webhook secret and the SMTP password use PasswordBox, so
            // their values are masked on screen. Each of these boxes gets the tooltip set in
            // CreateSettingsPasswordBox.
            TelegramTokenBox = CreateSettingsPasswordBox();
            TelegramChatBox = CreateSettingsTextBox();
            DiscordEnabledBox = new CheckBox { Content = "Включить Discord" };
            DiscordWebhookBox = CreateSettingsPasswordBox();
            DiscordPublicKeyBox = CreateSettingsTextBox();
            EmailEnabledBox = new CheckBox { Content = "Включить Email SMTP" };
            EmailHostBox = CreateSettingsTextBox();
            EmailPortBox = CreateSettingsTextBox(120);
            EmailSslBox = new CheckBox { Content = "Использовать SSL/TLS" };
            EmailFromBox = CreateSettingsTextBox();
            EmailToBox = CreateSettingsTextBox();
            EmailUserBox = CreateSettingsTextBox();
            EmailPasswordBox = CreateSettingsPasswordBox();
            WebhookEnabledBox = new CheckBox { Content = "Включить Webhook" };
            WebhookUrlBox = CreateSettingsPasswordBox();
            WebhookSecretBox = CreateSettingsPasswordBox();
            MaxEnabledBox = new CheckBox { Content = "Включить MAX" };
            MaxApiUrlBox = CreateSettingsTextBox();
            MaxChatBox = CreateSettingsTextBox();
            MaxTokenBox = CreateSettingsPasswordBox();

            var notificationsGrid = CreateSettingsFormGrid();
            AddSettingsRow(notificationsGrid, 0, "Telegram", TelegramEnabledBox);
            AddSettingsRow(notificationsGrid, 1, "Токен Telegram", TelegramTokenBox, "Секрет скрыт. Введите новое значение только если нужно заменить токен.");
            AddSettingsRow(notificationsGrid, 2, "Chat ID", TelegramChatBox);
            AddSettingsRow(notificationsGrid, 3, "Discord", DiscordEnabledBox);
            AddSettingsRow(notificationsGrid, 4, "Webhook Discord", DiscordWebhookBox, "Секрет скрыт.");
            AddSettingsRow(notificationsGrid, 5, "Публичный ключ Discord", DiscordPublicKeyBox);
            AddSettingsRow(notificationsGrid, 6, "Email", EmailEnabledBox);
            // CreateSettingsInline pairs two controls under a single label, so host and port take
            // one form row instead of two.
            AddSettingsRow(notificationsGrid, 7, "SMTP host / port", CreateSettingsInline(EmailHostBox, EmailPortBox));
            AddSettingsRow(notificationsGrid, 8, "Email от / кому", CreateSettingsInline(EmailFromBox, EmailToBox));
            AddSettingsRow(notificationsGrid, 9, "SMTP логин / пароль", CreateSettingsInline(EmailUserBox, EmailPasswordBox));
            AddSettingsRow(notificationsGrid, 10, "SSL/TLS", EmailSslBox);
            AddSettingsRow(notificationsGrid, 11, "Webhook", WebhookEnabledBox);
            AddSettingsRow(notificationsGrid, 12, "URL webhook", WebhookUrlBox, "Секрет скрыт.");
            AddSettingsRow(notificationsGrid, 13, "Секрет webhook", WebhookSecretBox, "Секрет скрыт.");
            AddSettingsRow(notificationsGrid, 14, "MAX", MaxEnabledBox);
            AddSettingsRow(notificationsGrid, 15, "MAX API / чат", CreateSettingsInline(MaxApiUrlBox, MaxChatBox));
            AddSettingsRow(notificationsGrid, 16, "Токен MAX", MaxTokenBox, "Секрет скрыт.");
            content.Children.Add(CreateSettingsSection("Уведомления", "Настройки каналов отправки тревог. Секреты не показываются в открытом виде.", notificationsGrid));

            // The user buttons run their own handlers. The role matrix has no button of its own
            // and relies on the shared save button, as the hint below tells the user.
            UsersGrid = CreateUsersSettingsGrid();
            AddUserButton = CreateSettingsButton("+ Добавить пользователя", "PrimaryButtonStyle", AddUser_Click);
            EditUserButton = CreateSettingsButton("✎ Изменить", "SecondaryButtonStyle", EditUser_Click);
            DeleteUserButton = CreateSettingsButton("× Удалить", "DangerButtonStyle", DeleteUser_Click);
            RolePermissionsGrid = CreateRolePermissionsSettingsGrid();

            var usersStack = new StackPanel();
            usersStack.Children.Add(CreateSettingsSubheading("Пользователи"));
            usersStack.Children.Add(UsersGrid);
            usersStack.Children.Add(CreateSettingsButtonRow(AddUserButton, EditUserButton, DeleteUserButton));
            usersStack.Children.Add(CreateSettingsHintText("Роли: наблюдатель смотрит панель, оператор принимает тревоги и ставит обслуживание, техник меняет конфигурацию, администратор управляет пользователями."));
            usersStack.Children.Add(CreateSettingsSubheading("Права ролей"));
            usersStack.Children.Add(RolePermissionsGrid);
            usersStack.Children.Add(CreateSettingsHintText("Изменения прав ролей сохраняются общей кнопкой «Сохранить». Администратор всегда остается с полными правами."));
            content.Children.Add(CreateSettingsSection("Пользователи и роли", "Отдельная секция для учетных записей и матрицы прав.", usersStack));

            CloudApiUrlBox = CreateSettingsTextBox();
            CloudHeartbeatIntervalBox = CreateSettingsTextBox(120);
            CloudSyncEnabledBox = new CheckBox { Content = "Включить облачную синхронизацию" };
            var openLicenseButton = CreateSettingsButton("🛡 Открыть лицензию", "SecondaryButtonStyle", NavigateTab_Click);
            openLicenseButton.Tag = "LicenseTab";
            var cloudGrid = CreateSettingsFormGrid();
            AddSettingsRow(cloudGrid, 0, "Cloud API", CloudApiUrlBox);
            // The 15–300 second range appears only in this hint text. No clamping happens in this
            // method.
            AddSettingsRow(cloudGrid, 1, "Heartbeat, сек", CloudHeartbeatIntervalBox, "Допустимый диапазон после сохранения ограничивается 15–300 сек.");
            AddSettingsRow(cloudGrid, 2, "Cloud sync", CloudSyncEnabledBox);
            AddSettingsRow(cloudGrid, 3, "Лицензия", openLicenseButton, "Статус лицензии и вход в личный кабинет находятся на отдельном экране.");
            content.Children.Add(CreateSettingsSection("Лицензия и облако", "Адрес облачного API, heartbeat и быстрый переход к экрану лицензии.", cloudGrid));

            ExportConfigButton = CreateSettingsButton("⇩ Экспортировать конфигурацию", "SecondaryButtonStyle", Export_Click);
            ImportButton = CreateSettingsButton("⇧ Импортировать конфигурацию", "SecondaryButtonStyle", Import_Click);
            BackupConfigButton = CreateSettingsButton("⇧ Сделать backup", "SecondaryButtonStyle", CreateConfigBackup_Click);
            OpenBackupsButton = CreateSettingsButton("↗ Открыть backup", "SecondaryButtonStyle", OpenBackups_Click);
            ValidateConfigButton = CreateSettingsButton("✓ Проверить конфигурацию", "SecondaryButtonStyle", ValidateConfig_Click);
            RollbackConfigButton = CreateSettingsButton("↶ Откатить версию", "WarningButtonStyle", RollbackConfig_Click);
            ImportCsvButton = CreateSettingsButton("⇧ Импорт CSV", "SecondaryButtonStyle", ImportCsv_Click);

            var ioStack = new StackPanel();
            ioStack.Children.Add(CreateSettingsButtonRow(
                ExportConfigButton,
                ImportButton,
                BackupConfigButton,
                OpenBackupsButton,
                ValidateConfigButton,
                ImportCsvButton));
            // Rollback is placed apart from the other file actions in its own danger block and
            // uses the warning style, which separates it visually from the routine export, import
            // and backup buttons.
            ioStack.Children.Add(CreateSettingsDangerBlock(
                "Откат версии",
                "Откат заменит текущую конфигурацию выбранным backup. Используйте только если понимаете последствия.",
                RollbackConfigButton));
            content.Children.Add(CreateSettingsSection("Импорт / экспорт", "Обмен конфигурацией, backup, проверка целостности и импорт устройств из CSV.", ioStack));

            UpdateCheckEnabledBox = new CheckBox { Content = "Включить проверку обновлений" };
            UpdateCheckUrlBox = CreateSettingsTextBox();
            var updateButton = CreateSettingsButton("⟳ Проверить обновления", "SecondaryButtonStyle", CheckUpdates_Click);
            var updatesGrid = CreateSettingsFormGrid();
            AddSettingsRow(updatesGrid, 0, "Проверка обновлений", UpdateCheckEnabledBox);
            AddSettingsRow(updatesGrid, 1, "Адрес обновлений", UpdateCheckUrlBox);
            AddSettingsRow(updatesGrid, 2, "Ручная проверка", updateButton);
            content.Children.Add(CreateSettingsSection("Обновления", "Автоматическая и ручная проверка новых версий.", updatesGrid));

            WebPanelEnabledBox = new CheckBox { Content = "Включить веб-панель" };
            WebPanelPortBox = CreateSettingsTextBox(120);
            SoundEnabledBox = new CheckBox { Content = "Звуковой сигнал тревоги" };
            AutostartBox = new CheckBox { Content = "Автозапуск вместе с Windows" };
            // Autostart uses Click rather than waiting for save, so each toggle runs
            // Autostart_Click straight away. Click fires only on user interaction, not when the
            // IsChecked property is set in code.
            AutostartBox.Click += Autostart_Click;

            var systemGrid = CreateSettingsFormGrid();
            AddSettingsRow(systemGrid, 0, "Веб-панель", WebPanelEnabledBox);
            AddSettingsRow(systemGrid, 1, "Порт веб-панели", WebPanelPortBox);
            AddSettingsRow(systemGrid, 2, "Звук", SoundEnabledBox);
            AddSettingsRow(systemGrid, 3, "Автозапуск", AutostartBox, "Меняется сразу после клика, если есть права настройки.");
            content.Children.Add(CreateSettingsSection("Системные параметры", "Локальное поведение приложения на этом компьютере.", systemGrid));

            // Horizontal scrolling is disabled, so the content column is measured against the
            // viewer's width and wrapped text breaks lines instead of scrolling sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            };
            layout.Children.Add(scroll);

            SaveSettingsButton = CreateSettingsButton("✓ Сохранить настройки", "PrimaryButtonStyle", SaveSettings_Click);
            // With LastChildFill, the child added last takes all leftover width. The save button
            // is docked right and added first, so the hint that follows fills the space to its
            // left. Reversing the two Add calls would stretch the button instead.
            var footer = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(SaveSettingsButton, Dock.Right);
            footer.Children.Add(SaveSettingsButton);
            footer.Children.Add(CreateSettingsHintText("Изменения полей применятся после сохранения. Импорт, backup, CSV и проверка обновлений выполняются отдельными кнопками."));

            var footerBorder = new Border
            {
                Background = TryFindResource("PanelBackgroundBrush") as Brush ?? Brushes.White,
                BorderBrush = TryFindResource("PanelBorderBrush") as Brush ?? Brushes.LightGray,
                BorderThickness = new Thickness(1, 1, 0, 0),
                Padding = new Thickness(14, 10, 14, 2),
                Child = footer
            };
            // Row 1 is the Auto row, so the footer stays pinned below the scroll viewer however
            // long the content gets.
            Grid.SetRow(footerBorder, 1);
            layout.Children.Add(footerBorder);

            // Assigning Content replaces whatever the tab held before. Calling this method again
            // rebuilds every control and reassigns all the fields above.
            SettingsTab.Content = layout;
        }

        /// <summary>
        /// Stacks a bold title, a muted wrapping description and the supplied content, then wraps
        /// them in a card Border. If the CardStyle resource is missing, Style becomes null and the
        /// Border falls back to its default look. Padding and margin are still set explicitly, so
        /// spacing between sections holds either way.
        /// </summary>
        private Border CreateSettingsSection(string title, string description, UIElement content)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            stack.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            stack.Children.Add(content);

            return new Border
            {
                Style = TryFindResource("CardStyle") as Style,
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 14),
                Child = stack
            };
        }

        /// <summary>
        /// The two-column form gives labels a fixed width (210 by default) and inputs the remaining
        /// width as a star column. Every form built this way therefore lines up its inputs at the
        /// same left edge.
        /// </summary>
        private Grid CreateSettingsFormGrid(double labelWidth = 210)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        /// <summary>
        /// Appends an Auto-height row and puts a wrapping label in column 0 and a StackPanel of the
        /// input plus optional help text in column 1. The caller supplies the row index but the row
        /// count grows by one per call, so indices must follow call order. For example, the third
        /// call must pass 2 to land in the row it just created.
        /// </summary>
        private void AddSettingsRow(Grid grid, int row, string label, UIElement input, string helpText = "")
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = label,
                Foreground = TryFindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray,
                Margin = new Thickness(0, 0, 14, 10),
                VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap
            };

            var inputPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Only FrameworkElements have VerticalAlignment, so a bare UIElement input is added
            // without centring.
            if (input is FrameworkElement element)
                element.VerticalAlignment = VerticalAlignment.Center;
            inputPanel.Children.Add(input);
            // A null, empty or whitespace-only help text adds no hint block at all, so rows
            // without help text have no empty space under the input.
            if (!string.IsNullOrWhiteSpace(helpText))
                inputPanel.Children.Add(CreateSettingsHintText(helpText));

            Grid.SetRow(labelText, row);
            Grid.SetRow(inputPanel, row);
            Grid.SetColumn(inputPanel, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(inputPanel);
        }

        /// <summary>
        /// The target-typed new() builds a TextBox that stretches to fill its column but never
        /// shrinks below minWidth. The width is 220 unless the caller narrows it, as the numeric
        /// fields do with 120.
        /// </summary>
        private TextBox CreateSettingsTextBox(double minWidth = 220, bool isReadOnly = false) => new()
        {
            MinWidth = minWidth,
            IsReadOnly = isReadOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        /// <summary>
        /// Every secret box gets the same tooltip telling the user to leave the masked placeholder
        /// to keep the stored secret. This method only sets the text and does not enforce that.
        /// </summary>
        private PasswordBox CreateSettingsPasswordBox(double minWidth = 220) => new()
        {
            MinWidth = minWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ToolTip = "Секрет скрыт. Оставьте значение ********, чтобы не менять сохранённый секрет."
        };

        /// <summary>
        /// Each (Label, Value) tuple becomes a ComboBoxItem with the label as Content and the value
        /// as Tag, in the order given. No item is preselected, so SelectedItem stays null until
        /// something sets it, and an empty argument list gives an empty combo box.
        /// </summary>
        private ComboBox CreateSettingsComboBox(params (string Label, string Value)[] items)
        {
            var comboBox = new ComboBox { MinWidth = 220 };
            foreach (var item in items)
            {
                comboBox.Items.Add(new ComboBoxItem
                {
                    Content = item.Label,
                    Tag = item.Value
                });
            }

            return comboBox;
        }

        /// <summary>
        /// The style is looked up by key, and a missing key yields a null Style, so the button
        /// falls back to the default look. The handler is subscribed once per created button, so
        /// passing one handler to several buttons, as NavigateTab_Click is, makes them share it.
        /// </summary>
        private Button CreateSettingsButton(string content, string styleKey, RoutedEventHandler handler)
        {
            var button = new Button
            {
                Content = content,
                Style = TryFindResource(styleKey) as Style
            };
            button.Click += handler;
            return button;
        }
    }
}
