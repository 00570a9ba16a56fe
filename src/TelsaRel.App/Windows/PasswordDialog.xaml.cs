/*
 * Lets the user pick an enabled account and type a password, which AccessControl.Authenticate
 * checks. On success the result is exposed through User and the dialog closes with a true result.
 * On failure an error is shown and the password is selected for retyping.
 */
using System.Linq;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.App.Windows;

public partial class PasswordDialog
{
    private readonly AppSettings _settings;

    public PasswordDialog(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        UserBox.ItemsSource = settings.Users
            .Where(user => user.IsEnabled)
            .Select(user => user.Username)
            .OrderBy(user => user)
            .ToList();
        // Preselects "admin" when an enabled account has that name in any letter case. Otherwise
        // it picks the first enabled account in settings order, not the sorted list, or empty text
        // when none is enabled.
        UserBox.Text = settings.Users.Any(user => user.IsEnabled && user.Username.Equals("admin", StringComparison.OrdinalIgnoreCase))
            ? "admin"
            : settings.Users.FirstOrDefault(user => user.IsEnabled)?.Username ?? "";
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public AuthenticatedUser? User { get; private set; }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var user = AccessControl.Authenticate(_settings, UserBox.Text, PasswordBox.Password);
        if (user != null)
        {
            User = user;
            DialogResult = true;
            return;
        }

        ErrorText.Text = "Пользователь или пароль не подходят.";
        PasswordBox.SelectAll();
        PasswordBox.Focus();
    }
}
