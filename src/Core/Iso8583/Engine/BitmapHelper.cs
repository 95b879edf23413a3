/*
 * Maps ISO 8583 field numbers to and from a bitmap in which field 1 is the most significant bit of
 * the first byte and each later field takes the next lower bit. SetBit, ParseBitmap and
 * IsFieldPresent all use that same byte and bit arithmetic. The hex helpers turn a bitmap into
 * text and back.
 */
namespace GalmeVik.Core.Iso8583.Engine;

public static class BitmapHelper
{
    public static byte[] BuildBitmap(IEnumerable<int> fieldNumbers)
    {
        var fields = new HashSet<int>(fieldNumbers);
        bool hasSecondary = fields.Any(f => f > 64);
        // If any field is above 64, the 16-byte form is used and bit 1 is set. Otherwise 8 bytes
        // cover fields 1 to 64.
        int bytes = hasSecondary ? 16 : 8;
        var bitmap = new byte[bytes];

        if (hasSecondary)
            SetBit(bitmap, 1); // bit 1 = secondary bitmap present

        foreach (int field in fields)
        {
            // Numbers outside 1..bytes*8, such as 0 or anything above 128, are dropped without an
            // error.
            if (field >= 1 && field <= bytes * 8)
                SetBit(bitmap, field);
        }

        return bitmap;
    }

    public static HashSet<int> ParseBitmap(byte[] bitmap)
    {
        var fields = new HashSet<int>();

        for (int byteIndex = 0; byteIndex < bitmap.Length; byteIndex++)
        {
            for (int bitIndex = 7; bitIndex >= 0; bitIndex--)
            {
                if ((bitmap[byteIndex] & (1 << bitIndex)) != 0)
                {
                    // Bit 7 of a byte is the first field in that byte, so bit 7 of byte 1 is field
                    // 1*8+1 = 9. When a secondary bitmap is flagged, field 1 is returned along
                    // with the data fields.
                    int fieldNumber = byteIndex * 8 + (8 - bitIndex);
                    fields.Add(fieldNumber);
                }
            }
        }

        return fields;
    }

    private static void SetBit(byte[] bitmap, int fieldNumber)
    {
        int byteIndex = (fieldNumber - 1) / 8;
        // Field 65 gives byte (64)/8 = 8 and bit 7 - 0 = 7, so byte 8 gets 0x80.
        int bitIndex = 7 - ((fieldNumber - 1) % 8);
        bitmap[byteIndex] |= (byte)(1 << bitIndex);
    }

    public static bool IsFieldPresent(byte[] bitmap, int fieldNumber)
    {
        int byteIndex = (fieldNumber - 1) / 8;
        int bitIndex = 7 - ((fieldNumber - 1) % 8);
        // A field beyond the bitmap's length, such as 100 in an 8-byte bitmap, reads as absent
        // instead of throwing.
        if (byteIndex >= bitmap.Length) return false;
        return (bitmap[byteIndex] & (1 << bitIndex)) != 0;
    }

    public static string ToHexString(byte[] bitmap)
    {
        return BitConverter.ToString(bitmap).Replace("-", "");
    }

    public static byte[] FromHexString(string hex)
    {
        hex = hex.Replace(" ", "").Replace("-", "");
        var result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return result;
    }
}
