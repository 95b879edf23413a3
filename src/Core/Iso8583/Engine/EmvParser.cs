using System.Collections.Generic;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Parses EMV TLV (Tag-Length-Value) data from hex ICC fields.
///
/// Tag: one byte, or two when the low five bits of the first byte are all set (11111b).
/// Length: one byte below 0x80; otherwise the low seven bits give the count of length bytes
/// that follow.
/// </summary>
public static class EmvParser
{
    /// <summary>
    /// Decode an entire ICC data hex string into a dictionary of tag → hex value.
    /// </summary>
    public static Dictionary<string, string> Parse(string hex)
    {
        var result = new Dictionary<string, string>();
        var bytes = EncodingHelper.HexToBytes(hex);
        int i = 0;

        // Tags repeated in the data overwrite earlier ones, so only the last value for a tag is
        // kept.
        while (i < bytes.Length)
        {
            // Tag: 1-2 bytes
            byte tagByte = bytes[i++];
            // Tag keys are two upper-case hex digits per byte, matching the catalog's keys such as
            // "9F26".
            string tag = tagByte.ToString("X2");

            // 0x1F mask — if all 5 low bits are set (11111b),
            // the tag continues in the next byte.
            if ((tagByte & 0x1F) == 0x1F)
            {
                if (i >= bytes.Length)
                    throw new System.IO.InvalidDataException(
                        $"TLV tag {tag}: the second tag byte is missing.");
                // Only one continuation byte is read; a three-byte tag would be split into a wrong
                // tag and length.
                tag += bytes[i++].ToString("X2"); // second byte
            }

            // Length
            // 1 byte if < 0x80, multi-byte if first bit = 1
            if (i >= bytes.Length)
                throw new System.IO.InvalidDataException(
                    $"TLV tag {tag}: the length byte is missing.");
            // Kept as long so a long multi-byte length cannot overflow before it is compared with
            // the data size.
            long longLen = bytes[i++];
            if ((longLen & 0x80) != 0)
            {
                int numLenBytes = (int)(longLen & 0x7F);
                if (numLenBytes > bytes.Length - i)
                    throw new System.IO.InvalidDataException(
                        $"TLV tag {tag}: {numLenBytes} length byte(s) expected but only " +
                        $"{bytes.Length - i} remain.");
                longLen = 0;
                for (int n = 0; n < numLenBytes; n++)
                {
                    longLen = (longLen << 8) + bytes[i++];
                    // Checked after each byte so the shift cannot run far past any real size;
                    // example 0x82 0x01 0x00 gives a length of 256.
                    if (longLen > bytes.Length)
                        throw new System.IO.InvalidDataException(
                            $"TLV tag {tag}: length exceeds the {bytes.Length} byte(s) of data.");
                }
            }

            if (longLen > bytes.Length - i)
                throw new System.IO.InvalidDataException(
                    $"TLV tag {tag}: length says {longLen} but only {bytes.Length - i} byte(s) remain.");
            // The cast is safe because the length was just proven no larger than the remaining
            // bytes.
            int len = (int)longLen;

            // Value
            byte[] value = new byte[len];
            Array.Copy(bytes, i, value, 0, len);
            i += len;

            result[tag] = BitConverter.ToString(value).Replace("-", "");
        }

        return result;
    }
}
