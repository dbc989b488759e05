using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MotionHost.Core;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// One device-driven settings page: the settings JSON text plus the typed, editable
/// field views built directly from the parsed JSON object (bool checkbox, number editor,
/// string, IP string, number array, read-only raw value) and their metadata groups.
/// Commit is one-way: <see cref="TryCommitToJson"/> writes the fields into the DOM and
/// echoes its indented form back into <see cref="JsonText"/> without that echo causing
/// a rebuild.
/// </summary>
public sealed class MotionSettingsPageViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
{
    private string _jsonText = "";
    private ObservableCollection<JsonFieldViewModel> _fields = new();
    private ObservableCollection<JsonFieldGroupViewModel> _groups = new();
    private FieldMetadataSet _metadata = FieldMetadataSet.Empty;
    private JsonObject? _jsonObjectRoot;
    private string? _builtFromJson;

    public MotionSettingsPageViewModel(string pageKey, FieldMetadataSet? metadata = null)
    {
        PageKey = pageKey;
        _metadata = metadata ?? FieldMetadataSet.Empty;
    }

    /// <summary>
    /// The field metadata (group titles, units, flags, ranges, names) that
    /// <see cref="JsonFieldFactory"/> resolves per field when the page is built.
    /// </summary>
    public FieldMetadataSet Metadata
    {
        get => _metadata;
        private set
        {
            if (Equals(_metadata, value)) return;
            _metadata = value;
            OnPropertyChanged(nameof(Metadata));
        }
    }

    /// <summary>
    /// Swaps in new <paramref name="metadata"/> and invalidates the cached build, so the
    /// next <see cref="RebuildFieldsIfNeeded"/> rebuilds fields and groups with it.
    /// </summary>
    public void ApplyMetadata(FieldMetadataSet metadata)
    {
        Metadata = metadata;
        InvalidateFields();
    }

    /// <summary>Key of this page within the settings metadata.</summary>
    public string PageKey { get; }

    /// <summary>Resource key of this page's localized title.</summary>
    public string TitleResourceKey => "LangResMotionSettingsPage" + PageKey;

    /// <summary>The localized page title, falling back to <see cref="PageKey"/>.</summary>
    public string Title
    {
        get
        {
            var resolved = CrossPlatform.CurrentPlatform.GetResource?.Invoke(TitleResourceKey) as string;
            return string.IsNullOrWhiteSpace(resolved) ? PageKey : resolved;
        }
    }

    /// <summary>Editable source text; the authoritative document behind the typed fields.</summary>
    public string JsonText
    {
        get => _jsonText;
        set
        {
            if (string.Equals(_jsonText, value, StringComparison.Ordinal)) return;
            _jsonText = value;
            OnPropertyChanged(nameof(JsonText));
        }
    }

    /// <summary>All top-level fields of the currently parsed document, in document order.
    /// Empty when the JSON is missing.</summary>
    public ObservableCollection<JsonFieldViewModel> Fields
    {
        get => _fields;
        private set
        {
            if (Equals(_fields, value)) return;
            _fields = value;
            OnPropertyChanged(nameof(Fields));
        }
    }

    /// <summary>The same <see cref="Fields"/> instances grouped per ParasMeta.json: one
    /// titled card per group, in page-design order (unclaimed keys trail in device order,
    /// see <see cref="JsonFieldFactory.BuildGroups"/>). Empty exactly when
    /// <see cref="Fields"/> is.</summary>
    public ObservableCollection<JsonFieldGroupViewModel> Groups
    {
        get => _groups;
        private set
        {
            if (Equals(_groups, value)) return;
            _groups = value;
            OnPropertyChanged(nameof(Groups));
        }
    }

    /// <summary>Builds the typed views from <see cref="JsonText"/> iff they are missing or
    /// no longer match it, so a DOM is built at most once per JsonText value.</summary>
    public void RebuildFieldsIfNeeded()
    {
        // Skips parsing when the DOM exists and was built from exactly this text, including the
        // text TryCommitToJson echoed back, so a commit does not discard in-progress edits.
        if (_jsonObjectRoot is not null && string.Equals(_builtFromJson, JsonText, StringComparison.Ordinal)) return;

        // Blank text clears fields and groups, so both collections are empty together.
        if (string.IsNullOrWhiteSpace(JsonText))
        {
            _jsonObjectRoot = null;
            _builtFromJson = null;
            Fields = new();
            Groups = new();
        }
        else
        {
            // A duplicate key keeps its last value, the same policy CheckJson validates with, so
            // validation and build read the same document.
            _jsonObjectRoot = MotionHost.Core.Json.JsonDom.ParseObject(JsonText, DuplicateKeyPolicy.LastWins);
            _builtFromJson  = JsonText;
            Fields = JsonFieldFactory.BuildFields(_jsonObjectRoot, PageKey, Metadata);
            Groups = JsonFieldFactory.BuildGroups(Fields, Metadata.GroupsOf(PageKey));
            // Runs after the fields are built; mismatches are only logged.
            ParasMetaJson.LogTypeMismatches(PageKey, _jsonObjectRoot, Metadata);
        }
    }

    public bool TryCommitToJson(ICollection<string> errors)
    {
        // Nothing built, so nothing to commit; the text is left as it is.
        if (_jsonObjectRoot is null) return true;

        // All errors are collected before anything is written, so a save with any invalid field
        // leaves the DOM unchanged.
        var invalidFields = Fields.Where(f => f.HasError).ToList();
        if (invalidFields.Count > 0)
        {
            foreach (var field in invalidFields)
                errors.Add($"{Title} / {field.DisplayName}: {field.ErrorMessage}");
            return false;
        }

        bool committed = false;
        // Every field is asked; |= keeps the loop from stopping at the first field that commits.
        foreach (var field in Fields)
            committed |= field.TryCommit();
        if (!committed) return true;

        // Setting _builtFromJson right after the echo makes the next RebuildFieldsIfNeeded a
        // no-op, so the edit views and their originals survive.
        JsonText = _jsonObjectRoot.ToIndentedString();
        _builtFromJson = JsonText;
        return true;
    }

    /// <summary>Forces a rebuild on next use.</summary>
    public void InvalidateFields()
    {
        // Clearing the root alone is enough to force the rebuild, since the cache check needs both
        // a root and matching text.
        _jsonObjectRoot = null;
        _builtFromJson = null;
    }

    /// <summary>Re-resolves friendly names for the current UI language without touching the
    /// backing JSON or edit state - no DOM re-parse, no field list rebuild.</summary>
    public void RefreshDisplayNames()
    {
        // Title reads the resource on every get, so a notification is all a language switch needs.
        OnPropertyChanged(nameof(Title));
        foreach (var group in Groups)
            group.RefreshTitle();
        foreach (var field in Fields)
            field.RefreshDisplayName();
    }

    public string Error => "";

    /// <summary>
    /// Only JsonText is validated; any other property name reports no error.
    /// </summary>
    public string this[string name] => name switch
    {
        nameof(JsonText) => ValidateJsonText(),
        _ => null!,
    };

    private string? ValidateJsonText()
    {
        // Blank text is not flagged as an error here, unlike GetJsonError, which reports "No
        // content".
        if (string.IsNullOrWhiteSpace(JsonText)) return null;
        try
        {
            MotionJson.CheckJson(JsonText);
            return null;
        }
        catch (JsonException ex)
        {
            return (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResJsonSyntaxError") as string)
                + ".\r\n" + ex.Message;
        }
    }
}
