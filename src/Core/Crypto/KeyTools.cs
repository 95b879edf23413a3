using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// Helpers for working with split and wrapped keys.
/// </summary>
public static class KeyTools
{
    /// <summary>Strip anything that is not a hex digit and uppercase the rest.</summary>
    public static string Clean(string? hex)
        => new string(((hex ?? string.Empty).Where(Uri.IsHexDigit).ToArray())).ToUpperInvariant();

    /// <summary>
    /// Whether a string is a legal key length: single (8 bytes), double (16) or
    /// triple (24) length DES, or AES (32).
    /// </summary>
    public static bool IsKeyLength(string hex)
        => Clean(hex).Length is 16 or 32 or 48 or 64;

    /// <summary>
    /// XOR N key components (as hex) together into a combined key.
    ///
    /// This is the classic split knowledge procedure: each custodian holds one
    /// component and no single person learns the key. It is a straight XOR, so
    /// apply **odd parity afterwards** if the key is going into a host that
    /// expects it, since XOR does not preserve it.
    ///
    /// Components are cleaned of non-hex characters first and must all be the
    /// same length after cleaning. Weak components (all zeros, all FF) are not
    /// rejected here. Check the result with
    /// <see cref="EmvCryptoHelper.ComputeKcv"/> rather than trusting that
    /// each part was strong.
    /// </summary>
    public static string CombineComponents(params string[] components)
    {
        // Empty components after cleaning are dropped rather than counted, so blank fields are
        // ignored.
        var parts = components
            .Select(Clean)
            .Where(c => c.Length > 0)
            .ToList();

        if (parts.Count == 0)
            throw new ArgumentException("No components supplied.");

        var length = parts[0].Length;
        // All parts must match the first part's length so the XOR covers every byte.
        if (parts.Any(c => c.Length != length))
            throw new ArgumentException("Components differ in length. They must all be the same size as the key.");

        // The first component is the starting value and each further one is XORed into it in turn.
        var result = Convert.FromHexString(parts[0]);
        foreach (var part in parts.Skip(1))
        {
            var bytes = Convert.FromHexString(part);
            for (int i = 0; i < result.Length; i++)
                result[i] ^= bytes[i];
        }
        return Convert.ToHexString(result);
    }

    // ---------------------------------------------------------------
    // Generation
    // ---------------------------------------------------------------

    /// <summary>
    /// Generate random key material from the system CSPRNG.
    ///
    /// <paramref name="bytes"/> is 8 (single length DES), 16 (double), 24 (triple)
    /// or 32 (AES, which has no parity to apply).
    ///
    /// Reroll rather than correct when the halves come out equal - correcting
    /// would leave the key the caller asked to be random no longer entirely
    /// those bytes.
    /// </summary>
    public static string GenerateKey(int bytes, bool oddParity = true)
    {
        if (bytes is not (8 or 16 or 24 or 32))
            throw new ArgumentException("Key length must be 8, 16, 24 or 32 bytes.", nameof(bytes));

        byte[] key;
        do
        {
            key = RandomNumberGenerator.GetBytes(bytes);
            // AES keys are left unchanged since they carry no parity bits.
            if (oddParity && bytes != 32)
                ApplyOddParity(key);
        }
        while (bytes is 16 or 24 && HasRepeatedHalves(key));

        return Convert.ToHexString(key);
    }

    /// <summary>
    /// Force odd parity on every byte, in place. Each key byte must have an
    /// odd number of ones.
    /// </summary>
    public static void ApplyOddParity(byte[] key)
    {
        for (int i = 0; i < key.Length; i++)
        {
            // Only bits 1 to 7 are counted; bit 0 is then set so the byte has an odd number of
            // ones.
            int parity = System.Numerics.BitOperations.PopCount((uint)(key[i] & 0xFE));
            key[i] = (byte)((key[i] & 0xFE) | (parity % 2 == 0 ? 1 : 0));
        }
    }

    /// <summary>
    /// Whether a key string already has odd parity on every byte.
    /// False for an empty or malformed key.
    /// </summary>
    public static bool HasOddParity(string keyHex)
    {
        var clean = Clean(keyHex);
        if (clean.Length == 0 || clean.Length % 2 != 0) return false;
        // Every byte must have odd parity; one even byte makes the whole key fail.
        return Convert.FromHexString(clean)
            .All(b => System.Numerics.BitOperations.PopCount(b) % 2 == 1);
    }

    // ---------------------------------------------------------------
    // Transport wrap
    // ---------------------------------------------------------------

    /// <summary>
    /// Whether a 16 byte key has two equal halves (or a 24 byte key three equal
    /// thirds) - the weak-key condition under which 3DES degrades to single DES.
    /// </summary>
    private static bool HasRepeatedHalves(byte[] key)
    {
        if (key.Length == 16)
            return key.AsSpan(0, 8).SequenceEqual(key.AsSpan(8, 8));
        if (key.Length == 24)
            return key.AsSpan(0, 8).SequenceEqual(key.AsSpan(8, 8))
                && key.AsSpan(8, 8).SequenceEqual(key.AsSpan(16, 8));
        // 8 and 32 byte keys have no halves to compare and never count as repeated.
        return false;
    }

    /// <summary>
    /// 3DES <em>encipher</em> under a 16 or 24 byte KEK: TripleDES in
    /// <see cref="CipherMode.ECB"/> with <see cref="PaddingMode.None"/> -
    /// no IV, no CBC.
    /// </summary>
    public static string WrapUnderKek(string kekHex, string keyHex)
        => TransformUnderKek(kekHex, keyHex, encrypt: true);

    /// <summary>
    /// 3DES <em>decipher</em> under the same KEK, reversing
    /// <see cref="WrapUnderKek"/>.
    /// </summary>
    public static string UnwrapUnderKek(string kekHex, string wrappedHex)
        => TransformUnderKek(kekHex, wrappedHex, encrypt: false);

    private static string TransformUnderKek(string kekHex, string dataHex, bool encrypt)
    {
        var kek = Convert.FromHexString(Clean(kekHex));
        var data = Convert.FromHexString(Clean(dataHex));

        if (kek.Length is not (16 or 24))
            throw new ArgumentException("The KEK must be a double or triple length 3DES key.");
        // ECB with no padding needs whole 8-byte blocks; each block is transformed on its own.
        if (data.Length == 0 || data.Length % 8 != 0)
            throw new ArgumentException("The key must be a whole number of 8-byte blocks.");

        using var tdes = TripleDES.Create();
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;
        using var xform = encrypt
            ? tdes.CreateEncryptor(kek, null)
            : tdes.CreateDecryptor(kek, null);

        return Convert.ToHexString(xform.TransformFinalBlock(data, 0, data.Length));
    }
}
