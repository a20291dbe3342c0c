/*
 * Provides MVVM plumbing for view models: ObservableObject raises PropertyChanged from property
 * setters, and RelayCommand wraps delegates as WPF commands.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SolneNo.Desktop.Infra;

/// <summary>Base de ViewModel con notificación de propiedades (patrón MVVM nativo, sin librerías externas).</summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? nombre = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nombre));

    /// <summary>
    /// Returns true only when the value actually changed. Records compare by value, so assigning an
    /// equal record raises no notification.
    /// </summary>
    protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? nombre = null)
    {
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        OnPropertyChanged(nombre);
        return true;
    }
}

/// <summary>ICommand genérico basado en Action/Func. canExecute se reevalúa con CommandManager.RequerySuggested.</summary>
public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _ejecutar;
    private readonly Func<object?, bool>? _puede;
    public RelayCommand(Action<object?> ejecutar, Func<object?, bool>? puede = null) { _ejecutar = ejecutar; _puede = puede; }
    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter, and a null predicate stays
    /// null.
    /// </summary>
    public RelayCommand(Action ejecutar, Func<bool>? puede = null) : this(_ => ejecutar(), puede == null ? null : _ => puede()) { }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers join CommandManager.RequerySuggested, so WPF requeries CanExecute whenever it
        // suggests it, and this class never raises the event itself.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _puede?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _ejecutar(parameter);
}
