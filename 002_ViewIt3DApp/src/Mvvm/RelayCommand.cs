using System.Windows.Input;

namespace ViewIt3D.App.Mvvm;

/// <summary>
/// A command from delegates, with or without parameter. Whether it can run is asked again whenever
/// WPF requeries commands (<see cref="CommandManager.InvalidateRequerySuggested"/>).
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null, bool viewAction = false)
        : this(_ => execute(), canExecute, viewAction) { }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null, bool viewAction = false)
    {
        _execute = execute;
        _canExecute = canExecute;
        ViewAction = viewAction;
    }

    /// <summary>True for an action that only changes what is shown (hide, show, zoom, isolate, mark),
    /// not the model.</summary>
    public bool ViewAction { get; }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
