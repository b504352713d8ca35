/*
 * Wraps sync or async delegates as a WPF ICommand, with both public constructors funnelling into
 * one private constructor that holds an async delegate. Execution rechecks the predicate before
 * running, and any exception from the predicate or the delegate goes to onError, which defaults to
 * a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace QuariMex.App;

public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task> execute;
    private readonly Func<bool> canExecute;
    private readonly Action onError;

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action? onError = null)
        : this(_ => execute(), canExecute, onError)
    {
    }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null, Action? onError = null)
        : this(parameter =>
        {
            execute(parameter);
            return Task.CompletedTask;
        }, canExecute, onError)
    {
    }

    private RelayCommand(Func<object?, Task> execute, Func<bool>? canExecute, Action? onError)
    {
        this.execute = execute;
        // A missing predicate means the command is always enabled.
        this.canExecute = canExecute ?? (() => true);
        this.onError = onError ?? (() => MessageBox.Show(
            "The action was not confirmed. Check the current state before retrying.",
            "QuariMex"));
    }

    public bool CanExecute(object? parameter)
    {
        try
        {
            return canExecute();
        }
        catch (Exception)
        {
            // A throwing predicate yields false, so bound controls become disabled instead of the
            // exception propagating.
            ReportError();
            return false;
        }
    }

    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter = null)
    {
        try
        {
            if (canExecute())
                await execute(parameter);
        }
        catch (Exception)
        {
            ReportError();
        }
    }

    private void ReportError()
    {
        // An exception from the error handler itself is swallowed, so nothing escapes through the
        // async void Execute.
        try
        {
            onError();
        }
        catch (Exception)
        {
        }
    }

    public event EventHandler? CanExecuteChanged
    {
        // CommandManager drives requery, so WPF's input system decides when bound controls recheck
        // CanExecute.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
