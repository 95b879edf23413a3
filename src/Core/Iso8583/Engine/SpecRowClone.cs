using System.Collections.Generic;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Detached, structure-only deep copies of a spec's header rows and field tiles — the deep copy
/// a workspace takes at load so its restructuring decisions never reach the spec listing.
/// </summary>
public static class SpecRowClone
{
    /// <summary>
    /// A null source gives an empty list rather than an exception. Header values and AllowDE are
    /// left out, so the copy keeps structure only.
    /// </summary>
    public static List<HeaderDefinition> Headers(IEnumerable<HeaderDefinition> headers)
    {
        var list = new List<HeaderDefinition>();
        if (headers is null) return list;
        foreach (var h in headers)
            list.Add(new HeaderDefinition { Name = h.Name, Length = h.Length, Encoding = h.Encoding });
        return list;
    }

    public static FieldDefinition Field(FieldDefinition source)
    {
        // Values, generation settings and AllowDE of the field itself are not copied, which keeps
        // the clone structure-only.
        var clone = new FieldDefinition
        {
            FieldNumber = source.FieldNumber, Name = source.Name, Description = source.Description,
            DataType = source.DataType, MaxLength = source.MaxLength, Encoding = source.Encoding,
            LengthEncoding = source.LengthEncoding, Presence = source.Presence,
            Composition = source.Composition, WrapperTag = source.WrapperTag
        };
        foreach (var sub in source.SubFields)
            clone.SubFields.Add(SubField(sub, clone, null));
        return clone;
    }

    public static IsoSubField SubField(IsoSubField source, FieldDefinition field, IsoSubField? parent)
    {
        var clone = new IsoSubField
        {
            Name = source.Name,
            Length = source.Length,
            Mandatory = source.Mandatory,
            Order = source.Order,
            Format = source.Format,
            Role = source.Role,
            Composition = source.Composition,
            WrapperTag = source.WrapperTag,
            GenerateMethod = source.GenerateMethod,
            ParentField = field,
            ParentSubField = parent
            // AllowDE is not copied: enabling a sub-field of a clone is always an explicit decision.
        };
        foreach (var grand in source.SubFields)
            clone.SubFields.Add(SubField(grand, field, clone));
        return clone;
    }
}
