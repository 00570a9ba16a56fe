/*
 * Holds small view models for the monitor screens: read-only wrappers that label event log entries
 * and notification deliveries, an ICommand that forwards to delegates, and an editable
 * role-permission row that converts back to configuration. None of them raise property change
 * notifications. RelayCommand reports CanExecute changes only when RaiseCanExecuteChanged is
 * called.
 */
using System.Windows.Input;
using TelsaRel.App.Models;
using TelsaRel.App.Services;

namespace TelsaRel.App.ViewModels;

public sealed class EventLogViewModel
{
    public EventLogViewModel(EventLogEntry entry)
    {
        Entry = entry;
    }

    public EventLogEntry Entry { get; }
    public DateTimeOffset TimestampUtc => Entry.TimestampUtc;
    public string TimestampText => TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    public string Level => Entry.Level switch
    {
        EventLevel.Info => "Инфо",
        EventLevel.Warning => "Предупреждение",
        EventLevel.Critical => "Критично",
        EventLevel.Recovery => "Восстановление",
        EventLevel.Error => "Ошибка",
        _ => Entry.Level.ToString()
    };
    /// <summary>
    /// Entries without a device name are attributed to the system.
    /// </summary>
    public string DeviceName => string.IsNullOrWhiteSpace(Entry.DeviceName) ? "Система" : Entry.DeviceName;
    public string Message => Entry.Message;
    public string Details => string.IsNullOrWhiteSpace(Entry.Details) ? "Нет дополнительных деталей" : Entry.Details;
}

public sealed class NotificationDeliveryViewModel
{
    public NotificationDeliveryViewModel(NotificationDeliveryRecord record)
    {
        Record = record;
    }

    public NotificationDeliveryRecord Record { get; }
    public DateTimeOffset TimestampUtc => Record.TimestampUtc;
    public string Channel => Record.Channel;
    public string EventType => Record.EventType;
    public string Target => Record.Target;
    /// <summary>
    /// Only the success flag is mapped, and the record's message passes through unchanged.
    /// </summary>
    public string Result => Record.Success ? "Успешно" : "Ошибка";
    public string Message => Record.Message;
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// Callers must invoke this after the predicate's inputs change, because the command never
    /// raises CanExecuteChanged on its own.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RolePermissionViewModel
{
    /// <summary>
    /// Copies the flags once, so edits to this row reach no config until ToConfig builds a new one.
    /// </summary>
    public RolePermissionViewModel(RolePermissionConfig permissions)
    {
        Role = permissions.Role;
        CanViewDashboard = permissions.CanViewDashboard;
        CanOperate = permissions.CanOperate;
        CanConfigure = permissions.CanConfigure;
        CanManageUsers = permissions.CanManageUsers;
    }

    public UserRole Role { get; }
    public string RoleText => AccessControl.RoleLabel(Role);
    public bool CanViewDashboard { get; set; }
    public bool CanOperate { get; set; }
    public bool CanConfigure { get; set; }
    public bool CanManageUsers { get; set; }

    public RolePermissionConfig ToConfig()
    {
        var config = new RolePermissionConfig
        {
            Role = Role,
            CanViewDashboard = CanViewDashboard,
            CanOperate = CanOperate,
            CanConfigure = CanConfigure,
            CanManageUsers = CanManageUsers
        };

        // Administrator always gets all four permissions, so unticking any of them in the row has
        // no effect on the returned config.
        if (Role == UserRole.Administrator)
        {
            config.CanViewDashboard = true;
            config.CanOperate = true;
            config.CanConfigure = true;
            config.CanManageUsers = true;
        }

        return config;
    }
}
