/*
 * Adapts delegates to ICommand for binding: Execute and CanExecute forward the parameter to them,
 * and the one-argument constructor makes the command always executable. CanExecuteChanged fires
 * only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace FD2GUI.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool> canExecute;

    public RelayCommand(Action<object?> execute)
        : this(execute, _ => true)
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool> canExecute)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute(parameter);

    public void Execute(object? parameter) => execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
