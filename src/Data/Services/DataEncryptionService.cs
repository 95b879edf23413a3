/*
 * Encrypts and decrypts strings with AES-GCM under a 32-byte key, given directly or derived from a
 * passphrase with PBKDF2-SHA256. Encrypt returns Base64 of nonce, then tag, then ciphertext, and
 * Decrypt slices in that same order. An empty or null string maps to an empty string both ways.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalmeVik.Data.Services;

public class DataEncryptionService
{
    private readonly byte[] _key;

    public DataEncryptionService(byte[] key32Bytes)
    {
        // Exactly 32 bytes selects AES-256, and the array is kept by reference.
        if (key32Bytes.Length != 32)
            throw new ArgumentException("Encryption key must be 32 bytes.");
        _key = key32Bytes;
    }

    public static DataEncryptionService FromPassphrase(string passphrase, byte[]? salt = null)
    {
        // Without a salt, the same passphrase always yields the same key.
        salt ??= DeriveDefaultSalt();
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase),
            salt,
            iterations: 310_000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 32);
        return new DataEncryptionService(key);
    }

    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return string.Empty;

        byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);
        // A fresh random 12-byte nonce per call, so equal plaintexts give different outputs.
        byte[] nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        RandomNumberGenerator.Fill(nonce);
        byte[] ciphertext = new byte[plainBytes.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using var aes = new AesGcm(_key, tag.Length);
        aes.Encrypt(nonce, plainBytes, ciphertext, tag);

        // Example: 5 plaintext bytes give 12 + 16 + 5 = 33 bytes, which is 44 Base64 characters.
        byte[] combined = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, combined, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length + tag.Length, ciphertext.Length);
        return Convert.ToBase64String(combined);
    }

    public string Decrypt(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return string.Empty;

        byte[] combined = Convert.FromBase64String(encryptedBase64);
        int nLen = AesGcm.NonceByteSizes.MaxSize;
        int tLen = AesGcm.TagByteSizes.MaxSize;
        // Input shorter than 28 bytes makes these slices throw.
        byte[] nonce = combined[..nLen];
        byte[] tag = combined[nLen..(nLen + tLen)];
        byte[] ciphertext = combined[(nLen + tLen)..];
        byte[] plain = new byte[ciphertext.Length];

        using var aes = new AesGcm(_key, tLen);
        // Throws if the key, nonce, tag or ciphertext do not match.
        aes.Decrypt(nonce, ciphertext, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveDefaultSalt() => SHA256.HashData(Encoding.UTF8.GetBytes("Iso8583SimulatorSaltV1"));
}
