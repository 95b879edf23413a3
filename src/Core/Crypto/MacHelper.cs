using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// Each method takes raw byte arrays and returns a new 8- or 16-byte MAC. The DES routines never
/// pad the input, so callers must pad first.
/// </summary>
public static class MacHelper
{
    /// <summary>
    /// CBC-MAC with a raw 8-byte (single DES) key.
    /// Data must already be padded to a multiple of 8 bytes (see ZeroPad / Iso9797Pad). Uses ECB-encrypt + XOR accumulation
    /// (the classic CBC-MAC construction based on DES, ISO/IEC 9797-1 MAC Algorithm 1).
    /// </summary>
    public static byte[] ComputeCbcMac(byte[] key, byte[] data)
    {
        // Only single DES is accepted here. ComputeRetailMac splits its double-length key and
        // calls this with the left half.
        if (key.Length != 8)
            throw new ArgumentException("CBC-MAC requires an 8-byte (single DES) key.");
        if (data.Length % 8 != 0)
            throw new ArgumentException("Data must be padded to a multiple of 8 bytes.");

        // The running MAC starts as zeros, which serves as the all-zero IV. The first block is
        // therefore encrypted unchanged.
        var mac = new byte[8];
        using (var des = DES.Create())
        {
            des.Mode    = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key     = key;

            using var enc     = des.CreateEncryptor();
            var       working = new byte[8];

            // An empty array skips the loop and returns eight zero bytes with no encryption at
            // all.
            for (int i = 0; i < data.Length; i += 8)
            {
                Buffer.BlockCopy(data, i, working, 0, 8);

                // XOR accumulated MAC into the block before encrypting
                for (int j = 0; j < 8; j++)
                    working[j] ^= mac[j];

                // Encrypt and store result block as next iteration's MAC
                enc.TransformBlock(working, 0, 8, mac, 0);
            }

            return mac;
        }
    }

    /// <summary>
    /// ISO 9797-1 MAC Algorithm 3 (Retail MAC – ANSI X9.19) with a double-length 16-byte 3DES key.
    /// </summary>
    public static byte[] ComputeRetailMac(byte[] doubleDesKey, byte[] data)
    {
        if (doubleDesKey.Length != 16)
            throw new ArgumentException("Retail MAC requires a 16-byte double-length 3DES key.");

        // The left half is used twice: for the CBC chain and for the final encryption. If both
        // halves are equal, the decrypt and encrypt cancel out and the result is the plain
        // CBC-MAC.
        byte[] key1 = doubleDesKey[..8];
        byte[] key2 = doubleDesKey[8..16];

        // Step 1: CBC-MAC with key1
        byte[] cbcMac = ComputeCbcMac(key1, data);

        // Step 2: Decrypt with key2 (single DES block)
        byte[] dec = new byte[8];
        // These are separate single-DES ECB steps, not TripleDES, because only the last block gets
        // the extra decrypt and encrypt.
        using (var des = DES.Create())
        {
            des.Mode    = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key     = key2;
            using var dec2 = des.CreateDecryptor();
            dec2.TransformBlock(cbcMac, 0, 8, dec, 0);
        }

        // Step 3: Encrypt with key1 (final MAC)
        byte[] result = new byte[8];
        using (var des = DES.Create())
        {
            des.Mode    = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key     = key1;
            using var enc = des.CreateEncryptor();
            enc.TransformBlock(dec, 0, 8, result, 0);
        }

        return result;
    }

    /// <summary>
    /// AES-CMAC (RFC 4493 / NIST SP 800-38B). Accepts a 16, 24 or 32 byte key.
    /// </summary>
    public static byte[] ComputeAesCmac(byte[] key, byte[] data)
    {
        if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            throw new ArgumentException("AES-CMAC requires a 16, 24, or 32-byte key.");

        // The subkeys depend only on the key. A complete final block is masked with k1, and a
        // padded or empty one with k2.
        var (k1, k2) = GenerateCmacSubkeys(key);

        const int blockSize  = 16;
        int       len        = data.Length;
        // At least one block is always processed. For example, 0 bytes gives 1 block, 16 bytes
        // gives 1, and 17 bytes gives 2.
        int       nBlocks    = Math.Max(1, (len + blockSize - 1) / blockSize);
        // Empty input is treated as an incomplete block. It is padded, not masked with k1.
        bool      lastFull   = len > 0 && len % blockSize == 0;
        byte[]    lastBlock  = new byte[blockSize];

        int lastBlockStart = (nBlocks - 1) * blockSize;
        int lastBlockLen   = len - lastBlockStart;

        if (lastFull)
        {
            Buffer.BlockCopy(data, lastBlockStart, lastBlock, 0, blockSize);
            XorInPlace(lastBlock, k1);
        }
        else
        {
            // For empty input lastBlockStart is 0 and lastBlockLen is 0, so nothing is copied. The
            // block then becomes 0x80 followed by zeros, XOR k2.
            Buffer.BlockCopy(data, lastBlockStart, lastBlock, 0, Math.Max(0, lastBlockLen));
            if (lastBlockLen < blockSize)
                lastBlock[lastBlockLen] = 0x80;
            XorInPlace(lastBlock, k2);
        }

        // CBC encrypt
        var x = new byte[blockSize];
        using var aes = Aes.Create();
        aes.Mode    = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key     = key;
        using var enc = aes.CreateEncryptor();

        // Every block except the last is chained without masking. The last block is handled after
        // the loop because it has already been masked.
        for (int b = 0; b < nBlocks - 1; b++)
        {
            byte[] block = data[(b * blockSize)..((b + 1) * blockSize)];
            XorInPlace(x, block);
            // The encryption is done in place. ECB with no padding over exactly one block allows
            // input and output to share a buffer.
            enc.TransformBlock(x, 0, blockSize, x, 0);
        }

        XorInPlace(x, lastBlock);
        enc.TransformBlock(x, 0, blockSize, x, 0);

        return x;
    }

    /// <summary>Pad data with zeros to the next multiple of <paramref name="blockSize"/>.</summary>
    public static byte[] ZeroPad(byte[] data, int blockSize = 8)
    {
        int rem = data.Length % blockSize;
        // Input that is already aligned, including an empty array, is returned as the same array
        // instance, not a copy.
        if (rem == 0) return data;
        var padded = new byte[data.Length + (blockSize - rem)];
        Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        return padded;
    }

    /// <summary>ISO/IEC 9797-1 Padding Method 2: append 0x80 then zero-fill to block boundary.</summary>
    public static byte[] Iso9797Pad(byte[] data, int blockSize = 8)
    {
        // A full block is always added. For example, 8 bytes becomes 16, 5 bytes becomes 8, and 0
        // bytes becomes 8 with 0x80 first. The 0x80 marker therefore always fits.
        int newLen = (data.Length / blockSize + 1) * blockSize;
        var padded = new byte[newLen];
        Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        padded[data.Length] = 0x80;
        return padded;
    }

    // -------------------------------------------------------------------
    // CMAC subkey generation (RFC 4493)
    // -------------------------------------------------------------------
    private static (byte[] k1, byte[] k2) GenerateCmacSubkeys(byte[] key)
    {
        // L is the encryption of an all-zero block under the key, per RFC 4493.
        var l = new byte[16];
        using var aes = Aes.Create();
        aes.Mode    = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key     = key;
        using var enc = aes.CreateEncryptor();
        enc.TransformBlock(l, 0, 16, l, 0);

        byte[] k1 = ShiftLeft1(l);
        // If the bit shifted out was 1, the value is reduced by the constant 0x87 in GF(2^128).
        if ((l[0] & 0x80) != 0) k1[15] ^= 0x87;

        // K2 is derived from K1, not from L, so this must run after K1 is complete.
        byte[] k2 = ShiftLeft1(k1);
        if ((k1[0] & 0x80) != 0) k2[15] ^= 0x87;

        return (k1, k2);
    }

    private static byte[] ShiftLeft1(byte[] data)
    {
        var res = new byte[data.Length];
        for (int i = 0; i < data.Length - 1; i++)
            res[i] = (byte)((data[i] << 1) | (data[i + 1] >> 7));
        res[^1] = (byte)(data[^1] << 1);
        return res;
    }

    /// <summary>
    /// The loop runs to target's length, so source must be at least as long.
    /// </summary>
    private static void XorInPlace(byte[] target, byte[] source)
    {
        for (int i = 0; i < target.Length; i++)
            target[i] ^= source[i];
    }
}
