// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Linq.Expressions;

namespace Prism.Commands;

/// <summary>A command that runs an <see cref="Action"/>; CanExecute asks an optional predicate.</summary>
public class DelegateCommand : DelegateCommandBase
{
    private readonly Action _executeMethod;
    private Func<bool> _canExecuteMethod;

    public DelegateCommand(Action executeMethod)
        : this(executeMethod, static () => true)
    {
    }

    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    /// <summary>Runs the action. Like ICommand.Execute it does not check CanExecute first.</summary>
    public void Execute() => _executeMethod();

    public bool CanExecute() => _canExecuteMethod();

    /// <summary>Raises CanExecuteChanged whenever the named property changes.</summary>
    public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    /// <summary>Makes CanExecute read the named bool property and observes it.</summary>
    public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
    {
        ArgumentNullException.ThrowIfNull(canExecuteExpression);
        _canExecuteMethod = canExecuteExpression.Compile();
        ObservesPropertyInternal(canExecuteExpression);
        return this;
    }

    protected override bool CanExecute(object? parameter) => CanExecute();

    protected override void Execute(object? parameter) => Execute();
}

/// <summary>A command whose action and predicate take a parameter of type <typeparamref name="T"/>.</summary>
public class DelegateCommand<T> : DelegateCommandBase
{
    private readonly Action<T> _executeMethod;
    private readonly Func<T, bool> _canExecuteMethod;

    public DelegateCommand(Action<T> executeMethod)
        : this(executeMethod, static _ => true)
    {
    }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute(T parameter) => _executeMethod(parameter);

    public bool CanExecute(T parameter) => _canExecuteMethod(parameter);

    /// <summary>Raises CanExecuteChanged whenever the named property changes.</summary>
    public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    protected override bool CanExecute(object? parameter) => CanExecute(Cast(parameter));

    protected override void Execute(object? parameter) => Execute(Cast(parameter));

    private static T Cast(object? parameter) => parameter is null ? default! : (T)parameter;
}
