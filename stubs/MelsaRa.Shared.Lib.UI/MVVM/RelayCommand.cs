// Stand-in for the maker's MVVM command (MelsaRa.Shared.Lib.UI.MVVM.RelayCommand).
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.MVVM;

public class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
