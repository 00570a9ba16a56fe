/*
 * Edits a UserAccount handed in by the caller. The constructor copies the account's fields into
 * the form, and Save_Click validates the input, writes it back onto that same object and closes
 * with a true result. Validation stops at the first failure with a warning: an empty login, a
 * login held by another account, or no password for a new account. Since nothing is written before
 * every check passes, a cancelled or rejected edit leaves the account untouched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TelsaRel.App.Infrastructure;
using TelsaRel.App.Models;

namespace TelsaRel.App.Windows;

public partial class UserEditorWindow
{
    private readonly IReadOnlyCollection<UserAccount> _existingUsers;
    private readonly bool _isNew;

    public UserEditorWindow(UserAccount user, IReadOnlyCollection<UserAccount> existingUsers, bool isNew)
    {
        InitializeComponent();
        User = user;
        _existingUsers = existingUsers;
        _isNew = isNew;
        UsernameBox.Text = user.Username;
        DisplayNameBox.Text = user.DisplayName;
        RoleBox.SelectedItem = user.Role;
        EnabledBox.IsChecked = user.IsEnabled;
        Loaded += (_, _) => UsernameBox.Focus();
    }

    public UserAccount User { get; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Removes every space, not just the outer ones, so " jo hn " becomes "john".
        var username = UsernameBox.Text.Trim().Replace(" ", "", StringComparison.Ordinal);
        if (string.IsNullOrWhiteSpace(username))
        {
            MessageBox.Show(this, "Укажите логин.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The account being edited is skipped by Id, so saving without renaming it does not count
        // as a duplicate. Names are compared ignoring case, so "Admin" clashes with "admin".
        if (_existingUsers.Any(user => user.Id != User.Id && user.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Пользователь с таким логином уже есть.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Existing accounts may leave the password blank.
        if (_isNew && string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            MessageBox.Show(this, "Для нового пользователя нужен пароль.", "RENVETRA NetWatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        User.Username = username;
        // A blank display name falls back to the login.
        User.DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? username : DisplayNameBox.Text.Trim();
        // With no role selected the account becomes a Viewer.
        User.Role = RoleBox.SelectedItem is UserRole role ? role : UserRole.Viewer;
        User.IsEnabled = EnabledBox.IsChecked == true;
        // A blank password keeps the stored protected value, and only a typed one replaces it.
        if (!string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            User.PasswordProtected = SecretProtector.Protect(PasswordBox.Password);
        }

        DialogResult = true;
    }
}
