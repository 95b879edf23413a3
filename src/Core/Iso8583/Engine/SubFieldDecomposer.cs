using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Fills one captured field's sub-fields from the hex that carried their values.
/// </summary>
/// <remarks>
/// An element that cannot be placed - because its tag is not declared, because the profile gives no widths
/// to cut positional children by, or because the value does not match those widths - is reported and
/// skipped rather than placed at the wrong depth.
/// </remarks>
public static class SubFieldDecomposer
{
    /// <summary>What decomposing one field produced.</summary>
    public sealed record Result(int Filled, IReadOnlyList<string> Notes);

    /// <summary>Fills the field's sub-fields from its value, as far as the profile and the value allow.</summary>
    /// <remarks>A field whose profile declares no sub-fields is left as it was.</remarks>
    public static Result Decompose(FieldDefinition field, string? value)
    {
        var notes = new List<string>();
        // With no declared sub-fields nothing is cut and no note is made, so an empty result means
        // the profile had nothing to fill.
        int filled = field.SubFields.Count == 0
            ? 0
            : Distribute(field.SubFields, field.EffectiveComposition, field.WrapperTag,
                         value ?? string.Empty, $"DE {field.FieldNumber}", notes);

        return new Result(filled, notes);
    }

    /// <summary>
    /// Places a container's value into its declared children, which compose with the scheme given.
    /// </summary>
    private static int Distribute(
        IReadOnlyList<IsoSubField> children,
        SubFieldComposition composition,
        string? wrapperTag,
        string value,
        string path,
        List<string> notes)
    {
        // Any composition not named here, Fixed and Concat among them, is cut by width.
        switch (composition)
        {
            case SubFieldComposition.Tlv:
                return FromTlv(children, value, nested: false, path, notes);

            case SubFieldComposition.NestedTlv:
                // Nested TLV first looks inside the declared wrapper tag; with no wrapper or no
                // match the whole value is read as the stream.
                return FromTlv(children, Unwrap(wrapperTag, value), nested: true, path, notes);

            case SubFieldComposition.TokenBuffer:
                return FromTokenBuffer(children, value, path, notes);

            default:
                return FromPositional(children, value, composition, path, notes);
        }
    }

    /// <summary>Cuts a positional value by the widths the children declare, in order.</summary>
    private static int FromPositional(
        IReadOnlyList<IsoSubField> children,
        string value,
        SubFieldComposition composition,
        string path,
        List<string> notes)
    {
        var ordered = children.OrderBy(c => c.Order).ToList();
        // Width recurses, so a parent with no Length of its own counts as the sum of its children;
        // for example children of 4, 2 and a parent of 3+3 give 12.
        int widthSum = ordered.Sum(Width);

        if (widthSum == 0)
        {
            notes.Add($"{path}: its subfields declare no widths, so there is no way to tell where one ends "
                    + "and the next begins - left empty.");
            return 0;
        }

        // Only an exact match is split: a value of 11 against widths totalling 12 fills nothing,
        // rather than leaving the last child short.
        if (widthSum != value.Length)
        {
            notes.Add($"{path}: the subfields declare {widthSum} character(s) and the message carried "
                    + $"{value.Length} - left empty rather than split at the wrong boundaries.");
            return 0;
        }

        int cursor = 0;
        int filled = 0;
        foreach (var child in ordered)
        {
            int width = Width(child);
            // Substring cannot overrun here because the widths were checked to sum to the value's
            // length.
            filled += Assign(child, value.Substring(cursor, width), composition, path, notes);
            cursor += width;
        }

        return filled;
    }

    /// <summary>
    /// The width of a positional child: a leaf's own, else the sum of the widths below it.
    /// </summary>
    private static int Width(IsoSubField sub) =>
        sub.Length > 0 ? sub.Length : sub.SubFields.Sum(Width);

    /// <summary>
    /// Places one position's slice: a leaf keeps it, a parent distributes it under the scheme its own
    /// declaration names.
    /// </summary>
    private static int Assign(
        IsoSubField child,
        string slice,
        SubFieldComposition containing,
        string path,
        List<string> notes)
    {
        if (child.IsParentField)
        {
            // A parent slice is distributed by the parent's own composition, so a fixed field may
            // hold a TLV or token child.
            return Distribute(child.SubFields, child.EffectiveComposition, child.WrapperTag,
                              slice, path + " / " + child.Name, notes);
        }

        // Fixed-width and token-buffer values are padded with trailing spaces, which are dropped.
        bool padded = containing == SubFieldComposition.Fixed
            || containing == SubFieldComposition.TokenBuffer;
        // Only trailing spaces go; leading spaces and TLV or concatenated values are kept as
        // received.
        child.Value = padded ? slice.TrimEnd(' ') : slice;
        return 1;
    }

    /// <summary>Cuts a TLV value by the tags the message carried, into the children named for them.</summary>
    private static int FromTlv(
        IReadOnlyList<IsoSubField> children,
        string value,
        bool nested,
        string path,
        List<string> notes)
    {
        int filled = 0;
        foreach (var item in TlvParser.Parse(value))
        {
            // Matching is by the tag carried in the child's name, ignoring case, and the first
            // declared child with that tag wins.
            var match = children.FirstOrDefault(
                c => FieldSnapshot.TagOf(c.Name).Equals(item.Tag, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                notes.Add($"{path}: tag {item.Tag} is not in the profile - skipped.");
                continue;
            }

            // A parent's value is itself a TLV stream, which only a nested composition reads.
            if (match.IsParentField)
            {
                // In flat TLV a parent's value is not read as a stream, so its children stay as
                // they were.
                if (!nested)
                {
                    notes.Add($"{path}: tag {item.Tag} holds nested data but the field composes as flat TLV" +
                              " - skipped.");
                    continue;
                }

                // Recursion keeps reading nested, so each level below a nested field is itself
                // read as TLV.
                filled += FromTlv(match.SubFields, item.Value, nested: true, path + " / " + item.Tag, notes);
                continue;
            }

            match.Value = item.Value;
            filled++;
        }

        return filled;
    }

    /// <summary>The value inside the field's own declared wrapper tag.</summary>
    private static string Unwrap(string? wrapperTag, string value)
    {
        if (string.IsNullOrWhiteSpace(wrapperTag))
            return value;

        // Only the first item at the top level is searched; a wrapper buried deeper is not found
        // and the whole value is used.
        var wrapper = TlvParser.Parse(value)
            .FirstOrDefault(item => item.Tag.Equals(wrapperTag.Trim(), StringComparison.OrdinalIgnoreCase));

        return wrapper?.Value ?? value;
    }

    /// <summary>
    /// Cuts a token-buffer field: buffer header, then for each token an element header and the element.
    /// </summary>
    /// <remarks>
    /// The element header is read by the widths of the header template the profile declares. Characters
    /// left after the last element, and a token count in the buffer header that differs from the tokens
    /// read, are noted.
    /// </remarks>
    private static int FromTokenBuffer(
        IReadOnlyList<IsoSubField> children,
        string value,
        string path,
        List<string> notes)
    {
        var bufferHeader = children.FirstOrDefault(c => c.Role == SubFieldRole.BufferHeader);
        var elementHeader = children.FirstOrDefault(c => c.Role == SubFieldRole.ElementHeader);

        if (elementHeader is null)
        {
            notes.Add($"{path}: composes as a token buffer but the profile declares no element header template" +
                      " - left empty.");
            return 0;
        }

        int bufferWidth = TemplateWidth(bufferHeader);
        int elementWidth = TemplateWidth(elementHeader);

        if (elementWidth == 0)
        {
            notes.Add($"{path}: the element header template declares no widths - left empty.");
            return 0;
        }

        // At least one complete element header must follow the buffer header, otherwise nothing is
        // filled, not even the buffer header.
        if (value.Length < bufferWidth + elementWidth)
        {
            notes.Add($"{path}: {value.Length} character(s) is too short for a buffer header ({bufferWidth}) "
                    + $"plus one element header ({elementWidth}) - left empty.");
            return 0;
        }

        // The buffer header template is filled from the message's own header.
        if (bufferHeader is not null)
            FillTemplate(bufferHeader, value[..bufferWidth]);

        int cursor = bufferWidth;
        int filled = 0;
        int elementsSeen = 0;
        bool headerConsumed = false;

        // A trailing fragment shorter than an element header ends the loop and is reported below
        // as unaccounted characters.
        while (cursor + elementWidth <= value.Length)
        {
            string header = value.Substring(cursor, elementWidth);
            cursor += elementWidth;

            var (id, length) = ReadElementHeader(elementHeader, header);

            // A length of -1 means the header had no parsable length part; the loop stops so later
            // bytes are not read at a guessed boundary.
            if (length < 0 || cursor + length > value.Length)
            {
                notes.Add($"{path}: the element header at character {cursor - elementWidth} gives a " +
                          $"length of {length}, which runs past the end of the field - stopped there.");
                break;
            }

            // The element header template takes the values of the first element header read.
            if (!headerConsumed)
            {
                // Only the first header fills the template; later headers are read for id and
                // length but not kept.
                FillTemplate(elementHeader, header);
                headerConsumed = true;
            }

            string elementValue = value.Substring(cursor, length);
            cursor += length;
            elementsSeen++;

            // Tokens match only children with the Element role, so header templates sharing a tag
            // are never chosen.
            var element = children.FirstOrDefault(c =>
                c.Role == SubFieldRole.Element
                && FieldSnapshot.TagOf(c.Name).Equals(id, StringComparison.OrdinalIgnoreCase));

            if (element is null)
            {
                notes.Add($"{path}: token {id} is not in the profile - skipped.");
                // An unknown token still counts in elementsSeen, so the count check below compares
                // against everything read.
                continue;
            }

            // The slice goes through Assign as a token-buffer value, so a leaf loses trailing
            // spaces and a parent is cut by its own scheme.
            filled += Assign(element, elementValue, SubFieldComposition.TokenBuffer, path + " / " + id, notes);
        }

        if (cursor != value.Length)
        {
            notes.Add($"{path}: {value.Length - cursor} character(s) after the last element were not accounted"
                    + " for by any token.");
        }

        // The declared count is checked against what the stream carried.
        if (bufferHeader is not null
            && CountIn(bufferHeader, value, bufferWidth) is int declared
            && declared != elementsSeen)
        {
            notes.Add($"{path}: the buffer header says {declared} token(s), {elementsSeen} were read.");
        }

        return filled;
    }

    /// <summary>The total width of a header template's parts.</summary>
    private static int TemplateWidth(IsoSubField? template) =>
        template?.SubFields.Sum(part => part.Length) ?? 0;

    /// <summary>
    /// Fills a template's plain, non-parent parts from header text, cutting it in template order.
    /// </summary>
    private static void FillTemplate(IsoSubField template, string header)
    {
        int cursor = 0;
        foreach (var part in template.SubFields.OrderBy(p => p.Order))
        {
            // A template wider than the header fills parts up to that point and leaves the rest
            // untouched.
            if (cursor + part.Length > header.Length)
                return;

            // Parts with a structural role and parent parts are skipped.
            if (part.Role == SubFieldRole.Element && !part.IsParentField)
                part.Value = header.Substring(cursor, part.Length).TrimEnd(' ');

            cursor += part.Length;
        }
    }

    /// <summary>
    /// Reads the element id and value length out of an element header sliced by the template's widths.
    /// </summary>
    private static (string Id, int Length) ReadElementHeader(IsoSubField template, string header)
    {
        string id = string.Empty;
        int length = -1;
        int cursor = 0;

        foreach (var part in template.SubFields.OrderBy(p => p.Order))
        {
            // Parts that would run past the header are not read, leaving id empty or length at -1.
            if (cursor + part.Length > header.Length)
                break;

            string raw = header.Substring(cursor, part.Length);
            cursor += part.Length;

            if (part.Role == SubFieldRole.ElementId)
            {
                id = raw.Trim();
            }
            else if (part.Role == SubFieldRole.ElementLength && int.TryParse(raw.Trim(), out int value))
            {
                length = value;
            }
        }

        return (id, length);
    }

    /// <summary>The declared element count in a buffer header read in its own template.</summary>
    private static int? CountIn(IsoSubField template, string value, int width)
    {
        // Without a complete buffer header there is no count to check, so no note is made.
        if (width > value.Length)
            return null;

        string header = value[..width];
        int cursor = 0;
        foreach (var part in template.SubFields.OrderBy(p => p.Order))
        {
            if (cursor + part.Length > header.Length)
                break;

            string raw = header.Substring(cursor, part.Length);
            cursor += part.Length;

            if (part.Role == SubFieldRole.Count && int.TryParse(raw.Trim(), out int count))
                return count;
        }

        return null;
    }
}
