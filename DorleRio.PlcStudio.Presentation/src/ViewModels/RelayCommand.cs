/*
 * Wraps an action and an optional predicate as an ICommand; without a predicate it is always
 * executable. CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so state is
 * re-evaluated whenever WPF requeries, such as after InvalidateRequerySuggested.
 */
using System.Windows.Input;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>A reusable <see cref="ICommand"/> implementation.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Predicate<object?>? canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <summary>Borrows WPF's requery mechanism for an imperative command state.</summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
