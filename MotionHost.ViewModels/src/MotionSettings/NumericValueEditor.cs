using System;
using System.Globalization;
using System.Text.Json.Nodes;
using MotionHost.Core;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// One device-reported number, edited as a free numeric text box validated against the
/// metadata's min/max, with its label from ParasMeta.json.
///
/// A declared "integer" requires integer input and commits as an integer; a declared
/// "float" commits as a float; an undeclared value keeps the type the firmware sent it
/// as when the edit still looks integral. NaN and infinity are always refused.
/// </summary>
public sealed class NumericValueEditor : ViewModelBase
{
    private readonly JsonSlot _slot;
    private readonly bool _originalIsInteger;
    private readonly string _originalText;
    private readonly FieldValueType _declared;
    private string _text;
    private string _label = "";
    private string _errorMessage = "";

    public NumericValueEditor(JsonSlot slot, FieldMetadata? meta)
    {
        _slot = slot;
        // Recorded at build time so an undeclared field that came in as an integer can stay one on
        // commit.
        _originalIsInteger = JsonDom.Classify(slot.Node) == JsonScalarKind.Integer;
        _declared = meta?.ValueType ?? FieldValueType.Unspecified;

        MinValue = meta?.MinValue;
        MaxValue = meta?.MaxValue;
        IsReadOnly = meta?.IsReadOnly ?? false;

        // Compact text is the baseline for IsDirty; a user who retypes the value in another form,
        // such as "5.0" for 5, counts as dirty.
        _originalText = slot.Node.ToCompactString();
        _text = _originalText;
    }

    /// <summary>Inclusive lower bound from ParasMeta.json; null when none is declared.</summary>
    public double? MinValue { get; }

    /// <summary>Inclusive upper bound from ParasMeta.json; see <see cref="MinValue"/>.</summary>
    public double? MaxValue { get; }

    /// <summary>True for ParasMeta.json read-only keys (live sensor readings):
    /// the box is shown but <see cref="TryCommit"/> never writes.</summary>
    public bool IsReadOnly { get; }

    /// <summary>Per-cell name for a number-array element (the localized ParasMeta.json
    /// itemNames entry); empty for single numeric keys.</summary>
    public string Label
    {
        get => _label;
        internal set
        {
            if (string.Equals(_label, value, StringComparison.Ordinal)) return;
            _label = value;
            OnPropertyChanged(nameof(Label));
        }
    }

    /// <summary>True when ParasMeta.json declares the value an integer.</summary>
    public bool IsIntegerOnly => _declared == FieldValueType.Int;

    /// <summary>The editable text, not a numeric property: every intermediate keystroke
    /// (empty box, bare "-", partial "12.") must remain representable; validation runs
    /// live on every change.</summary>
    public string Text
    {
        get => _text;
        set
        {
            if (string.Equals(_text, value, StringComparison.Ordinal)) return;
            _text = value;
            // IsDirty depends only on the text, so it is raised on every change, before
            // validation.
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(Text));
            Validate();
        }
    }

    /// <summary>Empty string while the (trimmed) text is a valid replacement or the
    /// device-sent original; otherwise what the box shows under itself.</summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (string.Equals(_errorMessage, value, StringComparison.Ordinal)) return;
            _errorMessage = value;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsDirty => !string.Equals(_text, _originalText, StringComparison.Ordinal);

    /// <summary>Recomputes <see cref="ErrorMessage"/> from scratch on every text change.</summary>
    private void Validate()
    {
        ErrorMessage = "";

        // The original text is always accepted, even if it breaks the declared range or integer
        // type.
        if (!IsDirty)
            return; // the device's own value is committable as-is

        string value = _text?.Trim() ?? "";
        if (value.Length == 0)
        {
            ErrorMessage = Res("LangResInvalidValue") ?? "Invalid value";
            return;
        }

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || double.IsNaN(number) || double.IsInfinity(number))
        {
            ErrorMessage = Res("LangResInvalidValue") ?? "Invalid value";
            return;
        }

        // Integer-only input rejects "5.0" and "1e3" even though both parse as whole numbers.
        if (IsIntegerOnly && !LooksIntegral(value))
        {
            ErrorMessage = Res("LangResFieldMustBeInteger") ?? "This field must be an integer";
            return;
        }

        // Both bounds are inclusive; a missing bound appears in the message as double.MinValue or
        // double.MaxValue.
        if ((MinValue is { } min && number < min) || (MaxValue is { } max && number > max))
            ErrorMessage = (Res("LangResValidValueRange") ?? "Valid values should be between {0} and {1}")
                .Replace("{0}", (MinValue ?? double.MinValue).ToString("G", CultureInfo.InvariantCulture))
                .Replace("{1}", (MaxValue ?? double.MaxValue).ToString("G", CultureInfo.InvariantCulture));
    }

    /// <summary>Replaces this editor's own slot with the committed number: as an integer
    /// when declared so (or, undeclared, when both the original and the edit are integral),
    /// otherwise as a double.</summary>
    public bool TryCommit()
    {
        if (IsReadOnly || !IsDirty || HasError) return false;

        string value = _text?.Trim() ?? "";
        // Example without declaration: original 5, edit "7" stays an integer; edit "7.5" becomes a
        // double; original 5.0 with edit "7" is written as a double.
        bool commitAsInteger =
            _declared == FieldValueType.Int ||
            (_declared != FieldValueType.Float && LooksIntegral(value) && _originalIsInteger);
        if (commitAsInteger)
        {
            // A declared integer beyond the long range passes validation but fails here, so
            // nothing is written.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
                return false;
            _slot.Set(JsonDom.Number(integer));
            return true;
        }

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            return false;
        _slot.Set(JsonDom.Number(number));
        return true;
    }

    private static bool LooksIntegral(string text)
        => text.IndexOfAny(['.', 'e', 'E']) < 0
           && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

    private static string? Res(string key)
        => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string;
}
