using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models;

/// <summary>
/// One node in a tree of sub-fields under a message field; parent links are not serialized, so they
/// must be set again after loading before inherited composition, level or notifications work.
/// </summary>
public class IsoSubField : INotifyPropertyChanged
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("format")]
    public string Format { get; set; } = string.Empty;

    [JsonPropertyName("length")]
    public int Length { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonIgnore]
    public FieldDefinition? ParentField { get; set; }

    [JsonIgnore]
    public IsoSubField? ParentSubField { get; set; }

    /// <summary>
    /// How this level concatenates its child sub-fields (see <see cref="SubFieldComposition"/>).
    /// </summary>
    [JsonPropertyName("composition")]
    public SubFieldComposition Composition { get; set; }

    /// <summary>
    /// The composition actually in effect: <see cref="Composition"/> if this level sets one,
    /// otherwise inherited from the parent sub-field or, at the top level, the parent field.
    /// </summary>
    [JsonIgnore]
    public SubFieldComposition EffectiveComposition =>
        Composition != SubFieldComposition.Auto ? Composition : InheritedComposition;

    private SubFieldComposition InheritedComposition
    {
        get
        {
            // A top-level sub-field falls back to the parent field's composition, and Concat when
            // it has no parent at all.
            var raw = ParentSubField != null
                ? ParentSubField.EffectiveComposition
                : ParentField?.EffectiveComposition ?? SubFieldComposition.Concat;
            // The composer decides what a child inherits from the raw parent value, so a child may
            // not simply copy its parent's composition.
            return Engine.SubFieldComposer.InheritedFor(raw);
        }
    }

    [JsonPropertyName("role")]
    public SubFieldRole Role { get; set; }

    private string _value = string.Empty;

    /// <summary>
    /// The value as the grid sees it. A parent sub-field's own value is derived from its
    /// children; nothing is stored on it directly.
    /// </summary>
    [JsonIgnore]
    public string Value
    {
        // A sub-field with children has no stored value; it is recomposed from the children on
        // every read.
        get => IsParentField
            ? Engine.SubFieldComposer.Compose(this, InheritedComposition)
            : _value;
        set
        {
            // Derived, not stored: there is no backing value and no thing to notify. Otherwise
            // the grid's Value column edit would write once and the getter would discard it.
            if (IsParentField || _value == value) return;
            _value = value;
            OnPropertyChanged();
            NotifyParents();   // a child's edit re-derives the compiled result it is part of
        }
    }

    /// <summary>
    /// Walks up the whole chain so every ancestor's derived value raises a change, then notifies
    /// the owning field.
    /// </summary>
    private void NotifyParents()
    {
        if (ParentSubField != null)
        {
            ParentSubField.OnPropertyChanged(nameof(Value));
            ParentSubField.NotifyParents();
        }
        // Every level notifies its own field, so the field hears one change per level; handlers
        // should tolerate repeats.
        ParentField?.OnPropertyChanged(nameof(Value));
    }

    [JsonIgnore]
    public int FieldNumber => ParentField?.FieldNumber ?? 0;

    [JsonIgnore]
    public string DataType => string.IsNullOrWhiteSpace(Format) ? "AN" : Format;

    [JsonIgnore]
    public int MaxLength => Length;

    [JsonIgnore]
    public string Description => $"Subfield (Order: {Order})";

    /// <summary>
    /// Top-level sub-fields are level 1, so display indentation starts at four spaces, not zero.
    /// </summary>
    [JsonIgnore]
    public int Level => ParentSubField != null ? ParentSubField.Level + 1 : 1;

    [JsonIgnore]
    public bool AllowDE
    {
        get => _allowDE;
        set
        {
            if (_allowDE != value)
            {
                _allowDE = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RowOpacity));
                // The field's composed value depends on which sub-fields are enabled, so toggling
                // must refresh it.
                ParentField?.OnPropertyChanged(nameof(Value));
            }
        }
    }

    /// <summary>
    /// Sub-fields start enabled, so a newly loaded or created one takes part in the field value.
    /// </summary>
    private bool _allowDE = true;

    [JsonIgnore]
    public bool IsParentField => SubFields.Count > 0;

    [JsonIgnore]
    public bool CanGenerate => true;

    /// <summary>
    /// What the engine does with this sub-field.
    /// </summary>
    [JsonPropertyName("generateMethod")]
    public GenerationMethod GenerateMethod
    {
        get => _generateMethod;
        set
        {
            if (_generateMethod == value) return;
            _generateMethod = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GenerationLabel));
        }
    }

    private GenerationMethod _generateMethod = GenerationMethod.Static;

    /// <summary>
    /// Copy is absent from this list, so the grid cannot offer it even though the label handles it.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<GenerationMethod> GenerateMethods { get; } =
    [
        GenerationMethod.Auto, GenerationMethod.Static, GenerationMethod.CardData, GenerationMethod.Echo
    ];

    /// <summary>The field number a Copy takes its value from. Ignored unless Copy.</summary>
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

    private int _copyFromField;

    [JsonIgnore]
    public string GenerationLabel => GenerateMethod switch
    {
        GenerationMethod.CardData => "Card Data",
        GenerationMethod.Echo => "Echo",
        GenerationMethod.Copy => CopyFromField > 0 ? $"Copy: DE-{CopyFromField}" : "Copy",
        _ => GenerateMethod.ToString()
    };

    [JsonPropertyName("wrapperTag")]
    public string WrapperTag { get; set; } = string.Empty;

    [JsonPropertyName("subFields")]
    public List<IsoSubField> SubFields { get; set; } = new();

    /// <summary>
    /// Only the direct parent sub-field and the field are checked, so a grandchild stays fully
    /// opaque under a disabled grandparent.
    /// </summary>
    [JsonIgnore]
    public double RowOpacity => AllowDE && (ParentSubField?.AllowDE ?? true) && (ParentField?.AllowDE ?? true)
        ? 1.0 : 0.4;

    /// <summary>
    /// Name indented by nesting depth so children read as children in the config grid.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => new string(' ', Level * 4) + "└─ " + Name;

    public IsoSubField() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
