/*
 * Reads and writes PLC variables on a TwinCAT controller over ADS and presents them as an editable
 * tree. TwinCatSettings connects to an AMS address built from IPAddress, loads every symbol, reads
 * each value into a SymbolModel and recurses into sub-symbols. A static table matched by name
 * supplies read-only flags and allowed ranges. SymbolModel raises change notifications for the
 * tree, validates NewValue against its type and range, and exposes CanWrite, which WriteSymbol
 * checks before writing a value and reading it back.
 */
using MessageBox.Shared;
using MotionHost.Core;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace MotionHost.Modules.TwinCAT.ViewModels;

public class TwinCatSettings
{
    public string IPAddress { get; set; } = "";
    /// <summary>
    /// One client serves every call; ReadValue and WriteSymbol do not connect on their own and rely
    /// on a session opened by Read or WriteSymbols.
    /// </summary>
    AdsClient AdsClient { get; set; } = new();
    ObservableCollection<SymbolModel> Symbols { get; set; } = [];
    /// <summary>
    /// Limits and read-only flags keyed by name, compared case-insensitively with each symbol's
    /// instance name at any depth of the tree. maxAngVel appears twice, and FirstOrDefault takes
    /// the earlier entry, 1 to 100. Entries that only set IsReadonly keep both limits at 0.
    /// </summary>
    static readonly List<SymbolProperty> SymbolPropertyList = new()
    {
        new SymbolProperty() { Name = "stroke", IsReadonly = true},
        new SymbolProperty() { Name = "zeroLength", IsReadonly = true},
        new SymbolProperty() { Name = "motorRatedTorque", IsReadonly = true},
        new SymbolProperty() { Name = "gearRatio", IsReadonly = true},
        new SymbolProperty() { Name = "screwPitch", IsReadonly = true},
        new SymbolProperty() { Name = "baseLongSide", IsReadonly = true},
        new SymbolProperty() { Name = "baseShortSide", IsReadonly = true},
        new SymbolProperty() { Name = "motionLongSide", IsReadonly = true},
        new SymbolProperty() { Name = "motionShortSide", IsReadonly = true},
        new SymbolProperty() { Name = "SN", IsReadonly = true},
        new SymbolProperty() { Name = "version", IsReadonly = true},
        new SymbolProperty() { Name = "maxPitch", MinValue = 0f, MaxValue = 40f},
        new SymbolProperty() { Name = "maxRoll", MinValue = 0f, MaxValue = 40f},
        new SymbolProperty() { Name = "maxYaw", MinValue = 0f, MaxValue = 40f},
        new SymbolProperty() { Name = "maxSway", MinValue = 0f, MaxValue = 1000f},
        new SymbolProperty() { Name = "maxSurge", MinValue = 0f, MaxValue = 1000f},
        new SymbolProperty() { Name = "maxHeave", MinValue = 0f, MaxValue = 1000f},
        new SymbolProperty() { Name = "KpPos", MinValue = 1f, MaxValue = 10f},
        new SymbolProperty() { Name = "KpVel", MinValue = 10f, MaxValue = 100f},
        new SymbolProperty() { Name = "KpFeedforward", MinValue = 10f, MaxValue = 100f},
        new SymbolProperty() { Name = "maxAngVel", MinValue = 1f, MaxValue = 100f},
        new SymbolProperty() { Name = "maxAngAcc", MinValue = 10f, MaxValue = 300f},
        new SymbolProperty() { Name = "maxLinearVel", MinValue = 10f, MaxValue = 1000f},
        new SymbolProperty() { Name = "maxLinearAcc", MinValue = 100f, MaxValue = 9800f},
        new SymbolProperty() { Name = "homeOffset", MinValue = 0f, MaxValue = 20f},
        new SymbolProperty() { Name = "kp_acc_x", MinValue = 0f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_acc_y", MinValue = 0f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_acc_z", MinValue = 0f, MaxValue = 10f},
        new SymbolProperty() { Name = "hp_damp_acc", MinValue = 0.1f, MaxValue = 10f},
        new SymbolProperty() { Name = "hp_cutoff_acc", MinValue = 1f, MaxValue = 10f},
        new SymbolProperty() { Name = "lp_damp_acc", MinValue = 0.1f, MaxValue = 10f},
        new SymbolProperty() { Name = "lp_cutoff_acc", MinValue = 0.1f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_tilt", MinValue = 0.1f, MaxValue = 10f},
        new SymbolProperty() { Name = "maxAngVel", MinValue = 3f, MaxValue = 30f},
        new SymbolProperty() { Name = "hp_damp_angVel", MinValue = 0.1f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_ang_x", MinValue = 0f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_ang_y", MinValue = 0f, MaxValue = 10f},
        new SymbolProperty() { Name = "kp_ang_z", MinValue = 0f, MaxValue = 10f}
    };
    public void Connect()
    {
        if (AdsClient.IsConnected)
        {
            AdsClient.Disconnect();
        }
        // The AMS NetId is the controller IP with ".1.1" appended, so a four-part IP becomes the
        // six-part NetId that ADS uses.
        AdsClient.Connect(new AmsAddress(IPAddress + ".1.1", 350));
    }
    public ObservableCollection<SymbolModel> Read()
    {
        Connect();

        IAdsSymbolLoader symbolLoader = (IAdsSymbolLoader)SymbolLoaderFactory.Create(AdsClient, SymbolLoaderSettings.Default);

        // ↓ すべてのシンボルを取得できます。
        Symbols = new(ReadSymbols(symbolLoader.Symbols));

        // ReadSymbols is a lazy iterator; building the collection above enumerates it fully, so
        // every value read happens before this disconnect.
        AdsClient.Disconnect();
        return Symbols;
    }
    /// <summary>
    /// Walks the symbol tree depth first: each IAdsSymbol is read, matched against
    /// SymbolPropertyList and given its children by recursion before it is yielded, so a parent
    /// comes out with its sub-symbols attached. Symbols that are not IAdsSymbol are dropped along
    /// with their whole subtree.
    /// </summary>
    IEnumerable<SymbolModel> ReadSymbols(IEnumerable<ISymbol> symbols)
    {
        foreach (ISymbol symbol in symbols)
        {
            if (symbol is IAdsSymbol adsSymbol)
            {
                bool success = false;
                object? value = null;
                // A failed read does not stop the walk: the error goes to debug output and the
                // model is still yielded with a null Value and IsValueLoaded false, so
                // TreeItemTitle shows only the name.
                try
                {
                    value = AdsClient.ReadValue(adsSymbol);
                    success = true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                }
                var symbolProperty = SymbolPropertyList.FirstOrDefault(v => string.Equals(v.Name, symbol.InstanceName, StringComparison.OrdinalIgnoreCase));
                // DataTypeId is set here, before any NewValue is typed, because VerifyNewValue
                // picks its parsing rule from it.
                var symbolModel = new SymbolModel(adsSymbol)
                {
                    Name = symbol.InstanceName,
                    Value = value,
                    TypeName = symbol.TypeName,
                    DataTypeId = adsSymbol.DataTypeId,
                    IsValueLoaded = success
                };
                // Without a table entry the model keeps its constructor bounds, which start
                // inverted (minimum float.MaxValue, maximum float.MinValue), so VerifyNewValue
                // rejects ordinary REAL32 and UINT32 entries for it.
                if (symbolProperty != null)
                {
                    symbolModel.IsReadonly = symbolProperty.IsReadonly;
                    symbolModel.MaxValue = symbolProperty.MaxValue;
                    symbolModel.MinValue = symbolProperty.MinValue;
                }
                foreach (var subSymbol in ReadSymbols(symbol.SubSymbols))
                {
                    symbolModel.SubSymbols.Add(subSymbol);
                }
                yield return symbolModel;
            }
        }
    }
    /// <summary>
    /// Re-reads one symbol over the current session and stores the result as ReadSymbols does: null
    /// Value and IsValueLoaded false when the read throws.
    /// </summary>
    public void ReadValue(SymbolModel symbolModel)
    {
        bool success = false;
        object? value = null;
        try
        {
            value = AdsClient.ReadValue(symbolModel.Symbol);
            success = true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
        }
        symbolModel.Value = value;
        symbolModel.IsValueLoaded = success;
    }
    /// <summary>
    /// Writes each model and then its sub-symbols, depth first. Connect runs at the start of every
    /// call, including the recursive call made for each model's possibly empty SubSymbols, so the
    /// session is reopened once per model and left open on return.
    /// </summary>
    public void WriteSymbols(IEnumerable<SymbolModel> symbolModels)
    {
        Connect();
        foreach (var symbolModel in symbolModels)
        {
            WriteSymbol(symbolModel);
            WriteSymbols(symbolModel.SubSymbols);
        }
    }
    public void WriteSymbol(SymbolModel symbolModel)
    {
        // A blank NewValue means the entry was not edited, so nothing is written for it. Read-only
        // entries and entries with a validation error are not written either.
        if (!symbolModel.CanWrite)
        {
            return;
        }
        // The entered text is written as a string; the symbol is then read back so Value shows
        // what the controller holds. An exception from the write is not caught here and stops
        // WriteSymbols at this symbol.
        AdsClient.WriteValue<string>(symbolModel.Symbol, symbolModel.NewValue);
        ReadValue(symbolModel);
    }
}
/// <summary>
/// Tree node for one ADS symbol: the last read value, the pending NewValue with its validation
/// message, and limits copied from the settings table. Derived properties such as TreeItemTitle,
/// TypeNameAndId and CanWrite are raised from the setters of the values they depend on.
/// </summary>
public class SymbolModel : ViewModelBase
{
    public SymbolModel(IAdsSymbol symbol)
    {
        _symbol = symbol;
        _name = string.Empty;
        _typeName = string.Empty;
        _newValue = string.Empty;
        _newValueErrorMessage = "";
        _maxValue = float.MinValue;
        _minValue = float.MaxValue;
        _subSymbols = [];
    }

    /// <summary>
    /// Looks up a localized string, falling back to the key itself when no provider is set or the
    /// result is not a string.
    /// </summary>
    static string L(string key) => (ResourcesProvider.GetResource?.Invoke(key) as string) ?? key;
    public IAdsSymbol Symbol
    {
        get => _symbol;
        set
        {
            if (object.Equals(_symbol, value))
            {
                return;
            }
            _symbol = value;
            OnPropertyChanged(nameof(Symbol));
        }
    }
    public string Name
    {
        get => _name;
        set
        {
            if (string.Equals(_name, value, StringComparison.Ordinal))
            {
                return;
            }
            _name = value;
            OnPropertyChanged(nameof(TreeItemTitle));
            OnPropertyChanged(nameof(Name));
        }
    }

    public object? Value
    {
        get => _value;
        set
        {
            if (object.Equals(_value, value))
            {
                return;
            }
            _value = value;
            OnPropertyChanged(nameof(TreeItemTitle));
            OnPropertyChanged(nameof(Value));
        }
    }

    public string TypeName
    {
        get => _typeName;
        set
        {
            if (string.Equals(_typeName, value, StringComparison.Ordinal))
            {
                return;
            }
            _typeName = value;
            OnPropertyChanged(nameof(TypeNameAndId));
            OnPropertyChanged(nameof(TypeName));
        }
    }

    public AdsDataTypeId DataTypeId
    {
        get => _dataTypeId;
        set
        {
            if (_dataTypeId == value)
            {
                return;
            }
            _dataTypeId = value;
            OnPropertyChanged(nameof(TypeNameAndId));
            OnPropertyChanged(nameof(DataTypeId));
        }
    }

    public string NewValue
    {
        get => _newValue;
        set
        {
            if (string.Equals(_newValue, value, StringComparison.Ordinal))
            {
                return;
            }
            _newValue = value;
            OnPropertyChanged(nameof(CanWrite));
            OnPropertyChanged(nameof(NewValue));
            // Validation runs after the new text is stored because VerifyNewValue reads NewValue;
            // its setting of NewValueErrorMessage raises CanWrite again with the final result.
            VerifyNewValue();
        }
    }
    /// <summary>
    /// Writing needs all three: not read-only, non-blank text and no validation error. For a UINT32
    /// symbol limited to 1 to 10, "12" fails the range check and CanWrite becomes false.
    /// </summary>
    public bool CanWrite => !IsReadonly && !string.IsNullOrWhiteSpace(NewValue) && string.IsNullOrWhiteSpace(NewValueErrorMessage);
    public string NewValueErrorMessage
    {
        get => _newValueErrorMessage;
        set
        {
            if (string.Equals(_newValueErrorMessage, value, StringComparison.Ordinal))
            {
                return;
            }
            _newValueErrorMessage = value;
            OnPropertyChanged(nameof(CanWrite));
            OnPropertyChanged(nameof(NewValueErrorMessage));
        }
    }
    public bool IsValueLoaded
    {
        get => _isValueLoaded;
        set
        {
            if (_isValueLoaded == value)
            {
                return;
            }
            _isValueLoaded = value;
            OnPropertyChanged(nameof(TreeItemTitle));
            OnPropertyChanged(nameof(IsValueLoaded));
        }
    }
    public bool IsReadonly
    {
        get => _isReadonly;
        set
        {
            if (_isReadonly == value)
            {
                return;
            }
            _isReadonly = value;
            OnPropertyChanged(nameof(CanWrite));
            OnPropertyChanged(nameof(IsReadonly));
        }
    }
    public float MaxValue
    {
        get => _maxValue;
        set
        {
            if (_maxValue == value)
            {
                return;
            }
            _maxValue = value;
            OnPropertyChanged(nameof(MaxValue));
        }
    }
    public float MinValue
    {
        get => _minValue;
        set
        {
            if (_minValue == value)
            {
                return;
            }
            _minValue = value;
            OnPropertyChanged(nameof(MinValue));
        }
    }
    void VerifyNewValue()
    {
        // Clearing first lets a corrected value stop blocking CanWrite. Data types other than
        // REAL32 and UINT32 get no check at all.
        NewValueErrorMessage = "";
        if (DataTypeId == AdsDataTypeId.ADST_REAL32)
        {
            if (!float.TryParse(NewValue, out var newValueFloat))
            {
                NewValueErrorMessage = L("LangResInvalidValue");
                return;
            }
            // Example: for maxPitch (0 to 40), "45" yields the range message with {0} and {1}
            // replaced by "0.00" and "40.00".
            if (newValueFloat < MinValue || newValueFloat > MaxValue)
            {
                NewValueErrorMessage = L("LangResValidValueRange").Replace("{0}", MinValue.ToString("F2", CultureInfo.InvariantCulture)).Replace("{1}", MaxValue.ToString("F2", CultureInfo.InvariantCulture));
                return;
            }
        }
        else if (DataTypeId == AdsDataTypeId.ADST_UINT32)
        {
            if (!uint.TryParse(NewValue, out var newValueUInt))
            {
                NewValueErrorMessage = L("LangResInvalidValue");
                return;
            }
            // The parsed uint is converted to float for the comparison; with limits 1 to 10, "0"
            // is out of range and "5" passes.
            if (newValueUInt < MinValue || newValueUInt > MaxValue)
            {
                NewValueErrorMessage = L("LangResValidValueRange").Replace("{0}", MinValue.ToString("F2", CultureInfo.InvariantCulture)).Replace("{1}", MaxValue.ToString("F2", CultureInfo.InvariantCulture));
            }
        }
    }
    public string TypeNameAndId => $"{TypeName}({DataTypeId})";
    /// <summary>
    /// The " = value" suffix appears only after a read succeeded, so a failed read leaves just the
    /// name.
    /// </summary>
    public string TreeItemTitle => IsValueLoaded ? $"{Name} = {Value}" : Name;
    public ObservableCollection<SymbolModel> SubSymbols
    {
        get => _subSymbols;
        set
        {
            if (object.Equals(_subSymbols, value))
            {
                return;
            }
            _subSymbols = value;
            OnPropertyChanged(nameof(SubSymbols));
        }
    }
    IAdsSymbol _symbol;
    string _name;
    object? _value;
    string _typeName;
    AdsDataTypeId _dataTypeId;
    string _newValue;
    string _newValueErrorMessage;
    bool _isValueLoaded;
    bool _isReadonly;
    float _maxValue;
    float _minValue;
    ObservableCollection<SymbolModel> _subSymbols;
}

/// <summary>
/// One table row: either a read-only flag or an inclusive range from MinValue to MaxValue that
/// VerifyNewValue enforces.
/// </summary>
class SymbolProperty
{
    public string Name { get; set; } = "";
    public bool IsReadonly { get; set; }
    public float MaxValue { get; set; }
    public float MinValue { get; set; }
}
