/*
 * Holds a named ISO 8583 specification: header and field definitions, MTI encoding and bitmap
 * format, all mapped by JSON property names.
 */
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models;

public class SpecProfile
{
    [JsonIgnore]
    private Dictionary<int, FieldDefinition>? _fieldMap;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public IsoVersion Version { get; set; }

    [JsonPropertyName("headers")]
    public List<HeaderDefinition> Headers { get; set; } = new();

    [JsonPropertyName("fields")]
    public List<FieldDefinition> Fields { get; set; } = new();

    [JsonPropertyName("mtiEncoding")]
    public FieldEncoding MtiEncoding { get; set; }

    [JsonPropertyName("bitmapFormat")]
    public BitmapFormat BitmapFormat { get; set; }

    /// <summary>
    /// The map is built from Fields on first access and then cached. Duplicate FieldNumbers make
    /// ToDictionary throw.
    /// </summary>
    [JsonIgnore]
    public Dictionary<int, FieldDefinition> FieldMap =>
        _fieldMap ??= Fields.ToDictionary(f => f.FieldNumber);

    public FieldDefinition? GetField(int number)
    {
        // A number with no definition returns null rather than throwing.
        return FieldMap.TryGetValue(number, out var field) ? field : null;
    }
}
