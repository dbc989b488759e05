// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Linq.Expressions;

namespace Prism.Commands;

/// <summary>
/// A command that runs a <see cref="Func{Task}"/>. <see cref="Execute"/> returns the task, so
/// callers can await the run. One run at a time: while a run is in progress CanExecute is false and
/// a further Execute returns at once.
/// </summary>
public class AsyncDelegateCommand : DelegateCommandBase
{
    private readonly Func<Task> _executeMethod;
    private Func<bool> _canExecuteMethod;
    private int _running;

    public AsyncDelegateCommand(Func<Task> executeMethod)
        : this(executeMethod, static () => true)
    {
    }

    public AsyncDelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
    {
        _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    /// <summary>
    /// Runs the action and completes when it does; the action's exception comes back through the
    /// task. Like ICommand.Execute it does not check the predicate first. A token that is already
    /// cancelled skips the run.
    /// </summary>
    public async Task Execute(CancellationToken? cancellationToken = null)
    {
        if (cancellationToken is { IsCancellationRequested: true })
            return;
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return;
        RaiseCanExecuteChanged();
        try
        {
            await _executeMethod();
        }
        finally
        {
            Volatile.Write(ref _running, 0);
            RaiseCanExecuteChanged();
        }
    }

    public bool CanExecute() => Volatile.Read(ref _running) == 0 && _canExecuteMethod();

    /// <summary>Raises CanExecuteChanged whenever the named property changes.</summary>
    public AsyncDelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    /// <summary>Makes CanExecute read the named bool property and observes it.</summary>
    public AsyncDelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
    {
        ArgumentNullException.ThrowIfNull(canExecuteExpression);
        _canExecuteMethod = canExecuteExpression.Compile();
        ObservesPropertyInternal(canExecuteExpression);
        return this;
    }

    protected override bool CanExecute(object? parameter) => CanExecute();

    // A bound button runs the command without awaiting it; a failure then surfaces on the
    // context it ran on, as an event handler's would.
    protected override async void Execute(object? parameter) => await Execute();
}
