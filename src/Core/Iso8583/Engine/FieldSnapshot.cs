using System;
using System.Collections.Generic;
using System.Text.Json;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Reading a field definition back out of a message profile.
///
/// <para>A message profile keeps its layout as a JSON snapshot. This class turns such a snapshot
/// back into a <see cref="FieldDefinition"/> with its nested sub-fields.</para>
/// </summary>
public static class FieldSnapshot
{
    /// <summary>Materializes one field snapshot, or null when it carries no sub-fields.</summary>
    public static FieldDefinition? Materialize(JsonElement fieldEl)
    {
        // A field snapshot with a missing, non-array or empty subFields property yields null, so
        // callers treat plain fields as having nothing to restore.
        if (!fieldEl.TryGetProperty("subFields", out var sfEl)
            || sfEl.ValueKind != JsonValueKind.Array
            || sfEl.GetArrayLength() == 0)
            return null;

        var field = new FieldDefinition
        {
            FieldNumber = ReadInt(fieldEl, "fieldNumber") ?? 0,
            Name        = ReadString(fieldEl, "name") ?? string.Empty,
            WrapperTag  = ReadString(fieldEl, "wrapperTag") ?? string.Empty
        };
        // Enum properties are only assigned when present and parseable, so a missing or unknown
        // name keeps the definition's default rather than forcing one.
        if (ReadEnum<FieldEncoding>(fieldEl, "encoding") is { } enc)
            field.Encoding = enc;
        if (ReadEnum<SubFieldComposition>(fieldEl, "composition") is { } comp)
            field.Composition = comp;

        foreach (var sfe in sfEl.EnumerateArray())
            field.SubFields.Add(MaterializeSubField(sfe, field, null));

        return field;
    }

    /// <summary>
    /// Every sub-field at every depth points back to the same top-level field, while parent is the
    /// immediate enclosing sub-field, or null at the first level.
    /// </summary>
    private static IsoSubField MaterializeSubField(JsonElement el, FieldDefinition field,
        IsoSubField? parent)
    {
        var sf = new IsoSubField
        {
            Name        = ReadString(el, "name") ?? string.Empty,
            Length      = ReadInt(el, "length") ?? 0,
            Order       = ReadInt(el, "order") ?? 0,
            Format      = ReadString(el, "format") ?? string.Empty,
            WrapperTag  = ReadString(el, "wrapperTag") ?? string.Empty,
            ParentField    = field,
            ParentSubField = parent
        };
        if (ReadEnum<SubFieldRole>(el, "role") is { } role)
            sf.Role = role;
        if (ReadEnum<SubFieldComposition>(el, "composition") is { } comp)
            sf.Composition = comp;
        if (ReadEnum<GenerationMethod>(el, "generateMethod") is { } method)
            sf.GenerateMethod = method;
        sf.CopyFromField = ReadInt(el, "copyFromField") ?? 0;
        if (el.TryGetProperty("allowDE", out var allowDe) &&
            allowDe.ValueKind is JsonValueKind.True or JsonValueKind.False)
            sf.AllowDE = allowDe.GetBoolean();

        // Children are read before the value, because IsParentField may depend on the sub-fields
        // just added.
        if (el.TryGetProperty("subFields", out var sfEl) &&
            sfEl.ValueKind == JsonValueKind.Array)
            foreach (var child in sfEl.EnumerateArray())
                sf.SubFields.Add(MaterializeSubField(child, field, sf));

        // A parent sub-field carries no value of its own, so any stored value on it is ignored.
        if (!sf.IsParentField)
            sf.Value = ReadString(el, "value") ?? string.Empty;

        return sf;
    }

    /// <summary>
    /// Every settable leaf under <paramref name="subFields"/> - the field's true leaves. A
    /// parent sub-field carries no value of its own and is descended into instead.
    /// </summary>
    public static IEnumerable<IsoSubField> Leaves(IEnumerable<IsoSubField> subFields)
    {
        foreach (var sf in subFields)
        {
            // Recursion flattens nested parents depth-first in declared order, so leaves come out
            // in the same order as in the snapshot.
            if (sf.IsParentField) { foreach (var l in Leaves(sf.SubFields)) yield return l; }
            else yield return sf;
        }
    }

    /// <summary>
    /// Tag portion of a sub-field name: everything before the first hyphen, then everything
    /// before the first space, trimmed (e.g. "TAG100 - description" gives "TAG100").
    /// Used to pair subfields across two independently-imported profiles.
    /// </summary>
    public static string TagOf(string name)
    {
        string n = (name ?? string.Empty).Trim();

        // A hyphen at position 0 is not treated as a separator, so a name like "-X" keeps its
        // leading hyphen.
        int hyphen = n.IndexOf('-');
        if (hyphen > 0) n = n[..hyphen];

        // The hyphen cut happens first, so for "TAG100 - description" the later space cut only
        // strips what remains before the space.
        int space = n.IndexOf(' ');
        if (space > 0) n = n[..space];
        return n.Trim();
    }

    // --- small JSON helpers
    public static string? ReadString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A non-number, a fractional value or a number outside the Int32 range all read as null.
    /// </summary>
    public static int? ReadInt(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : (int?)null;

    /// <summary>
    /// Only string-valued enums are accepted; a numeric JSON value reads as null.
    /// </summary>
    public static T? ReadEnum<T>(JsonElement el, string name) where T : struct, Enum =>
        el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
        && Enum.TryParse<T>(v.GetString(), out var result)
            ? result : (T?)null;
}
