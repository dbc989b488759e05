// Stands in for the MessageBox.Shared package here; it is not that package. Written from how MotionHost calls it.
namespace MessageBox.Shared;

/// <summary>How a message box was answered; None until a button sets it.</summary>
public enum MessageBoxResults
{
    None,
    OK,
    Cancel,
    Yes,
}

// The layout enums carry the numbers of their WPF namesakes, so a viewer can cast them.

/// <summary>Whether the content area shows scroll bars.</summary>
public enum ScrollBarVisibility
{
    Disabled = 0,
    Auto = 1,
    Hidden = 2,
}

public enum HorizontalAlignment
{
    Center = 1,
    Stretch = 3,
}

public enum VerticalAlignment
{
    Center = 1,
    Stretch = 3,
}
