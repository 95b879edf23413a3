using System.Text;

namespace GalmeVik.Core.Iso8583.Engine;

public static class EncodingHelper
{
    private static readonly Encoding EbcdicEncoding;
    private static readonly Encoding AsciiEncoding = Encoding.ASCII;
    private static readonly char[] HexChars = "0123456789ABCDEF".ToCharArray();

    /// <summary>
    /// Registration must precede GetEncoding(37), which otherwise throws on .NET Core.
    /// </summary>
    static EncodingHelper()
    {
        // EBCDIC needs the code-page provider (IBM037). Registering it here keeps this
        // helper self-sufficient wherever it is used.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        EbcdicEncoding = Encoding.GetEncoding(37); // IBM EBCDIC US/Canada
    }

    public static byte[] EncodeAscii(string value)
    {
        return AsciiEncoding.GetBytes(value);
    }

    public static string DecodeAscii(byte[] data, int offset, int length)
    {
        return AsciiEncoding.GetString(data, offset, length);
    }

    public static byte[] EncodeEbcdic(string value)
    {
        return EbcdicEncoding.GetBytes(value);
    }

    public static string DecodeEbcdic(byte[] data, int offset, int length)
    {
        return EbcdicEncoding.GetString(data, offset, length);
    }

    /// <summary>
    /// Converts hex text to bytes; spaces and dashes are ignored and either case is accepted.
    /// Strict: an odd count or any non-hex character throws, so a stray character can never
    /// become a zero nibble and produce a checksum-correct wrong message.
    /// </summary>
    public static byte[] HexToBytes(string hex)
    {
        // Null or empty yields no bytes instead of throwing.
        if (string.IsNullOrEmpty(hex)) return Array.Empty<byte>();
        // Upper-casing makes the lower-case branch in NibbleFromHexChar unreachable from here, but
        // it keeps that helper usable alone.
        hex = hex.Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (hex.Length % 2 != 0)
            throw new ArgumentException($"Hex string must have an even number of characters. Got length {hex.Length}: \"{hex}\".");
        var result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            int hi = NibbleFromHexChar(hex[i * 2]);
            int lo = NibbleFromHexChar(hex[i * 2 + 1]);
            result[i] = (byte)((hi << 4) | lo);
        }
        return result;
    }

    /// <summary>Outgoing binary always renders upper-case.</summary>
    public static string BytesToHex(byte[] data)
    {
        if (data == null || data.Length == 0) return string.Empty;
        var sb = new StringBuilder(data.Length * 2);
        foreach (var b in data)
        {
            sb.Append(HexChars[(b >> 4) & 0xF]);
            sb.Append(HexChars[b & 0xF]);
        }
        return sb.ToString();
    }

    /// <summary>Render a slice of a larger buffer (used to hand a field's bytes to TLV decoding).</summary>
    public static string BytesToHex(byte[] data, int offset, int length)
    {
        // A zero or negative length returns empty before the bounds check, even for a bad offset.
        if (data == null || length <= 0) return string.Empty;
        if (offset < 0 || offset + length > data.Length)
            throw new ArgumentOutOfRangeException(nameof(length),
                $"Cannot read {length} byte(s) at offset {offset}: the buffer is {data.Length} byte(s).");
        var sb = new StringBuilder(length * 2);
        for (int i = offset; i < offset + length; i++)
        {
            sb.Append(HexChars[(data[i] >> 4) & 0xF]);
            sb.Append(HexChars[data[i] & 0xF]);
        }
        return sb.ToString();
    }

    private static int NibbleFromHexChar(char c)
    {
        if (c is >= '0' and <= '9') return c - '0';
        if (c is >= 'A' and <= 'F') return c - 'A' + 10;
        if (c is >= 'a' and <= 'f') return c - 'a' + 10;
        throw new ArgumentException($"Invalid hex character: '{c}' (0x{(int)c:X2})");
    }

    public static byte[] Encode(string value, Models.FieldEncoding encoding)
    {
        return encoding switch
        {
            Models.FieldEncoding.ASCII => EncodeAscii(value),
            Models.FieldEncoding.EBCDIC => EncodeEbcdic(value),
            Models.FieldEncoding.BINARY => HexToBytes(value),
            _ => throw new NotSupportedException($"Encoding {encoding} not supported")
        };
    }

    public static string Decode(byte[] data, Models.FieldEncoding encoding)
    {
        return encoding switch
        {
            Models.FieldEncoding.ASCII => DecodeAscii(data, 0, data.Length),
            Models.FieldEncoding.EBCDIC => DecodeEbcdic(data, 0, data.Length),
            // Binary is rendered as upper-case hex when it enters the engine; non-ASCII bytes
            // must never reach .NET as characters.
            Models.FieldEncoding.BINARY => BytesToHex(data),
            _ => throw new NotSupportedException($"Encoding {encoding} not supported")
        };
    }
}
