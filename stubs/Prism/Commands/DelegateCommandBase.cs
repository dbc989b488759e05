// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands;

/// <summary>
/// What the commands share: <see cref="ICommand"/>, <see cref="CanExecuteChanged"/> and the
/// property observation behind ObservesProperty / ObservesCanExecute.
/// </summary>
public abstract class DelegateCommandBase : ICommand
{
    // CanExecuteChanged goes to the context the command was made on (the UI thread for a view
    // model made there), because observed properties often change on other threads.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly List<PropertyObserver> _observers = new();

    public event EventHandler? CanExecuteChanged;

    /// <summary>Tells listeners to query CanExecute again.</summary>
    public void RaiseCanExecuteChanged()
    {
        if (_context is not null && _context != SynchronizationContext.Current)
            _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        else
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raises CanExecuteChanged whenever the property the expression names changes.</summary>
    protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
    {
        ArgumentNullException.ThrowIfNull(propertyExpression);
        var observer = new PropertyObserver(propertyExpression.Body, RaiseCanExecuteChanged);
        lock (_observers) _observers.Add(observer);
    }

    protected abstract bool CanExecute(object? parameter);

    protected abstract void Execute(object? parameter);

    bool ICommand.CanExecute(object? parameter) => CanExecute(parameter);

    void ICommand.Execute(object? parameter) => Execute(parameter);
}
