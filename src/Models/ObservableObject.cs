/*
 * Base class for view models that raise INotifyPropertyChanged. SetField stores a changed value
 * and notifies under the calling member's name. Raise notifies for any named property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace evvoVik.Models;

/// <summary>Shared property-changed plumbing for view models.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false without raising, so setters can chain extra notifications
        // on a true result.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
