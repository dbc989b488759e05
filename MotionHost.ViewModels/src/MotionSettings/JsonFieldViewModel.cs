using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using MotionHost.Core;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// A field is described by the JSON it edits, never by a hand-written catalogue: the
/// label comes from the payload key and its <see cref="FieldMetadata"/> (unit, display
/// name, description, item names, range and read-only flag), the kind from the value's
/// runtime JSON type. A key the metadata source has never heard of keeps the bare key
/// as its label.
/// </summary>
public abstract class JsonFieldViewModel : ViewModelBase
{
    private readonly FieldMetadata? _meta;
    private bool _isReadOnly;

    protected JsonFieldViewModel(string jsonKey, FieldMetadata? meta)
    {
        JsonKey = jsonKey;
        _meta = meta;
        Unit = meta?.Unit ?? "";
        // Uses the protected setter, so subclasses can still force read-only afterwards, as the
        // raw field does.
        IsReadOnly = meta?.IsReadOnly ?? false;
    }

    /// <summary>The top-level member name, kept for commit, diagnostics and detail-view lookups.</summary>
    public string JsonKey { get; }

    /// <summary>The unit declared in the metadata; empty when none.</summary>
    public string Unit { get; }

    /// <summary>True for read-only keys (e.g. device-reported live measurements) and raw values.</summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        protected set
        {
            if (_isReadOnly == value) return;
            _isReadOnly = value;
            OnPropertyChanged(nameof(IsReadOnly));
        }
    }

    /// <summary>The friendly, localization-aware label for the current UI language, falling back to the JSON key.</summary>
    public string DisplayName => _meta?.FindDisplayName(FieldNameLanguage.CurrentCandidates) ?? JsonKey;

    /// <summary>The description from the metadata for the current UI language; empty for a
    /// key that has none, so a card shows nothing under its label then.</summary>
    public string Description => _meta?.FindDescription(FieldNameLanguage.CurrentCandidates) ?? "";

    /// <summary>True when <see cref="Description"/> has any text to render under the label.</summary>
    public bool HasDescription => Description.Length > 0;

    /// <summary>Re-resolves <see cref="DisplayName"/> after a UI language switch.</summary>
    public virtual void RefreshDisplayName()
    {
        // Description and HasDescription are derived from the language the same way, so they are
        // raised together with the name.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(HasDescription));
    }

    /// <summary>True when the in-progress edit is not a valid replacement; blocks save.</summary>
    public abstract bool HasError { get; }

    public abstract string ErrorMessage { get; }

    /// <summary>Writes the edit back into the DOM slot as a fresh node, leaving the rest of
    /// the document untouched. Returns true iff anything was committed.</summary>
    public abstract bool TryCommit();
}

/// <summary>
/// A bool the firmware sent as a bool: a checkbox. A bool-looking parameter the firmware
/// actually sends as 1/0 stays a number.
/// </summary>
public sealed class JsonBoolFieldViewModel : JsonFieldViewModel
{
    private readonly JsonSlot _slot;
    private readonly bool _original;
    private bool _value;

    public JsonBoolFieldViewModel(string jsonKey, JsonSlot slot, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        _slot = slot;
        // Only created for values classified as Boolean, so the node is non-null and GetValue
        // cannot fail here.
        _original = slot.Node!.GetValue<bool>();
        _value = _original;
    }

    public bool Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            OnPropertyChanged(nameof(Value));
        }
    }

    public override bool HasError => false;

    public override string ErrorMessage => "";

    public override bool TryCommit()
    {
        // Writes only when the value differs from the one loaded; toggling twice back to the start
        // leaves the document untouched.
        if (IsReadOnly || _value == _original) return false;
        _slot.Set(JsonValue.Create(_value));
        return true;
    }
}

/// <summary>A device-reported number (int or float, per the value the firmware sent),
/// edited through a <see cref="NumericValueEditor"/>; no per-key table.</summary>
public sealed class JsonNumberFieldViewModel : JsonFieldViewModel
{
    public JsonNumberFieldViewModel(string jsonKey, JsonSlot slot, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        Editor = new NumericValueEditor(slot, meta);
    }

    public NumericValueEditor Editor { get; }

    public override bool HasError => Editor.HasError;
    public override string ErrorMessage => Editor.ErrorMessage;

    public override bool TryCommit() => Editor.TryCommit();
}

/// <summary>
/// A device-reported string: a plain text box, committed as typed.
/// </summary>
public sealed class JsonStringFieldViewModel : JsonFieldViewModel
{
    private readonly JsonSlot _slot;
    private readonly string _original;
    private string _text;

    public JsonStringFieldViewModel(string jsonKey, JsonSlot slot, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        _slot = slot;
        // Only created for string values, so the node is non-null and holds a string.
        _original = slot.Node!.GetValue<string>();
        _text = _original;
    }

    public string Text
    {
        get => _text;
        set
        {
            if (string.Equals(_text, value, StringComparison.Ordinal)) return;
            _text = value;
            OnPropertyChanged(nameof(Text));
        }
    }

    public override bool HasError => false;

    public override string ErrorMessage => "";

    public override bool TryCommit()
    {
        // Ordinal comparison: an edit differing only in case or whitespace still counts as a
        // change and is written.
        if (IsReadOnly || string.Equals(_text, _original, StringComparison.Ordinal)) return false;
        _slot.Set(JsonValue.Create(_text));
        return true;
    }
}

/// <summary>
/// A device-reported IPv4 address string: a free-typing text box validated for
/// well-formedness as the user types ("X.X.X.X", four octets 0-255), so an entry that
/// would save garbage is caught - and SAVE blocked - up front.
/// </summary>
public sealed class JsonIpFieldViewModel : JsonFieldViewModel
{
    private readonly JsonSlot _slot;
    private readonly string _original;
    private string _text;
    private string _errorMessage = "";

    public JsonIpFieldViewModel(string jsonKey, JsonSlot slot, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        _slot = slot;
        _original = slot.Node!.GetValue<string>();
        _text = _original;
    }

    public string Text
    {
        get => _text;
        set
        {
            if (string.Equals(_text, value, StringComparison.Ordinal)) return;
            _text = value;
            OnPropertyChanged(nameof(Text));
            // Validation runs after the Text notification, so bindings see the new text before the
            // error state changes.
            Validate();
        }
    }

    public override string ErrorMessage => _errorMessage;

    public override bool HasError => _errorMessage.Length > 0;

    private void Validate()
    {
        // Cleared first so every call recomputes from the current text alone.
        _errorMessage = "";

        // The device-sent original is committable as-is; an edited value must be a
        // well-formed dotted-quad IPv4 host address.
        if (!string.Equals(_text, _original, StringComparison.Ordinal) && !IsValidIPv4(_text))
            _errorMessage = Res("LangResInvalidIpAddress") ?? "Invalid IP address";

        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasError));
    }

    /// <summary>Dotted-quad IPv4 check: exactly four 1-3-digit decimal octets without a
    /// leading zero, each 0-255. An empty or whitespace-only string fails.</summary>
    public static bool IsValidIPv4(string? text)
    {
        // Surrounding whitespace is ignored here, matching the trimmed value TryCommit writes.
        string value = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(value)) return false;

        var octets = value.Split('.');
        if (octets.Length != 4) return false;

        foreach (var octet in octets)
        {
            if (octet.Length is < 1 or > 3) return false;
            foreach (char character in octet)
            {
                if (character is < '0' or > '9') return false;
            }
            if (octet.Length > 1 && octet[0] == '0') return false;
            // The parse cannot fail: the octet is 1 to 3 ASCII digits, so at most 999.
            if (int.Parse(octet, CultureInfo.InvariantCulture) > byte.MaxValue) return false;
        }
        return true;
    }

    public override bool TryCommit()
    {
        if (IsReadOnly || HasError || string.Equals(_text, _original, StringComparison.Ordinal))
            return false;

        _slot.Set(JsonValue.Create(_text.Trim()));
        return true;
    }

    private static string? Res(string key)
        => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string;
}

/// <summary>
/// A device-reported array of numbers: one <see cref="NumericValueEditor"/> per element,
/// labelled from the metadata's item names. Each element commits back through its own
/// <see cref="JsonSlot"/>, preserving the element's position and neighbours.
/// </summary>
public sealed class JsonNumberArrayFieldViewModel : JsonFieldViewModel
{
    private readonly FieldMetadata? _meta;

    public ObservableCollection<NumericValueEditor> Items { get; } = new();

    public JsonNumberArrayFieldViewModel(string jsonKey, JsonArray array, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        _meta = meta;
        for (int i = 0; i < array.Count; i++)
        {
            // The factory only passes all-numeric arrays, so this check never skips anything for
            // arrays it builds; editor index i still maps to array index i.
            if (JsonDom.Classify(array[i]) is not (JsonScalarKind.Integer or JsonScalarKind.Float)) continue;
            var editor = new NumericValueEditor(JsonSlot.For(array, i), meta);
            editor.PropertyChanged += HandleItemPropertyChanged;
            Items.Add(editor);
        }
        ApplyItemLabels();

        var declaredNames = _meta?.ItemNames.Count ?? 0;
        // A count mismatch is only logged; labelling pads with empty strings and ignores surplus
        // names.
        if (declaredNames > 0 && declaredNames != Items.Count)
            Serilog.Log.Warning("ParasMeta declares {Declared} itemNames for {Key} but the device sent {Actual} element(s); extra names are ignored, missing ones leave the cell unlabelled",
                declaredNames, JsonKey, Items.Count);
    }

    /// <summary>Drives the items-header row's visibility; a number array with no item
    /// names at all simply has no header row.</summary>
    public bool HasItemNames => _meta?.ItemNames?.Count > 0;

    private void ApplyItemLabels()
    {
        // Cells beyond the declared item names stay label-less.
        for (int i = 0; i < Items.Count; i++)
            Items[i].Label = _meta?.FindItemName(i, FieldNameLanguage.CurrentCandidates) ?? "";
    }

    public override void RefreshDisplayName()
    {
        base.RefreshDisplayName();
        ApplyItemLabels();
    }

    private void HandleItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Forwards only the error properties, so a page-level error state bound to this field
        // updates as any single cell changes.
        if (e.PropertyName is nameof(NumericValueEditor.ErrorMessage) or nameof(NumericValueEditor.HasError))
        {
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    public override bool HasError => Items.Any(v => v.HasError);

    public override string ErrorMessage => Items.FirstOrDefault(v => v.HasError)?.ErrorMessage ?? "";

    public override bool TryCommit()
    {
        bool committed = false;
        // The loop does not stop at the first success; every dirty cell must commit.
        foreach (var editor in Items)
            committed |= editor.TryCommit();
        return committed;
    }
}

/// <summary>
/// A device-reported value that is neither a scalar nor a number array (object, mixed or
/// nested array): rendered for reference, never editable, never silently discarded - the
/// node stays in the document exactly as the firmware sent it.
/// </summary>
public sealed class JsonRawFieldViewModel : JsonFieldViewModel
{
    public JsonRawFieldViewModel(string jsonKey, JsonNode? token, FieldMetadata? meta)
        : base(jsonKey, meta)
    {
        // The text is taken once at build time; the node itself is never replaced, so saving keeps
        // it as sent.
        RawText = token.ToCompactString();
        IsReadOnly = true;
    }

    public string RawText { get; }

    public override bool HasError => false;

    public override string ErrorMessage => "";

    public override bool TryCommit() => false;
}
