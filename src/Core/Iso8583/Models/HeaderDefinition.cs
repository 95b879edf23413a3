using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models;

/// <summary>
/// Protocol header row. Its display members share FieldDefinition's names but hold fixed values:
/// Level 0, no children, Mandatory.
/// </summary>
public class HeaderDefinition : INotifyPropertyChanged
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("length")]
    public int Length { get; set; }

    [JsonPropertyName("encoding")]
    public FieldEncoding Encoding { get; set; }

    /// <summary>
    /// Not serialized, so it is zero after loading unless the caller assigns it.
    /// </summary>
    [JsonIgnore]
    public int FieldNumber { get; set; }
    private string _value = string.Empty;
    [JsonIgnore]
    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            OnPropertyChanged();
        }
    }

    /// <summary>How the protocol header value is produced.</summary>
    [JsonIgnore]
    public GenerationMethod GenerateMethod { get; set; } = GenerationMethod.Static;

    /// <summary>
    /// Generation methods offered for a header.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<GenerationMethod> GenerateMethods { get; } = new[]
    {
        GenerationMethod.Auto,
        GenerationMethod.Static,
        GenerationMethod.CardData,
        GenerationMethod.Echo
    };

    private bool _allowDE;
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
    [JsonIgnore]
    public string DataType => Encoding.ToString();
    [JsonIgnore]
    public int MaxLength => Length;
    [JsonIgnore]
    public string Description => "Header";
    [JsonIgnore]
    public string Presence => "Mandatory";

    [JsonIgnore]
    public int Level
    {
        get => 0;
    }
    [JsonIgnore]
    public bool IsParentField
    {
        get => false;
    }
    [JsonIgnore]
    public bool CanGenerate
    {
        // False even though GenerateMethods lists four options.
        get => false;
    }
    [JsonIgnore]
    public string GenerationLabel
    {
        get => GenerateMethod.ToString();
    }
    [JsonIgnore]
    public double RowOpacity => AllowDE ? 1.0 : 0.4;
    [JsonIgnore]
    public string DisplayName => "[HDR] " + Name;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Private, unlike FieldDefinition's, so only this class can raise notifications.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
