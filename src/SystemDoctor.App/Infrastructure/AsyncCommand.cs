using System.Windows.Input;

namespace SystemDoctor.App.Infrastructure;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Action<Exception> onError;
    private readonly Func<bool> canExecute;

    public AsyncCommand(Func<Task> execute, Action<Exception> onError, Func<bool> canExecute)
    {
        this.execute = execute;
        this.onError = onError;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute();

    /// <summary>
    /// async void, because ICommand.Execute returns nothing. Every exception goes to onError so
    /// none reaches the dispatcher. The finally re-queries CanExecute after success and after
    /// failure.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try { await execute(); }
        catch (Exception e) { onError(e); }
        finally { Refresh(); }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
