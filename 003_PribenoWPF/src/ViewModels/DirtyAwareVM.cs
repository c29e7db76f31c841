/*
 * Base for view models that track unsaved edits. Its Set hides the base Set and turns IsDirty on
 * whenever an assignment really changes a value.
 */
namespace Pribeno.WPF.ViewModels;

/// <summary>Basis für Stammdaten-ViewModels: trägt zusätzlich `IsDirty` (ungespeicherte Änderungen).</summary>
public abstract class DirtyAwareVM : BaseVM
{
    private bool _isDirty;
    public bool IsDirty
    {
        get => _isDirty;
        // IsDirty calls base.Set on purpose; the hiding Set would set IsDirty again from inside
        // this setter and recurse without end.
        set => base.Set(ref _isDirty, value);
    }

    protected new bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        if (!base.Set(ref field, value, n)) return false;
        IsDirty = true;
        return true;
    }
}
