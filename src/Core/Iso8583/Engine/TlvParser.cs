namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// One read of a TLV stream: the tag hex as it appeared, the tag's name, the value's length, and the value.
/// </summary>
public record TlvItem(string Tag, string Name, int Length, string Value);

/// <summary>
/// Reads a TLV stream given as hex text into its items, in order.
/// </summary>
/// <remarks>
/// It returns what was read and stops where the stream does, rather than throwing - each caller decides
/// whether the stream it had is enough. Names come from <see cref="EmvTagCatalog"/> by tag.
/// </remarks>
public static class TlvParser
{
    /// <summary>A tag's sort weight within its record: byte length first, value second.</summary>
    /// <remarks>
    /// A tag that is not valid hex sorts last.
    /// </remarks>
    public static long TagSortKey(string tag)
    {
        var trimmed = (tag ?? string.Empty).Trim();

        return trimmed.Length == 0
            || !long.TryParse(trimmed, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out long value)
            ? long.MaxValue
            : (long)((trimmed.Length + 1) / 2) << 32 | value;
    }

    /// <summary>
    /// Reads <paramref name="hex"/> as TLV from its first byte while it allows.
    /// Stops, returning what it read, at the first byte that does not begin a well-formed
    /// tag and length, at a length that runs past the end of the text, or at an odd-length
    /// text - bytes with no place cannot be a TLV record.
    /// </summary>
    public static List<TlvItem> Parse(string hex)
    {
        var items = new List<TlvItem>();

        if (string.IsNullOrWhiteSpace(hex))
            return items;

        // Any character that is not a hex digit is dropped.
        var clean = new string(Array.FindAll(hex.ToCharArray(), Uri.IsHexDigit));

        // Odd digits are counted after non-hex characters are dropped, so "9F 0" is rejected as
        // three digits.
        if (clean.Length % 2 != 0)
            return items;

        byte[] bytes;
        try
        {
            bytes = new byte[clean.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);
        }
        catch
        {
            return items;
        }

        int position = 0;
        while (position < bytes.Length)
        {
            int tagStart = position;

            // T: the low five bits all set means further tag bytes follow, each with bit 8
            // set then a final one with it clear.
            if ((bytes[position++] & 0x1F) == 0x1F)
            {
                // Continuation bytes have bit 8 set; a tag that runs to the end with no final byte
                // stops parsing, and that tag is not returned.
                while (position < bytes.Length && (bytes[position] & 0x80) == 0x80)
                    position++;

                if (position >= bytes.Length)
                    break;

                position++;
            }

            string tag = BitConverter.ToString(bytes, tagStart, position - tagStart).Replace("-", "");

            // A tag with no length byte after it is dropped.
            if (position >= bytes.Length)
                break;

            // L: a value of 127 or less is one byte; with bit 8 set, the low seven bits give the
            // number of length bytes that follow.
            int length = bytes[position++];

            if ((length & 0x80) == 0x80)
            {
                int extra = length & 0x7F;

                // An extra count of 0 or above 4 is rejected; four bytes can still shift into a
                // negative int, or one near the int maximum, which the check below catches.
                if (extra == 0 || extra > 4 || position + extra > bytes.Length)
                    break;

                length = 0;
                for (int i = 0; i < extra; i++)
                    length = (length << 8) | bytes[position++];
            }

            if (length < 0 || length > bytes.Length - position)
                break;

            string value = length == 0
                ? string.Empty
                : BitConverter.ToString(bytes, position, length).Replace("-", "");

            position += length;

            // Length is in bytes, so the value holds twice that many hex characters.
            items.Add(new TlvItem(tag, EmvTagCatalog.Name(tag), length, value));
        }

        return items;
    }
}
