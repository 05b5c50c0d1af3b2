using System.Windows.Input;

namespace KeyPulse.App.Mvvm;

/// <summary>
/// Runs one task at a time: CanExecute is false from the start of Execute until the task ends, and
/// a failure goes to the error callback instead of escaping.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Action<Exception> error;
    private bool running;

    public AsyncCommand(Func<Task> execute, Action<Exception> error)
    {
        this.execute = execute;
        this.error = error;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !running;

    public async void Execute(object? parameter)
    {
        if (running) return;
        running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await execute();
        }
        catch (Exception exception)
        {
            error(exception);
        }
        finally
        {
            running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
