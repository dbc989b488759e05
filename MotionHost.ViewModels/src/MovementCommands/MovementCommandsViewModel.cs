using System.Collections.ObjectModel;
using MotionHost.Core;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation.Regions;

namespace MotionHost.ViewModels.MovementCommands;

/// <summary>
/// The movement-command cards of the main screen. The built-in cards are added here; modules add
/// theirs through AddCategory (GameData at 4, Gamepad at 5). Selecting a card shows its view in
/// MovementCommandsRegion.
/// </summary>
public class MovementCommandsViewModel : ViewModelBase
{
    private readonly IRegionManager _regionManager;
    private DelegateCommand<string>? _navigateCommand;
    private bool _isExpanded;

    public MovementCommandsViewModel(MotionBase motionBase, IRegionManager regionManager, IEventAggregator ea)
    {
        MotionBase = motionBase;
        _regionManager = regionManager;

        AddBuiltInCategory("LangResJog_Caps", "JogView", 0);
        AddBuiltInCategory("LangResP2P_Caps", "P2PView", 1);
        AddBuiltInCategory("LangResSine_Caps", "SineView", 2);
        AddBuiltInCategory("LangResFilePlay_Caps", "FilePlayView", 3);
        AddBuiltInCategory("LangResSeaWave_Caps", "SeaWaveView", 6);
        AddBuiltInCategory("LangResReversingSequence_Caps", "ReversingSequenceView", 7);
        AddBuiltInCategory("LangResStepSignal_Caps", "StepSignalView", 8);
        AddBuiltInCategory("LangResStrokesPercent_Caps", "StrokesPercentView", 9);

        // The cards' visibility rules read the platform, so they are re-evaluated on its changes;
        // headers are read again after a language change.
        MotionBase.PropertyChanged += (_, _) => RefreshVisibility();
        ea.GetEvent<LanguageChangedEvent>().Subscribe(_ =>
        {
            foreach (var item in Categories) item.RaiseHeaderChanged();
        });
    }

    public MotionBase MotionBase { get; }

    /// <summary>In ascending DisplayOrder; equal orders keep their arrival order.</summary>
    public ObservableCollection<MovementCategoryItem> Categories { get; } = new();

    /// <summary>Whether the pane below the cards, which shows the selected card's view, is open.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged();
        }
    }

    /// <summary>A card's command; its parameter is the card's ViewName.</summary>
    public DelegateCommand<string> NavigateCommand => _navigateCommand ??= new DelegateCommand<string>(Navigate);

    public void AddCategory(MovementCategoryItem item)
    {
        item.RefreshVisibility();
        var insertAt = 0;
        while (insertAt < Categories.Count && Categories[insertAt].DisplayOrder <= item.DisplayOrder)
            insertAt++;
        Categories.Insert(insertAt, item);
    }

    public void RefreshVisibility()
    {
        foreach (var item in Categories.ToArray()) item.RefreshVisibility();
    }

    private void Navigate(string viewName)
    {
        if (string.IsNullOrEmpty(viewName)) return;
        _regionManager.RequestNavigate(NavigateAddresses.MovementCommandsRegion, viewName);
    }

    private void AddBuiltInCategory(string headerKey, string viewName, int displayOrder)
    {
        AddCategory(new MovementCategoryItem
        {
            HeaderProvider = () => CrossPlatform.CurrentPlatform.GetResource?.Invoke(headerKey) as string ?? headerKey,
            ViewName = viewName,
            DisplayOrder = displayOrder,
            VisibilityPredicate = () => true,
        });
    }
}
