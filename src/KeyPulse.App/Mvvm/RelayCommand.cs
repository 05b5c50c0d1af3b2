using System.Windows.Input;

namespace KeyPulse.App.Mvvm;

public sealed class RelayCommand : ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute) => this.execute = execute;

    /// <summary>
    /// CanExecute is always true, so handlers are never stored and the event never fires.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
