/*
 * ICommand that hands Execute and CanExecute to delegates given at construction. It ties
 * CanExecuteChanged to WPF's CommandManager.RequerySuggested, so bound controls re-query when WPF
 * asks for it or when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace Pribeno.WPF.ViewModels;

/// <summary>Schlanker ICommand.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Without a canExecute delegate the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
