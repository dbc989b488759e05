// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Prism.Commands;

/// <summary>
/// Watches the property an expression such as <c>() => MotionBase.IsConnected</c> names: it hooks
/// PropertyChanged of every owner along the chain (here this object for MotionBase, then the
/// MotionBase for IsConnected), re-hooks the rest of the chain when an owner in it is replaced, and
/// calls back when the named property, or any owner on the way to it, changes.
/// </summary>
internal sealed class PropertyObserver
{
    private readonly object _gate = new();
    private readonly Action _onChanged;
    private readonly MemberInfo[] _members;                 // outermost owner's member first
    private readonly object?[] _owners;                     // the object each member is read from
    private readonly INotifyPropertyChanged?[] _sources;    // where each level's handler is hooked
    private readonly PropertyChangedEventHandler[] _handlers;

    public PropertyObserver(Expression body, Action onChanged)
    {
        _onChanged = onChanged;
        var members = new List<MemberInfo>();
        Expression? node = body;
        while (node is MemberExpression member)
        {
            members.Add(member.Member);
            node = member.Expression;
        }
        if (members.Count == 0)
            throw new ArgumentException("The expression must name a property, as in () => Owner.Property.", nameof(body));
        members.Reverse();
        _members = members.ToArray();
        _owners = new object?[_members.Length];
        _sources = new INotifyPropertyChanged?[_members.Length];
        _handlers = new PropertyChangedEventHandler[_members.Length];
        for (int i = 0; i < _members.Length; i++)
        {
            int level = i;
            _handlers[i] = (_, e) => OnPropertyChanged(level, e);
        }

        // The root is the captured `this` or closure (a constant), nothing for a static member, or
        // any other expression, which is evaluated once and not observed.
        object? root = node switch
        {
            null => null,
            ConstantExpression constant => constant.Value,
            _ => Expression.Lambda(node).Compile().DynamicInvoke(),
        };
        lock (_gate) Attach(0, root);
    }

    private void OnPropertyChanged(int level, PropertyChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != _members[level].Name)
            return;
        if (level + 1 < _members.Length)
        {
            lock (_gate) Attach(level + 1, Read(_members[level], _owners[level]));
        }
        _onChanged();
    }

    // Hooks the chain from `level` on, `owner` being the object _members[level] is read from.
    private void Attach(int level, object? owner)
    {
        for (int i = level; i < _members.Length; i++)
        {
            if (_sources[i] is { } old)
            {
                old.PropertyChanged -= _handlers[i];
                _sources[i] = null;
            }
            _owners[i] = owner;
            if (owner is INotifyPropertyChanged source)
            {
                source.PropertyChanged += _handlers[i];
                _sources[i] = source;
            }
            if (i + 1 < _members.Length)
                owner = Read(_members[i], owner);
        }
    }

    private static object? Read(MemberInfo member, object? owner)
    {
        try
        {
            return member switch
            {
                PropertyInfo p when owner is not null || p.GetMethod?.IsStatic == true => p.GetValue(owner),
                FieldInfo f when owner is not null || f.IsStatic => f.GetValue(owner),
                _ => null,
            };
        }
        catch (TargetInvocationException)
        {
            return null;
        }
    }
}
