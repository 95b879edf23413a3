/*
 * Converts one ISO 8583 field value between a string and wire bytes, following its
 * FieldDefinition's DataType, Encoding and LengthEncoding. EncodeField and DecodeField switch on
 * the same DataType set and call matching fixed-numeric, fixed-alpha, fixed-binary and
 * variable-length helpers, so a value written by one branch is read back by its partner.
 * DecodeField returns the byte count it read so the caller can step its offset through a message
 * buffer. Binary values appear as hex text on the string side.
 */
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

public class FieldCodec
{
    /// <summary>
    /// Fixed types are padded or trimmed to MaxLength, while variable types get a length prefix
    /// followed by the value. A DataType with no branch throws NotSupportedException naming the
    /// field.
    /// </summary>
    public static byte[] EncodeField(FieldDefinition def, string value)
    {
        return def.DataType switch
        {
            DataType.N => EncodeFixedNumeric(def, value),
            // Date/time fields are sent as fixed-length numeric digits.
            DataType.MMDDhhmmss or DataType.hhmmss or DataType.MMDD or DataType.YYMM or DataType.YYMMDD or DataType.MMDDYYYY => EncodeFixedNumeric(def, value),
            DataType.AN => EncodeFixedAlpha(def, value),
            DataType.ANS => EncodeFixedAlpha(def, value),
            DataType.B => EncodeFixedBinary(def, value),
            DataType.LLVAR => EncodeVarField(def, value, 2),
            DataType.LLLVAR => EncodeVarField(def, value, 3),
            DataType.LLLLVAR => EncodeVarField(def, value, 4),
            _ => throw new NotSupportedException($"DataType {def.DataType} not supported (field {def.FieldNumber}).")
        };
    }

    /// <summary>
    /// The offset is where this field starts in the buffer. The caller adds the returned
    /// bytesConsumed to reach the next field.
    /// </summary>
    public static (string value, int bytesConsumed) DecodeField(FieldDefinition def, byte[] buffer, int offset)
    {
        return def.DataType switch
        {
            DataType.N => DecodeFixedNumeric(def, buffer, offset),
            DataType.MMDDhhmmss or DataType.hhmmss or DataType.MMDD or DataType.YYMM or DataType.YYMMDD or DataType.MMDDYYYY => DecodeFixedNumeric(def, buffer, offset),
            DataType.AN => DecodeFixedAlpha(def, buffer, offset),
            DataType.ANS => DecodeFixedAlpha(def, buffer, offset),
            DataType.B => DecodeFixedBinary(def, buffer, offset),
            DataType.LLVAR => DecodeVarField(def, buffer, offset, 2),
            DataType.LLLVAR => DecodeVarField(def, buffer, offset, 3),
            DataType.LLLLVAR => DecodeVarField(def, buffer, offset, 4),
            _ => throw new NotSupportedException($"DataType {def.DataType} not supported (field {def.FieldNumber}).")
        };
    }

    private static byte[] EncodeFixedNumeric(FieldDefinition def, string value)
    {
        // A MaxLength of 0 skips both padding and trimming, so the value goes out at its own
        // length.
        if (def.MaxLength > 0)
        {
            // Zeros go on the left and overflow is cut from the left, which keeps the low-order
            // digits. With MaxLength 6, "42" becomes "000042" and "1234567" becomes "234567".
            value = value.PadLeft(def.MaxLength, '0');
            if (value.Length > def.MaxLength)
                value = value.Substring(value.Length - def.MaxLength);
        }

        // This switch has no BINARY branch, so a numeric or date field defined as binary throws.
        return def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.EncodeAscii(value),
            FieldEncoding.EBCDIC => EncodingHelper.EncodeEbcdic(value),
            _ => throw new NotSupportedException($"Encoding {def.Encoding} for numeric field.")
        };
    }

    private static byte[] EncodeFixedAlpha(FieldDefinition def, string value)
    {
        // Spaces pad on the right and overflow is cut from the right. With MaxLength 4, "AB"
        // becomes "AB  " and "ABCDEF" becomes "ABCD". With MaxLength 0 the result is empty.
        value = value.PadRight(def.MaxLength, ' ');
        if (value.Length > def.MaxLength) value = value[..def.MaxLength];

        return def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.EncodeAscii(value),
            FieldEncoding.EBCDIC => EncodingHelper.EncodeEbcdic(value),
            _ => throw new NotSupportedException($"Encoding {def.Encoding} for alpha field.")
        };
    }

    private static byte[] EncodeFixedBinary(FieldDefinition def, string value)
    {
        // MaxLength counts bytes, so the hex text is fitted to twice that many characters. With
        // MaxLength 2, "ABC" becomes "0ABC", which gives the bytes 0x0A 0xBC.
        int byteLength = def.MaxLength;
        string hex = value.PadLeft(byteLength * 2, '0');
        if (hex.Length > byteLength * 2)
            hex = hex[(hex.Length - byteLength * 2)..];
        return EncodingHelper.HexToBytes(hex);
    }

    private static byte[] EncodeVarField(FieldDefinition def, string value, int prefixDigits)
    {
        // An encoding with no branch falls back to ASCII, as DecodeVarField does.
        var valueBytes = def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.EncodeAscii(value),
            FieldEncoding.EBCDIC => EncodingHelper.EncodeEbcdic(value),
            FieldEncoding.BINARY => EncodingHelper.HexToBytes(value),
            _ => EncodingHelper.EncodeAscii(value)
        };

        // The maximum is checked against encoded bytes, so for binary it counts bytes, not hex
        // characters. A MaxLength of 0 places no limit, as in decoding.
        if (def.MaxLength > 0 && valueBytes.Length > def.MaxLength)
            throw new ArgumentException(
                $"Field {def.FieldNumber} value length {valueBytes.Length} exceeds max {def.MaxLength}.");

        // The prefix is the decimal byte count, left-padded to the prefix width. Five value bytes
        // under LLLVAR give "005".
        string lengthStr = valueBytes.Length.ToString().PadLeft(prefixDigits, '0');

        // Each digit is one byte in both ASCII and EBCDIC, which is why DecodeVarField reads
        // exactly prefixDigits bytes.
        var lengthBytes = def.LengthEncoding switch
        {
            LengthEncoding.ASCII => EncodingHelper.EncodeAscii(lengthStr),
            LengthEncoding.EBCDIC => EncodingHelper.EncodeEbcdic(lengthStr),
            _ => EncodingHelper.EncodeAscii(lengthStr)
        };

        var result = new byte[lengthBytes.Length + valueBytes.Length];
        Buffer.BlockCopy(lengthBytes, 0, result, 0, lengthBytes.Length);
        Buffer.BlockCopy(valueBytes, 0, result, lengthBytes.Length, valueBytes.Length);
        return result;
    }

    /// <summary>
    /// Reads exactly MaxLength bytes and keeps any padding, so "000042" comes back with its zeros.
    /// </summary>
    private static (string, int) DecodeFixedNumeric(FieldDefinition def, byte[] buf, int offset)
    {
        int len = def.MaxLength;
        return (def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.DecodeAscii(buf, offset, len),
            FieldEncoding.EBCDIC => EncodingHelper.DecodeEbcdic(buf, offset, len),
            _ => EncodingHelper.DecodeAscii(buf, offset, len)
        }, len);
    }

    private static (string, int) DecodeFixedAlpha(FieldDefinition def, byte[] buf, int offset)
    {
        int len = def.MaxLength;
        return (def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.DecodeAscii(buf, offset, len),
            FieldEncoding.EBCDIC => EncodingHelper.DecodeEbcdic(buf, offset, len),
            _ => EncodingHelper.DecodeAscii(buf, offset, len)
        }, len);
    }

    private static (string, int) DecodeFixedBinary(FieldDefinition def, byte[] buf, int offset)
    {
        // MaxLength bytes become twice as many upper-case hex characters. A slice that runs past
        // the buffer end throws from BytesToHex.
        int byteLen = def.MaxLength;
        return (EncodingHelper.BytesToHex(buf, offset, byteLen), byteLen);
    }

    private static (string, int) DecodeVarField(FieldDefinition def, byte[] buf, int offset, int prefixDigits)
    {
        int prefixBytes = prefixDigits;
        string lenStr = def.LengthEncoding switch
        {
            LengthEncoding.ASCII => EncodingHelper.DecodeAscii(buf, offset, prefixBytes),
            LengthEncoding.EBCDIC => EncodingHelper.DecodeEbcdic(buf, offset, prefixBytes),
            _ => EncodingHelper.DecodeAscii(buf, offset, prefixBytes)
        };
        // int.TryParse accepts a sign, so a prefix such as "-1" would parse. The negative check
        // rejects it, together with any non-numeric text.
        if (!int.TryParse(lenStr, out int valueLen) || valueLen < 0)
            throw new System.IO.InvalidDataException(
                $"Field {def.FieldNumber}: invalid var-length prefix '{lenStr}'.");
        int valueOffset = offset + prefixBytes;
        // The spec maximum is checked before the buffer bound. A MaxLength of 0 places no limit.
        if (def.MaxLength > 0 && valueLen > def.MaxLength)
            throw new System.IO.InvalidDataException(
                $"Field {def.FieldNumber}: length prefix says {valueLen} but the spec allows " +
                $"at most {def.MaxLength}.");
        // A truncated message raises InvalidDataException naming the field, instead of failing
        // inside the decoder.
        if (valueOffset + valueLen > buf.Length)
            throw new System.IO.InvalidDataException(
                $"Field {def.FieldNumber}: length prefix says {valueLen} but only " +
                $"{Math.Max(0, buf.Length - valueOffset)} byte(s) remain in the message.");

        string value = def.Encoding switch
        {
            FieldEncoding.ASCII => EncodingHelper.DecodeAscii(buf, valueOffset, valueLen),
            FieldEncoding.EBCDIC => EncodingHelper.DecodeEbcdic(buf, valueOffset, valueLen),
            // Binary decodes straight to upper-case hex; it never passes through ASCII text.
            FieldEncoding.BINARY => EncodingHelper.BytesToHex(buf, valueOffset, valueLen),
            _ => EncodingHelper.DecodeAscii(buf, valueOffset, valueLen)
        };
        // The consumed count includes the prefix, so LLVAR "05HELLO" returns ("HELLO", 7).
        return (value, prefixBytes + valueLen);
    }
}
