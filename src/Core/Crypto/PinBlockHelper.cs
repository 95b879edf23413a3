using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// ISO 9564 PIN Block Builder / Decoder (Formats 0, 1, 3 and 4).
///
/// Format 0: Zero-Padded PIN XOR PAN — most common (PIN block = pinField XOR panField, then 3DES-ECB encrypt).
/// Format 1: PIN followed by random hex fill.
/// Format 3: PIN followed by random fill from A to F.
/// Format 4: AES-ECB encrypt the PIN field, XOR the PAN field, AES-ECB encrypt again.
/// </summary>
public static class PinBlockHelper
{
    // ---------------------------------------------------------------
    // Format 0
    // ---------------------------------------------------------------

    /// <summary>Build a plaintext Format 0 PIN block: PIN field XOR PAN field. Returns raw 8 bytes.</summary>
    public static byte[] BuildFormat0PinBlock(string pin, string pan)
    {
        // PIN and PAN are validated here. The raw-block decode overloads below do not call these
        // checks.
        ValidatePin(pin);
        ValidatePan(pan);
        return XorBlocks(BuildPinField(0, pin), BuildPanField(pan));
    }

    /// <summary>Build and 3DES-encrypt a Format 0 PIN block using a 16/32/48-hex-char key.</summary>
    public static string BuildFormat0PinBlock(string pin, string pan, string pinKeyHex)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat0PinBlock(pin, pan), ParseTripleDesKey(pinKeyHex)));
    }

    /// <summary>Build and 3DES-encrypt a Format 0 PIN block using raw byte key.</summary>
    public static string BuildFormat0PinBlock(string pin, string pan, byte[] pinKey)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat0PinBlock(pin, pan), ExpandTripleDesKey(pinKey)));
    }

    /// <summary>Decrypt and XOR-decode a Format 0 encrypted PIN block back to the plain PIN.</summary>
    public static string DecodeFormat0PinBlock(byte[] encryptedPinBlock, string pan, string pinKeyHex)
    {
        return DecodeFormat0PinBlock(DecryptTripleDes(encryptedPinBlock, ParseTripleDesKey(pinKeyHex)), pan);
    }

    /// <summary>Decrypt+XOR-decode a Format 0 encrypted PIN block using a raw byte key.</summary>
    public static string DecodeFormat0PinBlock(byte[] encryptedPinBlock, string pan, byte[] pinKey)
    {
        return DecodeFormat0PinBlock(DecryptTripleDes(encryptedPinBlock, ExpandTripleDesKey(pinKey)), pan);
    }

    /// <summary>Decode an already-decrypted (plain) Format 0 PIN block. XOR with PAN then read PIN.</summary>
    public static string DecodeFormat0PinBlock(byte[] pinBlock, string pan)
    {
        // Format 0 is undone by XORing with the same PAN field. The PAN given must match the one
        // used when the block was built.
        byte[] plain = XorBlocks(pinBlock, BuildPanField(pan));
        return DecodePinField(plain, 0);
    }

    // ---------------------------------------------------------------
    // Format 1
    // ---------------------------------------------------------------

    /// <summary>Build a plaintext Format 1 PIN block. Returns raw 8 bytes (hex built from these).</summary>
    public static byte[] BuildFormat1PinBlock(string pin)
    {
        ValidatePin(pin);
        // Format 1: format nibble '1', then 1-digit length nibble, then PIN, then random fill
        string raw = $"1{pin.Length:X}{pin}";
        // Pad with random hex digits until 16 hex chars
        while (raw.Length < 16)
            raw += (RandomByte() & 0x0F).ToString("X");
        return HexToBytes(raw);
    }

    public static string BuildFormat1PinBlock(string pin, string pinKeyHex)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat1PinBlock(pin), ParseTripleDesKey(pinKeyHex)));
    }

    public static string BuildFormat1PinBlock(string pin, byte[] pinKey)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat1PinBlock(pin), ExpandTripleDesKey(pinKey)));
    }

    public static string DecodeFormat1PinBlock(byte[] encryptedPinBlock, string pinKeyHex)
    {
        return DecodeFormat1PinBlock(DecryptTripleDes(encryptedPinBlock, ParseTripleDesKey(pinKeyHex)));
    }

    public static string DecodeFormat1PinBlock(byte[] encryptedPinBlock, byte[] pinKey)
    {
        return DecodeFormat1PinBlock(DecryptTripleDes(encryptedPinBlock, ExpandTripleDesKey(pinKey)));
    }

    /// <summary>PIN starts at nibble position 2 (after format nibble + length nibble).</summary>
    public static string DecodeFormat1PinBlock(byte[] pinBlock)
    {
        // The format check expects nibble 1. The PIN digits are read from position 2 for the
        // length stated in the block.
        return DecodePinField(pinBlock, 1);
    }

    // ---------------------------------------------------------------
    // Format 3
    // ---------------------------------------------------------------

    public static byte[] BuildFormat3PinBlock(string pin)
    {
        ValidatePin(pin);
        string raw = $"3{pin.Length:X}{pin}";
        while (raw.Length < 16)
            raw += (char)('A' + RandomByte() % 6);
        return HexToBytes(raw);
    }

    public static string BuildFormat3PinBlock(string pin, string pinKeyHex)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat3PinBlock(pin), ParseTripleDesKey(pinKeyHex)));
    }

    public static string BuildFormat3PinBlock(string pin, byte[] pinKey)
    {
        return BytesToHex(EncryptTripleDes(BuildFormat3PinBlock(pin), ExpandTripleDesKey(pinKey)));
    }

    public static string DecodeFormat3PinBlock(byte[] encryptedPinBlock, string pinKeyHex)
    {
        return DecodeFormat3PinBlock(DecryptTripleDes(encryptedPinBlock, ParseTripleDesKey(pinKeyHex)));
    }

    public static string DecodeFormat3PinBlock(byte[] encryptedPinBlock, byte[] pinKey)
    {
        return DecodeFormat3PinBlock(DecryptTripleDes(encryptedPinBlock, ExpandTripleDesKey(pinKey)));
    }

    public static string DecodeFormat3PinBlock(byte[] pinBlock)
    {
        return DecodePinField(pinBlock, 3);
    }

    // ---------------------------------------------------------------
    // Format 4 (ISO 9564-1, AES — PIN block security)
    // ---------------------------------------------------------------

    /// <summary>
    /// Builds the plain Format 4 PIN field: format nibble '4', real PIN length, PIN digits,
    /// 'A' fill to 16 nibbles, then 16 random nibbles (128 bits). The PAN field enters only between
    /// the two encipherments, so the keyed overloads apply it.
    /// </summary>
    public static byte[] BuildFormat4PinBlock(string pin, string pan)
    {
        ValidatePin(pin);
        ValidatePan(pan);
        // The field is 32 nibbles: the PIN and 'A' fill span the first 8 bytes, random bytes the
        // last 8.
        byte[] pinField = HexToBytes($"4{pin.Length:X}{pin}".PadRight(16, 'A').PadRight(32, '0'));
        RandomNumberGenerator.Fill(pinField.AsSpan(8));
        return pinField;
    }

    public static string BuildFormat4PinBlock(string pin, string pan, string pinKeyHex)
    {
        return BuildFormat4PinBlock(pin, pan, ParseAesKey(pinKeyHex));
    }

    public static string BuildFormat4PinBlock(string pin, string pan, byte[] pinKey)
    {
        byte[] key = ValidateAesKey(pinKey);
        byte[] pinField = BuildFormat4PinBlock(pin, pan);
        // PAN field: PAN length less 12, the whole PAN, then '0' fill to 32 nibbles.
        byte[] panField = HexToBytes($"{pan.Length - 12:X}{pan}".PadRight(32, '0'));
        return BytesToHex(EncryptAes(XorBlocks(EncryptAes(pinField, key), panField), key));
    }

    // ---------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------

    private static byte[] EncryptTripleDes(byte[] data, byte[] key)
    {
        using SymmetricAlgorithm tdes = key.Length == 8 ? DES.Create() : TripleDES.Create();
        tdes.Key     = key;
        tdes.Mode    = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;
        using var enc = tdes.CreateEncryptor();
        // TransformFinalBlock with no padding needs a multiple of 8 bytes. All blocks built here
        // are exactly 8.
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    private static byte[] DecryptTripleDes(byte[] data, byte[] key)
    {
        using SymmetricAlgorithm tdes = key.Length == 8 ? DES.Create() : TripleDES.Create();
        tdes.Key     = key;
        tdes.Mode    = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;
        using var dec = tdes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 0, data.Length);
    }

    private static byte[] EncryptAes(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key     = key;
        aes.Mode    = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var enc = aes.CreateEncryptor();
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>Parse a 16/32/48 hex-char key (8/16/24 bytes) accepting 8, 16, or 24 byte keys.</summary>
    private static byte[] ParseTripleDesKey(string hexKey)
    {
        if (string.IsNullOrWhiteSpace(hexKey))
            throw new ArgumentException("PIN key must not be empty.", nameof(hexKey));
        if (hexKey.Length != 16 && hexKey.Length != 32 && hexKey.Length != 48)
            throw new ArgumentException("3DES PIN key must be 16, 32, or 48 hex chars (8, 16, or 24 bytes).", nameof(hexKey));
        // A 16-char hex key gives 8 bytes, which is kept as a single DES key.
        return ExpandTripleDesKey(HexToBytes(hexKey));
    }

    /// <summary>Expand a 16/24-byte raw key to the 24-byte Triple-DES key format; 8 bytes stay single DES.</summary>
    private static byte[] ExpandTripleDesKey(byte[] key)
    {
        // A 24-byte result feeds TripleDES.Key. A 16-byte key K1‖K2 becomes K1‖K2‖K1. TripleDES
        // refuses K,K,K as weak, so an 8-byte key stays 8 bytes for DES.
        return key.Length switch
        {
            8  => key,                                                 // single DES
            16 => key[..8].Concat(key[8..]).Concat(key[..8]).ToArray(),// E(K1,K2,K1)
            24 => key,
            _  => throw new ArgumentException("3DES PIN key must be 8, 16, or 24 bytes.", nameof(key))
        };
    }

    private static byte[] ParseAesKey(string hexKey)
    {
        if (string.IsNullOrWhiteSpace(hexKey))
            throw new ArgumentException("AES PIN key must not be empty.", nameof(hexKey));
        if (hexKey.Length != 32 && hexKey.Length != 48 && hexKey.Length != 64)
            throw new ArgumentException("AES PIN key must be 32, 48, or 64 hex chars (16, 24, or 32 bytes).", nameof(hexKey));
        return HexToBytes(hexKey);
    }

    private static byte[] ValidateAesKey(byte[] key)
    {
        if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            throw new ArgumentException("AES PIN key must be 16, 24, or 32 bytes.", nameof(key));
        return key;
    }

    private static byte[] BuildPinField(int formatNibble, string pin)
    {
        // format nibble (1 hex) + length nibble (1 hex) + pin + padding 'F'
        string s = $"{formatNibble:X}{pin.Length:X}{pin}".PadRight(16, 'F');
        return HexToBytes(s);
    }

    private static byte[] BuildPanField(string pan)
    {
        // Leading zeros stripped, then the rightmost 12 digits excluding the check digit
        string panNoCheck = pan.TrimStart('0');
        // Short PANs drop the last digit and are left-padded. Otherwise this takes the 12 digits
        // before the check digit. For example, 4111111111111111 gives 111111111111, so the field
        // is 0000111111111111.
        string panDigits  = panNoCheck.Length <= 13
            ? panNoCheck[..^1].PadLeft(12, '0')
            : panNoCheck.Substring(panNoCheck.Length - 13, 12);

        return HexToBytes("0000" + panDigits.PadLeft(12, '0'));
    }

    private static string DecodePinField(byte[] pinBlock, int expectedFormat)
    {
        string hex   = BytesToHex(pinBlock);
        // Only the first nibble is checked. The fill nibbles after the PIN are never inspected.
        int    fmt   = Convert.ToInt32(hex[0].ToString(), 16);
        if (fmt != expectedFormat)
            throw new ArgumentException($"Expected PIN block format {expectedFormat}, got {fmt}.");
        int    len   = Convert.ToInt32(hex[1].ToString(), 16);
        // The limits match ValidatePin, 4–12 digits. A wrong key or PAN usually fails here or on
        // the format nibble.
        if (len < 4 || len > 12)
            throw new ArgumentException($"Invalid PIN length indicator: {len}.");
        return hex.Substring(2, len);
    }

    private static byte[] XorBlocks(byte[] a, byte[] b)
    {
        // The shorter length wins, so a mismatched pair yields a truncated result and raises no
        // error.
        int len = Math.Min(a.Length, b.Length);
        var r = new byte[len];
        for (int i = 0; i < len; i++) r[i] = (byte)(a[i] ^ b[i]);
        return r;
    }

    private static byte RandomByte()
    {
        byte[] b = new byte[1];
        System.Security.Cryptography.RandomNumberGenerator.Fill(b);
        return b[0];
    }

    private static void ValidatePin(string pin)
    {
        if (string.IsNullOrEmpty(pin) || pin.Length < 4 || pin.Length > 12)
            throw new ArgumentException("PIN must be 4–12 digits.");
        if (!pin.All(char.IsDigit))
            throw new ArgumentException("PIN must contain digits only.");
    }

    private static void ValidatePan(string pan)
    {
        // This checks length only. Digits are checked later, when HexToBytes parses the PAN field.
        if (string.IsNullOrEmpty(pan) || pan.Length < 13)
            throw new ArgumentException("PAN must be at least 13 digits.");
    }

    private static byte[] HexToBytes(string hex)
    {
        // An odd-length string loses its last character, and any non-hex pair throws
        // FormatException.
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    private static string BytesToHex(byte[] data)
        => BitConverter.ToString(data).Replace("-", "");
}
