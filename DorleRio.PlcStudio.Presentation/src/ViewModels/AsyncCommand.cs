using System.Windows.Input;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// An <see cref="ICommand"/> running an asynchronous action. While the action runs the command is
/// disabled, so a second click does not start it twice; failures go to the error callback.
/// </summary>
public sealed class AsyncCommand(Func<Task> execute, Action<Exception> onError, Func<bool>? canExecute = null) : ICommand
{
    private bool running;

    public event EventHandler? CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; changed += value; }
        remove { CommandManager.RequerySuggested -= value; changed -= value; }
    }

    private event EventHandler? changed;

    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        running = true;
        RaiseCanExecuteChanged();
        try { await execute(); }
        catch (Exception exception) { onError(exception); }
        finally
        {
            running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => changed?.Invoke(this, EventArgs.Empty);
}
