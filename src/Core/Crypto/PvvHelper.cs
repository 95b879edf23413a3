using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// VISA PIN Verification Value (PVV) calculation.
///
/// Algorithm:
///   1. TSP = rightmost 11 digits of the PAN (excluding the check digit, zero-padded to 11)
///      + PVKI + first 4 PIN digits → 16-char TSP.
///   2. Encrypt TSP with 3DES-ECB using the 16-byte PVK.
///   3. PVV = first 4 decimal digits of the hex result; if fewer than 4, the hex characters A-F
///      are taken next, decimalised by subtracting 10 (A=0,B=1,C=2,D=3,E=4,F=5).
///
/// PVKI (PIN Verification Key Indicator): 1-digit key variant index (1–6).
/// </summary>
public static class PvvHelper
{
    /// <summary>
    /// Compute VISA PVV from PAN, PVKI, PIN, and a 32-hex-char (16-byte) PVK.
    /// </summary>
    /// <param name="pan">Primary account number — at least 12 digits (TSP calc uses all but last digit).</param>
    /// <param name="pvki">PIN Verification Key Indicator — single digit 1–6.</param>
    /// <param name="pin">Plain PIN (at least 4 digits).</param>
    /// <param name="pvk32Hex">16-byte double-length 3DES key in hex (32 chars).</param>
    public static string ComputePvv(string pan, string pvki, string pin, string pvk32Hex)
    {
        ValidateInputs(pan, pvki, pin, pvk32Hex);
        string tsp     = BuildTsp(pan, pvki, pin);
        byte[] pvkKey  = HexToBytes(pvk32Hex);
        byte[] cipher  = TripleDesEcbEncrypt(pvkKey, HexToBytes(tsp));
        return ExtractPvvDigits(cipher);
    }

    // -------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// VISA TSP = right-11-digits-of-PAN[excl. check digit] + PVKI + first4-PIN.
    /// The PAN digit extraction excludes the final check digit.
    /// </summary>
    public static string BuildTsp(string pan, string pvki, string pin)
    {
        // Use right 11 digits of PAN (excl. check digit), zero-padded to 11 chars.
        string panNoCheck = pan[..^1];
        string panRight11 = panNoCheck.Length > 11
            ? panNoCheck[(panNoCheck.Length - 11)..]
            : panNoCheck.PadLeft(11, '0');
        // Only the first 4 PIN digits are used, so PINs sharing those digits get the same PVV. For
        // example, PAN 4111111111111111, PVKI 1 and PIN 1234 give TSP 1111111111111111234…
        // truncated to 11+1+4 = 16: "11111111111" + "1" + "1234".
        return panRight11 + pvki + pin[..4];
    }

    /// <summary>3DES-ECB encrypt a single 8-byte block using a 16-byte double-length key.</summary>
    private static byte[] TripleDesEcbEncrypt(byte[] key16, byte[] data8)
    {
        using var tdes = TripleDES.Create();
        // The 16-byte key is used as K1,K2,K1 by TripleDES. ValidateInputs guarantees this length
        // when called from ComputePvv.
        tdes.Key     = key16;
        tdes.Mode    = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;

        byte[] result = new byte[8];
        using var enc = tdes.CreateEncryptor();
        enc.TransformBlock(data8, 0, 8, result, 0);
        return result;
    }

    /// <summary>
    /// Take the decimal digits of the 16-hex-char (8-byte) encrypted block in order, followed by
    /// its A-F characters converted to 0-5 (subtract 10), and return the first 4.
    /// </summary>
    private static string ExtractPvvDigits(byte[] block)
    {
        string hex    = BitConverter.ToString(block).Replace("-", "");
        // All decimal digits come before any converted letter, regardless of where they sit. For
        // example, ABCDEFABCDEF0ABC gives "0" followed by A→0, B→1 and C→2, so the PVV is 0012.
        var    first4 = hex
            .Where(c => c >= '0' && c <= '9')
            .Concat(hex.Where(c => c >= 'A' && c <= 'F').Select(c => (char)('0' + (c - 'A'))))
            .Take(4);
        return new string(first4.ToArray());
    }

    private static byte[] HexToBytes(string hex)
    {
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    private static void ValidateInputs(string pan, string pvki, string pin, string pvkHex)
    {
        // The 12-digit minimum leaves at least 11 digits once the check digit is dropped.
        if (string.IsNullOrWhiteSpace(pan) || pan.Length < 12 || !pan.All(char.IsDigit))
            throw new ArgumentException("PAN must be at least 12 digits.", nameof(pan));
        // PVKI is exactly one character, from 1 to 6. It becomes one nibble of the TSP.
        if (string.IsNullOrWhiteSpace(pvki) || pvki.Length != 1 || pvki[0] < '1' || pvki[0] > '6')
            throw new ArgumentException("PVKI must be a single digit from 1 to 6.", nameof(pvki));
        if (string.IsNullOrWhiteSpace(pin) || pin.Length < 4 || !pin.All(char.IsDigit))
            throw new ArgumentException("PIN must be at least 4 digits.", nameof(pin));
        if (string.IsNullOrWhiteSpace(pvkHex) || pvkHex.Length != 32)
            throw new ArgumentException("PVK must be exactly 32 hex chars (16-byte double-length key).", nameof(pvkHex));
        if (!pvkHex.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
            throw new ArgumentException("PVK must contain hex characters only.", nameof(pvkHex));
    }
}
