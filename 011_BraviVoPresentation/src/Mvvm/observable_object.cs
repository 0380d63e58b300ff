/*
 * Base plumbing for data-bound view models. ObservableObject raises PropertyChanged only when
 * SetProperty stores a value that differs from the current one. The two command classes wrap
 * delegates as ICommand and raise CanExecuteChanged only when RaiseCanExecuteChanged is called.
 * AsyncRelayCommand also reports itself unavailable while its task runs, and raises that event
 * when the task starts and when it finishes.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace BraviVo.Presentation.Mvvm;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false without an event, so assigning the same value again causes
        // no refresh. The default comparer uses IEquatable<T> where the type implements it.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    /// <summary>
    /// Adapts parameterless delegates by discarding the command parameter. A null predicate stays
    /// null, so CanExecute then reports true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) execute(parameter);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Çalışırken ikinci kez başlatılmayan eylem; tamamlanana kadar düğme kilitli kalır.</summary>
public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning => _running;

    public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        // This check is repeated here because ExecuteAsync can be called directly; a second call
        // during a run returns at once.
        if (!CanExecute(null)) return;
        // The flag is set and announced before awaiting. It is cleared in finally, so an action
        // that throws still re-enables the command.
        _running = true;
        RaiseCanExecuteChanged();
        try { await execute(); }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
