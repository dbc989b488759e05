using MotionHost.Core;

namespace MotionHost.CustomLayout;

/// <summary>
/// A dockable pane: a ContentId identifying the panel, the body to dock, and
/// a title for the tab.
/// </summary>
public class PaneViewModel : ViewModelBase
{
    private readonly string contentId;

    /// <summary>
    /// The id is fixed at creation because the layout strategy routes the pane by it.
    /// </summary>
    public required string ContentId
    {
        get => contentId;
        init => contentId = value;
    }

    private readonly object content;

    public required object Content
    {
        get => content;
        init => content = value;
    }
    /// <summary>
    /// Title, visibility and selection raise change notifications through SetField so bound tabs
    /// update.
    /// </summary>
    private string _title = "";

    public required string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
