using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// EMV chip payment cryptography: key derivation, ARQC verification and ARPC generation,
/// plus PVV, KCV and Luhn helpers.
/// </summary>
public static class EmvCryptoHelper
{
    /// <summary>
    /// Derive the card key (UDK) for a specific PAN from an Issuer Master Key,
    /// using the PAN sequence number.
    ///
    /// The derivation data is 16 hex chars = the rightmost 16 digits of
    /// PAN ++ 2-digit sequence number (left-padded with zeros when shorter).
    ///
    /// Both halves are single 3DES encryptions with full 64-bit outputs: the
    /// data, and the data inverted.
    /// Returns 32 hex chars = 16 bytes = 2-key 3DES UDK, with odd parity.
    /// </summary>
    public static string DeriveUdk(string imk32Hex, string pan, string panSeqNo = "00")
    {
        // HexToBytes does not check the length; a 16-byte IMK is assumed by the two-key 3DES call
        // below.
        var imk = HexToBytes(imk32Hex);
        var panDigits = new string(pan.Where(char.IsDigit).ToArray());
        var seq = new string((panSeqNo ?? "00").Where(char.IsDigit).ToArray()).PadLeft(2, '0');
        // Only the last two digits of a longer sequence number are kept.
        if (seq.Length > 2) seq = seq[^2..];
        // Append the 2-digit sequence number and take the rightmost 16 digits
        var combined = panDigits + seq;
        string cnbs;
        // For a 16-digit PAN with sequence "01", the 18 digits are cut to the last 16, dropping
        // the first two PAN digits.
        if (combined.Length >= 16)
            cnbs = combined[^16..];
        else
            cnbs = combined.PadLeft(16, '0');  // very short PAN — fallback
        // The digits are read as hex nibbles, so "1234..." becomes bytes 0x12, 0x34 and so on.
        var cnb = HexToBytes(cnbs);
        // Plain single 3DES (full 64-bit output)
        var eCnb = TripleDesEcbEncrypt(imk, cnb);
        var inverted = new byte[cnb.Length];
        // Inverting every bit gives the second input, so the two halves never come from the same
        // block.
        for (var i = 0; i < cnb.Length; i++) inverted[i] = (byte)(cnb[i] ^ 0xFF);
        var eInv = TripleDesEcbEncrypt(imk, inverted);

        var udk = new byte[16];
        Buffer.BlockCopy(eCnb, 0, udk, 0, 8);
        Buffer.BlockCopy(eInv, 0, udk, 8, 8);
        // Parity is forced after derivation, so the low bit of each byte no longer comes from the
        // cipher output.
        AdjustDesParity(udk);
        return BytesToHex(udk);
    }

    /// <summary>
    /// Derive the EMV session key from UDK and ATC.
    ///
    /// Common Session Key method:
    ///   Left  half:  TDES(UDK, ATC || 'F0' || '000000000000')
    ///   Right half:  TDES(UDK, ATC || '0F' || '000000000000')
    ///
    /// Produces a 2-key 3DES session key (32 hex chars).
    /// </summary>
    public static string DeriveSessionKey(string udk32Hex, string atc4Hex)
    {
        var udk = HexToBytes(udk32Hex);
        // A short ATC is left-padded, so "1" becomes 0x00 0x01; more than four hex characters put
        // the wrong two bytes first.
        var atc = HexToBytes(atc4Hex.PadLeft(4, '0'));

        var leftData = new byte[] { atc[0], atc[1], 0xF0, 0x00, 0x00, 0x00, 0x00, 0x00 };
        var rightData = new byte[] { atc[0], atc[1], 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00 };

        var left = TripleDesEcbEncrypt(udk, leftData);
        var right = TripleDesEcbEncrypt(udk, rightData);

        var key = new byte[16];
        Buffer.BlockCopy(left, 0, key, 0, 8);
        Buffer.BlockCopy(right, 0, key, 8, 8);
        // The session key has its parity adjusted just as the UDK does.
        AdjustDesParity(key);
        return BytesToHex(key);
    }

    /// <summary>
    /// Compute ARQC over the transaction data with the session key.
    /// ARQC = MAC(session_key, transaction_data padded with 0x80 and 0x00s).
    /// </summary>
    public static string ComputeArqc(string sessionKey32Hex, byte[] transactionData)
    {
        var sk = HexToBytes(sessionKey32Hex);
        var padded = MacHelper.Iso9797Pad(transactionData, 8);
        var arqc = MacHelper.ComputeRetailMac(sk, padded);
        return BytesToHex(arqc);
    }

    /// <summary>
    /// Verify an ARQC by computing over transaction data and comparing (case-insensitive).
    /// </summary>
    public static bool VerifyArqc(string sessionKey32Hex, byte[] transactionData, string arqcHex)
    {
        var computed = ComputeArqc(sessionKey32Hex, transactionData);
        // Compared as hex text, so the caller's ARQC may be upper- or lowercase.
        return string.Equals(computed, arqcHex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Generate ARPC per EMV Method 1:
    ///   ARPC = 3DES(session_key, ARQC XOR (Response_Code padded right with zeros to 8 bytes))
    /// Response_Code is 2 bytes (4 hex chars).
    /// </summary>
    public static string GenerateArpcMethod1(string sessionKey32Hex, string arqcHex, string responseCode4Hex)
    {
        var sk = HexToBytes(sessionKey32Hex);
        // A short ARQC is left-padded to 8 bytes; a longer one makes the XOR below use only the
        // first 8.
        var arqc = HexToBytes(arqcHex.PadLeft(16, '0'));
        var rc = HexToBytes(responseCode4Hex.PadLeft(4, '0'));

        // Pad response code right with zeros: 'XXXX' → 'XXXX000000000000'
        var rcPadded = new byte[8];
        // Only the first two bytes of the response code are copied; the rest stay zero.
        Buffer.BlockCopy(rc, 0, rcPadded, 0, 2);

        var xored = new byte[8];
        for (var i = 0; i < 8; i++) xored[i] = (byte)(arqc[i] ^ rcPadded[i]);

        var encrypted = TripleDesEcbEncrypt(sk, xored);
        return BytesToHex(encrypted);
    }

    /// <summary>
    /// Generate ARPC per EMV Method 2:
    ///   ARPC = leftmost 4 bytes of MAC(session_key,
    ///           ARQC(8 bytes) || CSU(4 bytes) || [Proprietary_Authentication_Data]
    ///           padded with 0x80 then 0x00s to 8-byte boundary).
    ///   CSU is the Card Status Update — 4 bytes (8 hex chars).
    /// </summary>
    public static string GenerateArpcMethod2(string sessionKey32Hex, string arqcHex,
        string csu4Hex, string? proprietaryData = null)
    {
        var sk = HexToBytes(sessionKey32Hex);
        var arqc = HexToBytes(arqcHex.PadLeft(16, '0'));
        // The CSU is left-padded to 4 bytes before being appended after the ARQC.
        var csu = HexToBytes(csu4Hex.PadLeft(8, '0'));
        var data = proprietaryData != null
            ? HexToBytes(proprietaryData)
            : Array.Empty<byte>();

        using var payload = new MemoryStream();
        payload.Write(arqc);
        payload.Write(csu);
        // Proprietary data follows the CSU only when present; an empty string adds nothing.
        if (data.Length > 0) payload.Write(data);

        var padded = MacHelper.Iso9797Pad(payload.ToArray(), 8);
        var mac = MacHelper.ComputeRetailMac(sk, padded);
        // Only the leftmost 4 bytes of the MAC form the ARPC.
        return BytesToHex(mac.AsSpan(0, 4).ToArray());
    }

    /// <summary>
    /// Compute a PIN Verification Value (PVV).
    /// Uses the rightmost 11 digits of the PAN without its check digit,
    /// the PVK index, and the four leftmost PIN digits: 16 digits.
    /// The PVK half is selected by the PVK index.
    /// </summary>
    public static string ComputePvv(string pvk32Hex, string pan, string pin, int pvki = 0)
    {
        var pvk = HexToBytes(pvk32Hex);
        var panTrim = pan.TrimStart('0');
        // Use rightmost 12 digits of PAN sans check digit (last digit)
        var panStr = panTrim.Length >= 13 ? panTrim[..^1][^12..] : panTrim[..^1].PadLeft(12, '0');
        // Only the last 11 of those 12 digits are used; a PIN under 4 digits throws at pin[..4].
        var validationData = (panStr[^11..] + pvki.ToString() + pin[..4]).PadRight(16, '0');
        var ed = HexToBytes(validationData.Substring(0, 16));
        // An index of 0 uses the left half of the PVK and any other value uses the right half.
        var key = pvki == 0 ? pvk[..8] : pvk[8..16];

        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        des.Key = key;
        var encrypted = new byte[8];
        using (var enc = des.CreateEncryptor())
            enc.TransformBlock(ed, 0, 8, encrypted, 0);
        var hex = BytesToHex(encrypted);

        // Decimal digits are taken left-to-right first; if there are fewer than
        // four, the letters follow, left-to-right, mapped to digits
        // (hex 'A' => 0, 'B' => 1, etc.). The first 4 form the PVV.
        var decimals = hex.Where(c => c >= '0' && c <= '9').ToList();
        // For hex "A3F..." the decimals give 3 first and only then do A and F add 0 and 5.
        var letters = hex.Where(c => c >= 'A' && c <= 'F').Select(c => (char)('0' + (c - 'A'))).ToList();
        var digits = decimals.Concat(letters).ToList();
        return new string(digits.Take(4).ToArray());
    }

    /// <summary>
    /// Compute the KCV of a key by encrypting a zero block and taking
    /// the first 3 bytes. Accepts 8 bytes (single DES), 16 (2-key 3DES),
    /// 24 (3-key 3DES), or 32 (AES-256, over a 16-byte zero block).
    /// </summary>
    public static string ComputeKcv(string keyHex)
    {
        var keyBytes = HexToBytes(keyHex);
        var zeroBlock = new byte[8];

        byte[] encrypted;
        // TripleDES accepts both 16- and 24-byte keys; a 16-byte key is used as K1 K2 K1.
        if (keyBytes.Length == 16 || keyBytes.Length == 24)
        {
            // 2-key or 3-key 3DES
            using var tdes = TripleDES.Create();
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.None;
            tdes.Key = keyBytes;
            encrypted = new byte[8];
            using (var enc = tdes.CreateEncryptor())
                enc.TransformBlock(zeroBlock, 0, 8, encrypted, 0);
        }
        else if (keyBytes.Length == 8)
        {
            // Single DES - KCV is first 3 bytes of E(0)
            using var des = DES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key = keyBytes;
            encrypted = new byte[8];
            using (var enc = des.CreateEncryptor())
                enc.TransformBlock(zeroBlock, 0, 8, encrypted, 0);
        }
        else if (keyBytes.Length == 32)
        {
            // AES-256: the encryption is over a 16-byte block of zeros.
            using var aes = Aes.Create();
            aes.Key = keyBytes;
            // AES works on 16-byte blocks, so its zero block is twice the DES one.
            encrypted = aes.EncryptEcb(new byte[16], PaddingMode.None);
        }
        else
        {
            throw new ArgumentException("Unsupported key length for KCV.");
        }

        // The checksum is the first 3 bytes of the zero block encryption.
        return BytesToHex(encrypted)[..6];
    }

    /// <summary>
    /// The KCV of a candidate key, or false when it cannot be computed.
    ///
    /// An empty key gives false with no problem; a key of the wrong length or
    /// one the cipher rejects gives false with a description in
    /// <paramref name="problem"/>, so "this key is wrong" can be told apart
    /// from "nothing was entered".
    /// </summary>
    public static bool TryComputeKcv(string keyHex, out string kcv, out string? problem)
    {
        // Non-hex characters are dropped before the length check, so spaces or dashes in a pasted
        // key are ignored.
        var clean = new string((keyHex ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
        kcv = string.Empty;
        problem = null;

        if (clean.Length == 0)
            return false;

        // Lengths are in hex characters: 16, 32, 48 and 64 map to 8, 16, 24 and 32 bytes.
        if (clean.Length is not (16 or 32 or 48 or 64))
        {
            problem = $"{clean.Length} hex characters - a key is 16, 32, 48 or 64.";
            return false;
        }

        try
        {
            kcv = ComputeKcv(clean);
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // The cipher refuses weak keys, such as 3DES keys with equal halves.
            problem = "rejected as a weak key - the halves are identical or a known weak value.";
            return false;
        }
        catch (Exception ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Validate a PAN using Luhn (mod 10) check.
    /// </summary>
    public static bool IsValidLuhn(string pan)
    {
        pan = pan.Trim().Replace(" ", "");
        // Spaces are removed before the check; fewer than 13 digits or any other character is
        // refused outright.
        if (pan.Length < 13 || !pan.All(char.IsDigit)) return false;

        var sum = 0;
        var doubleIt = false;
        for (var i = pan.Length - 1; i >= 0; i--)
        {
            var digit = pan[i] - '0';
            if (doubleIt)
            {
                digit *= 2;
                // Subtracting 9 equals adding the two digits of the doubled value: 7 doubled is
                // 14, and 1 + 4 = 5.
                if (digit > 9) digit -= 9;
            }
            sum += digit;
            doubleIt = !doubleIt;
        }
        return sum % 10 == 0;
    }

    // ---- private helpers ----

    private static byte[] TripleDesEcbEncrypt(byte[] key16, byte[] data8)
    {
        using var tdes = TripleDES.Create();
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;
        tdes.Key = key16;
        var output = new byte[8];
        using var enc = tdes.CreateEncryptor();
        enc.TransformBlock(data8, 0, 8, output, 0);
        return output;
    }

    private static void AdjustDesParity(byte[] key)
    {
        for (var i = 0; i < key.Length; i++)
        {
            // Bit 0 is the parity bit and is rebuilt from bits 1 to 7.
            var b = (key[i] & 0xFE); // clear existing parity bit
            var ones = 0;
            for (var bit = 1; bit <= 7; bit++) if ((b & (1 << bit)) != 0) ones++;
            // Odd parity: bit 0 set if count of ones in bits 1-7 is even
            key[i] = (byte)(b | (ones % 2 == 0 ? 1 : 0));
        }
    }

    private static byte[] HexToBytes(string hex)
    {
        hex = hex.Replace(" ", "").Replace("-", "");
        // An odd-length string drops its last character because the length is halved.
        var result = new byte[hex.Length / 2];
        for (var i = 0; i < result.Length; i++)
            result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return result;
    }

    private static string BytesToHex(byte[] data) =>
        BitConverter.ToString(data).Replace("-", "");
}
