/*
 * Wraps a delegate and an optional predicate as a WPF command, casting the command parameter to T
 * before calling either one.
 */
using System;
using System.Windows.Input;

namespace SampLauncher;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute == null || _canExecute((T)parameter);
    }

    public void Execute(object? parameter)
    {
        _execute((T)parameter);
    }

    /// <summary>
    /// Handlers go straight to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its
    /// own triggers; this class never raises the event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
