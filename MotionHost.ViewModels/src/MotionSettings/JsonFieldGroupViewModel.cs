using System.Collections.ObjectModel;
using MotionHost.Core;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// One <c>ParasMeta.json</c> group rendered as a titled card on the Settings view.
/// Members are ordinary <see cref="JsonFieldViewModel"/> instances shared with
/// <see cref="MotionSettingsPageViewModel.Fields"/>: grouping only decides which child
/// control hosts a member, so there is exactly one copy of every field's edit state and
/// commit logic whichever way it is arranged.
/// </summary>
public sealed class JsonFieldGroupViewModel : ViewModelBase
{
    /// <summary>
    /// Null marks the untitled remainder card built from unclaimed fields.
    /// </summary>
    private readonly FieldGroupDefinition? _definition;

    internal JsonFieldGroupViewModel(
        FieldGroupDefinition? definition,
        ObservableCollection<JsonFieldViewModel> fields)
    {
        _definition = definition;
        Fields = fields;
    }

    /// <summary>ParasMeta.json group id; empty for the unnamed remainder card.</summary>
    public string Id => _definition?.Id ?? "";

    /// <summary>
    /// Resolved on every read, so a language switch needs only a property-change notification, not
    /// a rebuild.
    /// </summary>
    public string Title => _definition?.FindTitle(FieldNameLanguage.CurrentCandidates) ?? "";

    public bool HasTitle => Title.Length > 0;

    public ObservableCollection<JsonFieldViewModel> Fields { get; }

    /// <summary>
    /// Raises HasTitle too, since it derives from Title and a title can appear or vanish per
    /// language.
    /// </summary>
    public void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(HasTitle));
    }
}
