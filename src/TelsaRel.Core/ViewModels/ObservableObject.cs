/*
 * Base class for view models: a property setter calls SetProperty, which stores the value and
 * raises PropertyChanged only when the value differs, with the compiler filling in the caller's
 * property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelsaRel.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
