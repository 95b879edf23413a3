using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// Card Verification Value calculation (CVV on the magnetic stripe, CVV2 printed on the card,
/// iCVV on the chip's Track 2 equivalent).
///
/// Algorithm:
///   1. PAN + expiry (YYMM) + service code, right-padded with zeros to 32 digits.
///   2. Block 1 is DES-encrypted under the left half of the CVK, XORed with block 2, and the
///      result is 3DES-encrypted under the double-length CVK.
///   3. The decimal digits of the result are taken in order, then its A-F characters
///      decimalised (A=0 … F=5); the first three are the value.
///
/// CVV2 uses service code 000 and iCVV service code 999.
/// </summary>
public static class CvvHelper
{
    /// <summary>
    /// Compute the CVV from PAN, expiry (YYMM), a 32-hex-char (16-byte) CVK and the service code.
    /// </summary>
    public static string ComputeCvv(string pan, string expiry, string cvk32Hex, string serviceCode)
    {
        ValidateInputs(pan, expiry, cvk32Hex, serviceCode);
        string data = (pan + expiry + serviceCode).PadRight(32, '0');
        byte[] key = Convert.FromHexString(cvk32Hex);
        byte[] block1 = Convert.FromHexString(data[..16]);
        byte[] block2 = Convert.FromHexString(data[16..32]);

        byte[] step = DesEcbEncrypt(key[..8], block1);
        for (int i = 0; i < 8; i++)
            step[i] ^= block2[i];
        byte[] cipher = TripleDesEcbEncrypt(key, step);

        return Decimalise(Convert.ToHexString(cipher));
    }

    /// <summary>CVV2: the CVV method with service code 000.</summary>
    public static string ComputeCvv2(string pan, string expiry, string cvk32Hex)
        => ComputeCvv(pan, expiry, cvk32Hex, "000");

    /// <summary>iCVV: the CVV method with service code 999.</summary>
    public static string ComputeIcvv(string pan, string expiry, string cvk32Hex)
        => ComputeCvv(pan, expiry, cvk32Hex, "999");

    // -------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------

    private static string Decimalise(string hex)
    {
        var first3 = hex
            .Where(c => c >= '0' && c <= '9')
            .Concat(hex.Where(c => c >= 'A' && c <= 'F').Select(c => (char)('0' + (c - 'A'))))
            .Take(3);
        return new string(first3.ToArray());
    }

    private static byte[] DesEcbEncrypt(byte[] key8, byte[] data8)
    {
        using var des = DES.Create();
        des.Key = key8;
        return des.EncryptEcb(data8, PaddingMode.None);
    }

    private static byte[] TripleDesEcbEncrypt(byte[] key16, byte[] data8)
    {
        using var tdes = TripleDES.Create();
        // K1 K2 K1: the one-shot ECB call takes only a 24-byte key.
        tdes.Key = [.. key16, .. key16[..8]];
        return tdes.EncryptEcb(data8, PaddingMode.None);
    }

    private static void ValidateInputs(string pan, string expiry, string cvkHex, string serviceCode)
    {
        if (string.IsNullOrWhiteSpace(pan) || pan.Length < 12 || pan.Length > 19 || !pan.All(char.IsAsciiDigit))
            throw new ArgumentException("PAN must be 12 to 19 digits.", nameof(pan));
        if (string.IsNullOrWhiteSpace(expiry) || expiry.Length != 4 || !expiry.All(char.IsAsciiDigit))
            throw new ArgumentException("Expiry must be 4 digits (YYMM).", nameof(expiry));
        if (string.IsNullOrWhiteSpace(serviceCode) || serviceCode.Length != 3 || !serviceCode.All(char.IsAsciiDigit))
            throw new ArgumentException("Service code must be 3 digits.", nameof(serviceCode));
        if (string.IsNullOrWhiteSpace(cvkHex) || cvkHex.Length != 32)
            throw new ArgumentException("CVK must be exactly 32 hex chars (16-byte double-length key).", nameof(cvkHex));
        if (!cvkHex.All(char.IsAsciiHexDigit))
            throw new ArgumentException("CVK must contain hex characters only.", nameof(cvkHex));
    }
}
