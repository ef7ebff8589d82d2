using System.Windows.Input;
using ViewIt3D.App.Services;

namespace ViewIt3D.App.Mvvm;

/// <summary>
/// A command from delegates, with or without parameter. Whether it can run is asked again whenever
/// WPF requeries commands (<see cref="CommandManager.InvalidateRequerySuggested"/>).
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>Passed <c>viewAction: false</c>: a function, unavailable while <see cref="LicenseState.FunctionsLocked"/>.</summary>
    private readonly bool _function;

    public RelayCommand(Action execute, Func<bool>? canExecute = null, bool? viewAction = null)
        : this(_ => execute(), canExecute, viewAction) { }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null, bool? viewAction = null)
        : this(execute, canExecute is null ? null : _ => canExecute(), viewAction) { }

    /// <summary>A command whose availability depends on its parameter (a row of a list, a menu's target).</summary>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute, bool? viewAction = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        ViewAction = viewAction == true;
        _function = viewAction == false;
    }

    /// <summary>True for an action that only changes what is shown (hide, show, zoom, isolate, mark),
    /// not the model.</summary>
    public bool ViewAction { get; }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !(_function && LicenseState.FunctionsLocked) && (_canExecute?.Invoke(parameter) ?? true);

    public void Execute(object? parameter) => _execute(parameter);
}
