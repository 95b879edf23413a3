using System.Text;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Orders and constructs a composite field's sub fields.
///
/// <para>Only sub fields that are allowed are used, in their sub field order. A
/// sub field marked <c>IsParentField</c> is itself a composite and is resolved
/// as such.</para>
/// <list type="bullet">
///   <item><description><c>Concat</c> — sub field values concatenated.</description></item>
///   <item><description><c>Tlv</c> — each sub field becomes <c>TAG</c> + length + value,
///   the tag taken from the sub field name
///   (<c>&lt;Tag&gt;-&lt;Description&gt;</c>).</description></item>
///   <item><description><c>NestedTlv</c> — like <c>Tlv</c>, a sub field that is itself
///   a parent is built from its own children as nested TLV, and the whole is wrapped
///   in the wrapper tag.</description></item>
///   <item><description><c>Fixed</c> — each sub field fitted to its own length.</description></item>
///   <item><description><c>TokenBuffer</c> — a fixed length element table: a header
///   element (if present) is filled with the element count and buffer length, each
///   element with its id (from its sub field name) and length; blank elements are
///   omitted.</description></item>
/// </list>
/// </summary>
public static class SubFieldComposer
{
    /// <summary>Builds the field value from its sub fields and effective composition.</summary>
    public static string Compose(FieldDefinition field)
        => Compose(field.SubFields, field.EffectiveComposition, field.WrapperTag);

    /// <summary>
    /// Builds a parent sub field's value from its own children, using its own
    /// composition or, where it inherits, the <paramref name="inherited"/> one.
    /// </summary>
    public static string Compose(IsoSubField container, SubFieldComposition inherited)
    {
        // Auto is resolved one level at a time, against the composition the caller passes down.
        var composition = container.Composition == SubFieldComposition.Auto
            ? inherited
            : container.Composition;
        return Compose(container.SubFields, composition, container.WrapperTag);
    }

    private static string Compose(
        IReadOnlyList<IsoSubField> children, SubFieldComposition composition, string wrapperTag)
    {
        return composition switch
        {
            SubFieldComposition.Tlv => BuildTlv(children, nested: false),
            SubFieldComposition.NestedTlv => Wrap(wrapperTag, BuildTlv(children, nested: true)),
            SubFieldComposition.TokenBuffer => BuildTokenBuffer(children),
            SubFieldComposition.Fixed => BuildFixed(children),
            _ => BuildConcat(children),
        };
    }

    /// <summary>
    /// The composition a child inherits from its parent: nested TLV containers nest,
    /// token buffers and fixed layouts are fixed, everything else concatenates.
    /// </summary>
    public static SubFieldComposition InheritedFor(SubFieldComposition parent)
    {
        // TokenBuffer children become Fixed so that every element keeps its declared width.
        return parent switch
        {
            SubFieldComposition.NestedTlv => SubFieldComposition.NestedTlv,
            SubFieldComposition.TokenBuffer => SubFieldComposition.Fixed,
            SubFieldComposition.Fixed => SubFieldComposition.Fixed,
            _ => SubFieldComposition.Concat,
        };
    }

    private static string BuildConcat(IReadOnlyList<IsoSubField> children)
        => string.Concat(Included(children).Select(c => c.Value));

    /// <summary>
    /// Concatenates the children padded or truncated to their own declared
    /// lengths.
    /// </summary>
    private static string BuildFixed(IReadOnlyList<IsoSubField> children)
    {
        var sb = new StringBuilder();
        foreach (var child in Included(children))
            sb.Append(Fit(child.Value, child.Length, child.Format));
        return sb.ToString();
    }

    /// <summary>
    /// Fits <paramref name="value"/> to exactly <paramref name="length"/> characters:
    /// numeric/binary formats are padded with leading zeros and keep their rightmost
    /// characters, others are padded with trailing spaces and keep their leftmost;
    /// a value already at length, or a non-positive length, is returned unchanged.
    /// </summary>
    public static string Fit(string value, int length, string format)
    {
        value ??= string.Empty;
        // A value already at its length is returned as it is, so a non-positive length means no
        // fitting is done.
        if (length <= 0 || value.Length == length)
            return value;

        bool numeric = format is not null
            && (format.Equals("N", StringComparison.OrdinalIgnoreCase)
                || format.Equals("B", StringComparison.OrdinalIgnoreCase));

        // For example, "12345" fitted to 3 gives "345" when numeric and "123" otherwise.
        if (value.Length > length)
        {
            return numeric
                ? value[^length..]
                : value[..length];
        }

        // For example, "7" fitted to 3 gives "007" when numeric and "7  " otherwise.
        return numeric ? value.PadLeft(length, '0') : value.PadRight(length, ' ');
    }

    private static string BuildTlv(IReadOnlyList<IsoSubField> children, bool nested)
    {
        var sb = new StringBuilder();
        foreach (var child in Included(children))
        {
            string content;
            // Only nested TLV descends into container children. Plain TLV uses the container's own
            // value.
            if (nested && child.IsParentField)
            {
                // The child is a container: its children form its value.
                content = Compose(child, SubFieldComposition.NestedTlv);
            }
            else
            {
                content = child.Value?.Trim() ?? string.Empty;
            }

            // Children with no content, or with no tag, are dropped rather than emitted with a
            // zero length.
            if (content.Length == 0)
                continue;

            string tag = TagOf(child);
            if (tag.Length == 0)
                continue;

            sb.Append(Wrap(tag, content));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Wraps hex <paramref name="content"/> in a TLV element: tag, length in
    /// bytes (prefixed with 81 above 127 bytes, 82 above 255) and value. A blank tag or empty
    /// content returns the content unwrapped.
    /// </summary>
    private static string Wrap(string tag, string content)
    {
        if (string.IsNullOrWhiteSpace(tag) || content.Length == 0)
            return content;

        // The content is treated as hex, so an odd digit count is left-padded to whole bytes. For
        // example, "ABC" becomes "0ABC", which is 2 bytes.
        if (content.Length % 2 != 0)
            content = "0" + content;

        int byteLength = content.Length / 2;
        var sb = new StringBuilder();
        sb.Append(tag.Trim().ToUpperInvariant());
        // Above 127 bytes the long-form prefix 81 is used, above 255 the prefix 82 with two length
        // bytes. For example, 200 bytes is written as "81C8" and 300 bytes as "82012C".
        sb.Append(byteLength <= 0x7F ? byteLength.ToString("X2")
            : byteLength <= 0xFF ? "81" + byteLength.ToString("X2")
            : "82" + byteLength.ToString("X4"));
        sb.Append(content.ToUpperInvariant());
        return sb.ToString();
    }

    /// <summary>
    /// Fixed length element buffer: an optional <see cref="SubFieldRole.BufferHeader"/>
    /// child is filled with the count of the populated
    /// <see cref="SubFieldRole.Element"/> children and the length of the body; each
    /// populated <see cref="SubFieldRole.Element"/> child becomes an
    /// <see cref="SubFieldRole.ElementHeader"/> (id + length) followed by its value.
    /// </summary>
    private static string BuildTokenBuffer(IReadOnlyList<IsoSubField> children)
    {
        // The headers are chosen even when they are not allowed, because only elements pass
        // through Included.
        var header = children.FirstOrDefault(c => c.Role == SubFieldRole.BufferHeader);
        var elementHeader = children.FirstOrDefault(c => c.Role == SubFieldRole.ElementHeader);
        var elements = Included(children).Where(c => c.Role == SubFieldRole.Element).ToList();

        var body = new StringBuilder();
        int elementCount = 0;
        foreach (var element in elements)
        {
            string value = element.IsParentField
                ? Compose(element, SubFieldComposition.Fixed)
                : string.IsNullOrWhiteSpace(element.Value) ? string.Empty : Fit(element.Value, element.Length, element.Format);

            // Empty elements are simply absent from the buffer; a blank value is not fitted, so
            // numeric zero padding does not make it look populated.
            if (value.Trim().Length == 0)
                continue;

            elementCount++;
            // The element length is the fitted character count, not a byte count.
            body.Append(RenderHeader(elementHeader,
                                     id: TagOf(element), length: value.Length));
            body.Append(value);
        }

        // With no populated elements the whole buffer is empty, including the buffer header.
        if (elementCount == 0)
            return string.Empty;

        // The total length covers every element header and value, but not the buffer header
        // itself. For example, two elements of 10 characters with 6-character headers give a
        // length of 32.
        string head = RenderHeader(header, count: elementCount, length: body.Length);
        return head + body;
    }

    /// <summary>
    /// Renders a header element: each of its sub fields, in their order, is the
    /// count, the length of what follows it, or the element's id;
    /// anything else keeps the field template's own value.
    /// </summary>
    private static string RenderHeader(IsoSubField? template, string? id = null, int? count = null, int length = 0)
    {
        if (template is null)
            return string.Empty;

        var sb = new StringBuilder();
        foreach (var part in template.SubFields.OrderBy(p => p.Order))
        {
            string text = part.Role switch
            {
                SubFieldRole.Count => count.GetValueOrDefault().ToString(),
                SubFieldRole.TotalLength or SubFieldRole.ElementLength => length.ToString(),
                SubFieldRole.ElementId => id ?? string.Empty,
                _ => part.Value,
            };

            // Count and length parts are always zero-padded on the left, whatever format they
            // declare.
            bool numeric = part.Role is SubFieldRole.Count
                                        or SubFieldRole.TotalLength
                                        or SubFieldRole.ElementLength;
            sb.Append(Fit(text, part.Length, numeric ? "N" : part.Format));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sorting by Order happens before filtering, so ties keep their list order because OrderBy is
    /// stable.
    /// </summary>
    private static IEnumerable<IsoSubField> Included(IReadOnlyList<IsoSubField> children) =>
        children.OrderBy(c => c.Order).Where(c => c.AllowDE);

    /// <summary>
    /// The TLV tag of a child: the text before the first '-' (or space) of its
    /// name, e.g. "82-Application Interchange Profile" →  "82".
    /// </summary>
    private static string TagOf(IsoSubField child)
    {
        string name = child.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return string.Empty;

        int dash = name.IndexOf('-');
        // A name that starts with '-' keeps the whole name here, and is then cut at its first
        // space.
        string tag = (dash > 0 ? name[..dash] : name).Trim();

        int space = tag.IndexOf(' ');
        if (space > 0)
            tag = tag[..space];

        return tag;
    }
}
