using System.Text.Json;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Reads a template's <c>fields</c> array tolerantly: a file written by an older
/// build, or a hand edited one, may lack any property, and an element without a
/// field number is skipped rather than failing the whole template.
/// </summary>
public static class StoredFieldReader
{
    /// <summary>
    /// Returns one entry per array element that carries a non-negative integer field number, in
    /// file order. Input that isn't valid JSON yields an empty list rather than an exception.
    /// </summary>
    public static List<StoredField> Read(string json)
    {
        var fields = new List<StoredField>();
        if (string.IsNullOrWhiteSpace(json))
            return fields;

        try
        {
            // The document is disposed on leaving this block, so each stored element is cloned
            // below to outlive it.
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("fields", out JsonElement items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return fields;
            }

            foreach (JsonElement element in items.EnumerateArray())
            {
                // A non-object element, or a missing, non-numeric or negative number maps to -1 and
                // the element is skipped.
                int fieldNumber = element.ValueKind == JsonValueKind.Object && FieldSnapshot.ReadInt(element, "fieldNumber") is int v
                    ? v : -1;
                if (fieldNumber < 0)
                    continue;

                // An empty subFields array counts as no sub fields.
                bool hasSubFields = element.TryGetProperty("subFields", out JsonElement sub)
                                    && sub.ValueKind == JsonValueKind.Array
                                    && sub.GetArrayLength() > 0;

                // A field marked "echo" is an echo field, whatever method it names.
                bool legacyEcho = element.TryGetProperty("echo", out JsonElement echoProp)
                                  && echoProp.ValueKind == JsonValueKind.True;
                // An unknown or misspelled method name falls back to Static.
                var method = legacyEcho
                    ? GenerationMethod.Echo
                    : ReadEnum(element, "generateMethod", GenerationMethod.Static);

                // Missing or non-string text properties become empty strings, a missing allowDE
                // leaves the field disabled, and missing or non-numeric numbers become 0.
                fields.Add(new StoredField(
                    FieldNumber: fieldNumber,
                    Name: FieldSnapshot.ReadString(element, "name") ?? "",
                    Value: FieldSnapshot.ReadString(element, "value") ?? "",
                    Enabled: element.TryGetProperty("allowDE", out JsonElement a) && a.ValueKind == JsonValueKind.True,
                    Echo: legacyEcho || method == GenerationMethod.Echo,
                    HasSubFields: hasSubFields,
                    Element: element.Clone(),
                    CopyFrom: FieldSnapshot.ReadInt(element, "copyFromField") ?? 0,
                    Method: method,
                    CardItem: ReadEnum(element, "cardDataItem", CardDataItem.Automatic),
                    DataType: ReadEnum(element, "dataType", DataType.N),
                    MaxLength: FieldSnapshot.ReadInt(element, "maxLength") ?? 0));
            }
        }
        catch (JsonException)
        {
            // Keep what parsed.
        }

        return fields;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "3", even when no member has that value.
    /// </summary>
    private static T ReadEnum<T>(JsonElement element, string name, T fallback) where T : struct, Enum
    {
        if (element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && Enum.TryParse(value.GetString(), out T parsed))
        {
            return parsed;
        }

        return fallback;
    }
}
