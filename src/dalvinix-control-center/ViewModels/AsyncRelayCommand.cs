/*
 * Wraps an async delegate as a WPF command that disables itself while the delegate runs. Execute
 * checks CanExecute, sets a running flag, raises CanExecuteChanged, awaits the delegate with a new
 * token, then clears the flag and raises the event again, even if the delegate throws. The generic
 * form also requires the parameter to be a T.
 */
using System.Windows.Input;

namespace DalviNix.ControlCenter.ViewModels;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<CancellationToken, Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<CancellationToken, Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // With no predicate this defaults to true, but a running command reports false regardless.
        return !_isRunning && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _isRunning = true;
        RaiseCanExecuteChanged();
        using var cts = new CancellationTokenSource();
        try { await _execute(cts.Token); }
        finally { _isRunning = false; RaiseCanExecuteChanged(); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T?, CancellationToken, Task> _execute;
    private readonly Func<T?, bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<T?, CancellationToken, Task> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // A null or wrongly typed parameter makes the command unavailable, even when no predicate
        // is given.
        return !_isRunning && parameter is T typed && (_canExecute?.Invoke(typed) ?? true);
    }

    public async void Execute(object? parameter)
    {
        // The repeated type test only extracts the typed value that CanExecute has already
        // checked.
        if (!CanExecute(parameter) || parameter is not T typedParameter) return;
        _isRunning = true;
        RaiseCanExecuteChanged();
        using var cancellationTokenSource = new CancellationTokenSource();
        try { await _execute(typedParameter, cancellationTokenSource.Token); }
        finally { _isRunning = false; RaiseCanExecuteChanged(); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
