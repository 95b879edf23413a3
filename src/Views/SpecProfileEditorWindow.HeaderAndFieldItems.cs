/*
 * Two bindable editor models, one for a header entry and one for a field definition. Each property
 * setter stores the new value and then raises PropertyChanged so bound controls refresh. Setters
 * don't compare old and new values, so assigning the same value still notifies. FieldItem also
 * exposes a computed CompositionResolved label that depends on four other properties. Each of
 * those four setters raises a change for that label as well. The Options arrays list every value
 * of their enum, to serve as choice lists.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using GalmeVik.Core.Iso8583;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views;

/// <summary>
/// Represents a header item with name, encoding, and length.
/// </summary>
public class HeaderItem : INotifyPropertyChanged
{
    private string _name = "";
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(nameof(Name)); }
    }

    private FieldEncoding _encoding;
    public FieldEncoding Encoding
    {
        get => _encoding;
        set { _encoding = value; OnPropertyChanged(nameof(Encoding)); }
    }

    /// <summary>
    /// Each item builds its own array of every FieldEncoding value once, and the getter returns
    /// that same array afterwards.
    /// </summary>
    public FieldEncoding[] FieldEncodingOptions { get; } = Enum.GetValues<FieldEncoding>();

    private int _length;
    public int Length
    {
        get => _length;
        set { _length = value; OnPropertyChanged(nameof(Length)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When the argument is omitted, CallerMemberName supplies the calling member's name; the
    /// setters pass nameof explicitly. With no subscribers the null-conditional invoke does
    /// nothing.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Represents a field definition being edited in the profile editor.
/// Maps directly to FieldDefinition but with presenters for easier binding.
/// </summary>
public class FieldItem : INotifyPropertyChanged
{
    private int _fieldNumber;
    private string _name = "";
    /// <summary>
    /// DataType starts at AN, while the other enum fields start at their enum's default value.
    /// </summary>
    private DataType _dataType = DataType.AN;
    private int _maxLength;
    private FieldEncoding _encoding;
    private LengthEncoding _lengthEncoding;
    private FieldPresence _presence;
    private string _description = "";
    private int _subFieldsCount;
    private SubFieldComposition _composition;

    /// <summary>
    /// Whether this field uses TLV tag+length+value sub-fields or concatenated raw data.
    /// </summary>
    public SubFieldComposition Composition
    {
        get => _composition;
        // Changing Composition decides whether CompositionResolved shows an inferred value or
        // stays empty, so both notifications are raised.
        set { _composition = value; OnPropertyChanged(nameof(Composition)); OnPropertyChanged(nameof(CompositionResolved)); }
    }

    private string _wrapperTag = "";
    /// <summary>
    /// Optional TLV tag that must precede this field on the wire.
    /// </summary>
    public string WrapperTag
    {
        get => _wrapperTag;
        set { _wrapperTag = value; OnPropertyChanged(nameof(WrapperTag)); }
    }

    /// <summary>
    /// Resolved composition display: Tlv or Concat when inferred from encoding/name,
    /// empty for leaf fields or an explicitly chosen composition.
    /// </summary>
    public string CompositionResolved
    {
        get
        {
            // With no sub-fields there is nothing to compose, so the label is blank regardless of
            // encoding or name.
            if (_subFieldsCount == 0) return "";
            // A non-default Composition is an explicit choice, so there is nothing to infer and
            // the label stays empty.
            if (Composition != default(SubFieldComposition))
                return "";
            // Only reached with sub-fields and the default Composition. For example,
            // SubFieldsCount 3 yields "Tlv" if InferTlv accepts the current encoding and name, and
            // "Concat" otherwise.
            return FieldDefinition.InferTlv(_encoding, _name) ? "Tlv" : "Concat";
        }
    }

    public int FieldNumber
    {
        get => _fieldNumber;
        set { _fieldNumber = value; OnPropertyChanged(nameof(FieldNumber)); }
    }

    public string Name
    {
        get => _name;
        // Name is one of InferTlv's inputs, so renaming can flip the resolved composition.
        set { _name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(CompositionResolved)); }
    }

    public DataType DataType
    {
        get => _dataType;
        set { _dataType = value; OnPropertyChanged(nameof(DataType)); }
    }

    public DataType[] DataTypeOptions { get; } = Enum.GetValues<DataType>();

    public int MaxLength
    {
        get => _maxLength;
        set { _maxLength = value; OnPropertyChanged(nameof(MaxLength)); }
    }

    public FieldEncoding Encoding
    {
        get => _encoding;
        // Encoding also feeds InferTlv, so CompositionResolved must be re-read when it changes.
        set { _encoding = value; OnPropertyChanged(nameof(Encoding)); OnPropertyChanged(nameof(CompositionResolved)); }
    }

    public FieldEncoding[] FieldEncodingOptions { get; } = Enum.GetValues<FieldEncoding>();

    public LengthEncoding LengthEncoding
    {
        get => _lengthEncoding;
        set { _lengthEncoding = value; OnPropertyChanged(nameof(LengthEncoding)); }
    }

    public LengthEncoding[] LengthEncodingOptions { get; } = Enum.GetValues<LengthEncoding>();

    public FieldPresence Presence
    {
        get => _presence;
        set { _presence = value; OnPropertyChanged(nameof(Presence)); }
    }

    public FieldPresence[] FieldPresenceOptions { get; } = Enum.GetValues<FieldPresence>();

    public string Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(nameof(Description)); }
    }

    public int SubFieldsCount
    {
        get => _subFieldsCount;
        // SubFieldsCount decides whether CompositionResolved is empty, so it raises that too.
        set { _subFieldsCount = value; OnPropertyChanged(nameof(SubFieldsCount)); OnPropertyChanged(nameof(CompositionResolved)); }
    }

    /// <summary>
    /// These are all SubFieldComposition values, including the default one, which means "infer from
    /// encoding and name" for CompositionResolved.
    /// </summary>
    public SubFieldComposition[] CompositionOptions { get; } = Enum.GetValues<SubFieldComposition>();

    public FieldDefinition OriginalField { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
