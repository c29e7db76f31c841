/*
 * Base for view models that raise PropertyChanged. Set assigns a field and raises the event with
 * the caller's property name only when the value changed, and reports whether it changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pribeno.WPF.ViewModels;

public abstract class BaseVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnChanged(n);
        return true;
    }
}
