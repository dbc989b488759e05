/*
 * Holds one list entry for a view model: header text read from a delegate, icon data, a view name,
 * a sort order and a visibility flag. Each init accessor ignores a value equal to the current one;
 * otherwise it stores it and raises change notifications. Setting the header provider also
 * notifies Header. Nothing re-evaluates on its own, so callers run RefreshVisibility to re-apply
 * the predicate and RaiseHeaderChanged to make bindings re-read Header.
 */
using System;
using MotionHost.Core;

namespace MotionHost.ViewModels.MovementCommands;

public class MovementCategoryItem : ViewModelBase
{
    private readonly Func<string> _headerProvider;
    private readonly string _iconData;
    private readonly string _viewName;
    private readonly int _displayOrder;
    private readonly Func<bool> _visibilityPredicate;
    /// <summary>
    /// Starts true, so the entry shows until RefreshVisibility first runs the predicate.
    /// </summary>
    private bool _isVisible = true;

    public required Func<string> HeaderProvider
    {
        get => _headerProvider;
        init
        {
            if (Equals(_headerProvider, value))
            {
                return;
            }

            _headerProvider = value;
            OnPropertyChanged(nameof(Header));
            OnPropertyChanged(nameof(HeaderProvider));
        }
    }

    public string IconData
    {
        get => _iconData;
        init
        {
            if (string.Equals(_iconData, value, StringComparison.Ordinal))
            {
                return;
            }

            _iconData = value;
            OnPropertyChanged(nameof(IconData));
        }
    }

    public required string ViewName
    {
        get => _viewName;
        init
        {
            if (string.Equals(_viewName, value, StringComparison.Ordinal))
            {
                return;
            }

            _viewName = value;
            OnPropertyChanged(nameof(ViewName));
        }
    }

    public int DisplayOrder
    {
        get => _displayOrder;
        init
        {
            if (_displayOrder == value)
            {
                return;
            }

            _displayOrder = value;
            OnPropertyChanged(nameof(DisplayOrder));
        }
    }

    public required Func<bool> VisibilityPredicate
    {
        get => _visibilityPredicate;
        init
        {
            if (Equals(_visibilityPredicate, value))
            {
                return;
            }

            _visibilityPredicate = value;
            OnPropertyChanged(nameof(VisibilityPredicate));
        }
    }

    /// <summary>
    /// Calls the provider on every read and stores nothing, so the text can change without any
    /// notification until RaiseHeaderChanged is called.
    /// </summary>
    public string Header => HeaderProvider();

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    public void RefreshVisibility()
    {
        // Goes through the IsVisible setter, so a notification fires only when the predicate's
        // result differs from the current flag.
        IsVisible = VisibilityPredicate();
    }

    public void RaiseHeaderChanged()
    {
        OnPropertyChanged(nameof(Header));
    }
}
