using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models;

/// <summary>
/// Definition of one data element. It mixes persisted spec data with UI state marked JsonIgnore.
/// Only some setters raise PropertyChanged.
/// </summary>
public class FieldDefinition : INotifyPropertyChanged
{
    [JsonPropertyName("fieldNumber")]
    public int FieldNumber { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("dataType")]
    public DataType DataType { get; set; }

    [JsonPropertyName("maxLength")]
    public int MaxLength { get; set; }

    [JsonPropertyName("encoding")]
    public FieldEncoding Encoding { get; set; }

    [JsonPropertyName("lengthEncoding")]
    public LengthEncoding LengthEncoding { get; set; }

    [JsonPropertyName("presence")]
    public FieldPresence Presence { get; set; }

    private bool _allowDE;
    private string _value = string.Empty;
    private GenerationMethod _generateMethod;
    private CardDataItem _cardDataItem;
    private int _copyFromField;

    /// <summary>
    /// JsonPropertyName overrides the camelCase policy, so saved spec JSON uses this exact key.
    /// Reads are case-insensitive.
    /// </summary>
    [JsonPropertyName("GenerateMethod")]
    public GenerationMethod GenerateMethod
    {
        get => _generateMethod;
        set
        {
            // GenerationLabel is derived from this property, CardDataItem and CopyFromField, so
            // each of their setters also raises it.
            if (_generateMethod == value) return;
            _generateMethod = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GenerationLabel));
        }
    }

    /// <summary>
    /// Not serialized. After a profile reloads, this resets to its default, and so does
    /// CopyFromField.
    /// </summary>
    [JsonIgnore]
    public CardDataItem CardDataItem
    {
        get => _cardDataItem;
        set
        {
            if (_cardDataItem == value) return;
            _cardDataItem = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GenerationLabel));
        }
    }

    /// <summary>DE number to copy from (for Copy generation method).</summary>
    [JsonIgnore]
    public int CopyFromField
    {
        get => _copyFromField;
        set
        {
            if (_copyFromField == value) return;
            _copyFromField = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GenerationLabel));
        }
    }

    [JsonIgnore]
    public string GenerationLabel
    {
        get
        {
            // A specific card item takes priority over the generic "Card Data" label.
            if (GenerateMethod == GenerationMethod.CardData && CardDataItem != CardDataItem.Automatic)
                return "Card: " + CardDataCatalog.Label(CardDataItem);
            return GenerateMethod switch
            {
                GenerationMethod.CardData => "Card Data",
                GenerationMethod.Echo => "Echo from request",
                GenerationMethod.Copy => CopyFromField > 0 ? $"Copy: DE-{CopyFromField}" : "Copy from request",
                _ => GenerateMethod.ToString()
            };
        }
    }

    /// <summary>Generation methods offered for a field.</summary>
    [JsonIgnore]
    public IReadOnlyList<GenerationMethod> GenerateMethods { get; } = new[]
    {
        GenerationMethod.Auto,
        GenerationMethod.Static,
        GenerationMethod.CardData
    };

    [JsonIgnore]
    public bool CanGenerate => true;

    /// <summary>
    /// Wrapper envelope tag for composite BINARY fields (empty when there is none).
    /// </summary>
    [JsonPropertyName("wrapperTag")]
    public string WrapperTag { get; set; } = string.Empty;

    /// <summary>
    /// How sub-fields are packed: TLV (nested tags) or concatenated.
    /// Inferred from encoding/name when not explicitly set.
    /// </summary>
    [JsonPropertyName("composition")]
    public SubFieldComposition Composition { get; set; }

    /// <summary>
    /// Auto resolves through IsTlv. For example, a BINARY field, or one named "ICC Data", becomes
    /// Tlv. Anything else becomes Concat.
    /// </summary>
    [JsonIgnore]
    public SubFieldComposition EffectiveComposition =>
        Composition == SubFieldComposition.Auto
            ? (IsTlv ? SubFieldComposition.Tlv : SubFieldComposition.Concat)
            : Composition;

    /// <summary>Sub-fields for composite/parent fields (BINARY TLV or display-only tree nodes).</summary>
    [JsonPropertyName("subFields")]
    public List<IsoSubField> SubFields { get; set; } = new();

    /// <summary>True for DE 1–64, the range covered by the primary bitmap.</summary>
    [JsonPropertyName("isPrimary")]
    public bool IsPrimary => FieldNumber is >= 1 and <= 64;

    /// <summary>
    /// Infers whether a field definition contains TLV sub-fields based on the field name or encoding.
    /// </summary>
    public static bool InferTlv(FieldEncoding encoding, string name)
    {
        // Any BINARY field counts as TLV whatever its name. Name matches are case-insensitive
        // substrings, and a null name counts as empty.
        return encoding == FieldEncoding.BINARY ||
               (name ?? string.Empty).Contains("EMV", StringComparison.OrdinalIgnoreCase) ||
               (name ?? string.Empty).Contains("ICC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Indicates whether this field is a TLV composite (binary/EMV/ICC), inferred from encoding/name.
    /// </summary>
    [JsonIgnore]
    public bool IsTlv => InferTlv(Encoding, Name);

    /// <summary>
    /// Raw value. For parent fields it is composed from the sub-fields and cannot be set.
    /// </summary>
    [JsonIgnore]
    public string Value
    {
        // A parent's value is recomposed on every read and never cached. Editing sub-fields raises
        // no Value change here.
        get => IsParentField ? SubFieldComposer.Compose(this) : _value;
        set
        {
            // Writes to a parent field are dropped without notification.
            if (IsParentField)
                return;

            if (_value == value) return;
            _value = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Whether the DE is enabled; disabled rows are dimmed.</summary>
    [JsonIgnore]
    public bool AllowDE
    {
        get => _allowDE;
        set
        {
            if (_allowDE == value) return;
            _allowDE = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RowOpacity));
        }
    }

    // ----- Tree / display properties (not serialized) -----

    /// <summary>Depth in the tree (0 = top level).</summary>
    [JsonIgnore]
    public int Level { get; set; } = 0;

    /// <summary>True when this field has sub-fields.</summary>
    [JsonIgnore]
    public bool IsParentField => SubFields.Count > 0;

    /// <summary>0.4 when AllowDE is false, 1.0 otherwise. Used for row styling.</summary>
    [JsonIgnore]
    public double RowOpacity => AllowDE ? 1.0 : 0.4;

    /// <summary>Display name with indentation prefix based on Level.</summary>
    [JsonIgnore]
    public string DisplayName => Level <= 0 ? Name : "  └─ " + Name;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// It is public, so callers can raise change notifications, such as for Value after sub-field
    /// edits, that this class does not raise itself.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
