/*
 * Wires the phone main screen onto the shared main view model base. It keeps a status bar view
 * model and builds the tools menu once in the constructor. AddCoreItems is overridden to add
 * nothing. The selected bottom tab is one index, and three boolean flags are derived from it for
 * binding.
 */
using MotionHost.Core;
using Prism.Ioc;

namespace MotionHost.ViewModels.Phone;

/// <summary>
/// 手机端主视图模型
/// </summary>
public class PhoneMainViewModel : MainViewModelBase
{
    private int _selectedTab;
    public StatusBarViewModel StatusBar { get; }

    public PhoneMainViewModel(MotionBase motionBase, StatusBarViewModel statusBar,
        IContainerProvider container) : base(motionBase, container)
    {
        StatusBar = statusBar;
        InitToolsMenu();
    }

    protected override void AddCoreItems()
    {
    }

    // ---- 底部 3 大 Tab ----
    public int SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (_selectedTab == value) return;
            _selectedTab = value;
            OnPropertyChanged();
            // Each IsTabNSelected flag is computed from SelectedTab and has no field of its own,
            // so it must be notified here by hand. Without these calls the tab highlights would
            // stay stale.
            OnPropertyChanged(nameof(IsTab0Selected));
            OnPropertyChanged(nameof(IsTab1Selected));
            OnPropertyChanged(nameof(IsTab2Selected));
        }
    }

    public bool IsTab0Selected => SelectedTab == 0;
    public bool IsTab1Selected => SelectedTab == 1;
    public bool IsTab2Selected => SelectedTab == 2;
}
