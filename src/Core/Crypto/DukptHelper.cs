using System.Security.Cryptography;

namespace GalmeVik.Core.Crypto;

/// <summary>
/// Derives DUKPT keys from a BDK and a KSN (ANSI X9.24).
///
/// DUKPT gives each transaction its own key. That way a captured PIN block tells
/// nobody anything about the PINs before or after it.
/// </summary>
public static class DukptHelper
{
    /// <summary>
    /// The counter occupies the low 21 bits of the KSN, so the derivation walks bits 20 down to 0.
    /// </summary>
    private const int CounterBits = 21;

    // The X9.24 key-generation mask (C0C0C0C0...) and the PIN-key variant (...00FF).
    private static readonly byte[] KeyMask =
        Convert.FromHexString("C0C0C0C000000000C0C0C0C000000000");
    /// <summary>
    /// XORed into the transaction key to give the PIN key; the FF lands on the last byte of each
    /// 8-byte half.
    /// </summary>
    private static readonly byte[] PinVariant =
        Convert.FromHexString("00000000000000FF00000000000000FF");

    /// <summary>
    /// The IPEK - the Initial PIN Encryption Key - from the BDK and the first KSN.
    ///
    /// X9.24 double-length BDK:
    ///     IPEK = TDEA(BDK, KSN') || TDEA(BDK xor C0C0C0C000000000C0C0C0C000000000, KSN')
    /// where KSN' is the leftmost 8 bytes of the KSN with the counter cleared.
    /// </summary>
    public static string DeriveIpek(string bdkHex, string ksnHex)
    {
        var bdk = ParseKey(bdkHex, "BDK");
        // The IPEK comes from the KSN with the counter zeroed - only the base and serial are used.
        var data = ClearCounter(ParseKsn(ksnHex)).Take(8).ToArray();

        // The left half is the KSN base encrypted under the BDK as given.
        var left = TripleDesEcb(bdk, data);

        // The BDK is cloned so the masked copy never alters the key used for the left half.
        var inverted = (byte[])bdk.Clone();
        for (int i = 0; i < inverted.Length; i++)
            inverted[i] ^= KeyMask[i % KeyMask.Length];

        var right = TripleDesEcb(inverted, data);

        // The result is always 32 hex characters: two 8-byte TDEA outputs.
        return Convert.ToHexString(left.Concat(right).ToArray());
    }

    /// <summary>
    /// The transaction key for a given KSN.
    ///
    /// A DUKPT KSN is 10 bytes: the key serial number in the high bits and the
    /// 21-bit transaction counter in the low bits (the low five bits of byte 7
    /// and bytes 8..9).
    /// The transaction key is the IPEK run through a non-reversible "future key"
    /// step once for each set bit of the counter, so a key for a later
    /// transaction can only be computed forwards, never backwards.
    /// </summary>
    public static Derivation Derive(string bdkHex, string ksnHex)
    {
        var ksn = ParseKsn(ksnHex);
        // The IPEK is derived from the same KSN string, so the counter in it is ignored there and
        // only used below.
        var ipek = DeriveIpek(bdkHex, ksnHex);
        var counter = ReadCounter(ksn);

        // The transaction key is built from the IPEK bytes, not from the BDK directly.
        var transaction = DeriveTransactionKey(Convert.FromHexString(ipek), ksn);

        // The variant is applied to a copy so the transaction key returned alongside stays
        // unmasked.
        var pinKey = (byte[])transaction.Clone();
        for (int i = 0; i < pinKey.Length; i++)
            pinKey[i] ^= PinVariant[i];

        return new Derivation(
            Ipek: ipek,
            TransactionKey: Convert.ToHexString(transaction),
            PinKey: Convert.ToHexString(pinKey),
            Counter: counter);
    }

    private static byte[] DeriveTransactionKey(byte[] ipek, byte[] ksn)
    {
        // Cloned because GenerateKey replaces the key each round and the caller's IPEK must stay
        // intact.
        var key = (byte[])ipek.Clone();
        int counter = ReadCounter(ksn);

        // The register starts as the rightmost 8 bytes of the KSN with the counter zeroed.
        var register = ClearCounter(ksn).Skip(2).Take(8).ToArray();

        // Walk the counter bits from most significant to least. Only the bits
        // that are set contribute to this transaction's key.
        for (int bit = CounterBits - 1; bit >= 0; bit--)
        {
            int mask = 1 << bit;
            if ((counter & mask) == 0) continue;

            // Bits accumulate in the register, so each later step encrypts the counter so far; for
            // counter 5 the register holds 4, then 5.
            SetCounterBit(register, mask);
            key = GenerateKey(key, register);
        }

        return key;
    }

    /// <summary>
    /// The X9.24 non-reversible key generation step: the data is encrypted
    /// under the key with the X9.24 mask, and under the key itself, and the pair
    /// is concatenated in that order. This is the one-way function - it cannot
    /// be run backwards to reveal a previous key.
    /// </summary>
    private static byte[] GenerateKey(byte[] key, byte[] data)
    {
        // Encrypt is the single-DES-with-whitening step on the unmasked key.
        var rightHalf = Encrypt(key, data);

        var inverted = (byte[])key.Clone();
        for (int i = 0; i < inverted.Length; i++)
            inverted[i] ^= KeyMask[i];

        var leftHalf = Encrypt(inverted, data);

        // The masked result goes first, then the unmasked one; swapping them changes every derived
        // key.
        return leftHalf.Concat(rightHalf).ToArray();
    }

    private static byte[] Encrypt(byte[] key, byte[] data)
    {
        // XOR with the right half of the key, DES under the left half,
        // then XOR with the right half again.
        var k1 = key.Take(8).ToArray();
        // Expects a 16-byte key; a shorter key leaves k2 short and the XOR loops throw.
        var k2 = key.Skip(8).Take(8).ToArray();

        var xored = new byte[8];
        for (int i = 0; i < 8; i++)
            xored[i] = (byte)(data[i] ^ k2[i]);

        var encrypted = SingleDesEcb(k1, xored);
        for (int i = 0; i < 8; i++)
            encrypted[i] ^= k2[i];

        return encrypted;
    }

    private static byte[] ParseKsn(string ksnHex)
    {
        var clean = KeyTools.Clean(ksnHex);
        if (clean.Length == 0)
            throw new ArgumentException("No KSN supplied.");
        // Twenty hex characters is the full 10-byte KSN; anything longer is refused rather than
        // truncated.
        if (clean.Length > 20)
            throw new ArgumentException($"A KSN is at most 10 bytes; got {clean.Length / 2}.");

        // A short KSN is left-padded with F's - the counter occupies the least
        // significant bits.
        var padded = clean.PadLeft(20, 'F');
        // Always 10 bytes, so the fixed indexes 7, 8 and 9 used elsewhere are always in range.
        return Convert.FromHexString(padded);
    }

    private static byte[] ParseKey(string keyHex, string name)
    {
        var clean = KeyTools.Clean(keyHex);
        // Only double-length keys are accepted, matching the 16-byte inputs the TDEA and masking
        // steps assume.
        if (clean.Length != 32)
            throw new ArgumentException($"The {name} must be a double-length (32 hex character) key.");
        return Convert.FromHexString(clean);
    }

    /// <summary>
    /// The 21-bit transaction counter carried in the KSN.
    /// </summary>
    public static int ReadCounter(byte[] ksn)
        => ((ksn[7] & 0x1F) << 16) | (ksn[8] << 8) | ksn[9];

    public static int ReadCounter(string ksnHex) => ReadCounter(ParseKsn(ksnHex));

    /// <summary>
    /// The KSN with the counter bits cleared - the serial number and the base
    /// identity together, which is what the IPEK is derived from.
    /// </summary>
    private static byte[] ClearCounter(byte[] ksn)
    {
        var cleared = (byte[])ksn.Clone();
        // 0xE0 keeps the top three bits of byte 7, which belong to the serial number.
        cleared[7] &= 0xE0;   // keep the high three bits, clear the five counter bits
        cleared[8] = 0;
        cleared[9] = 0;
        return cleared;
    }

    private static void SetCounterBit(byte[] register, int mask)
    {
        // The register is the KSN from byte 2, so register bytes 5..7 are KSN bytes 7..9 where the
        // counter sits.
        register[5] |= (byte)((mask >> 16) & 0x1F);
        register[6] |= (byte)((mask >> 8) & 0xFF);
        register[7] |= (byte)(mask & 0xFF);
    }

    private static byte[] SingleDesEcb(byte[] key8, byte[] data8)
    {
        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        using var enc = des.CreateEncryptor(key8, null);
        return enc.TransformFinalBlock(data8, 0, 8);
    }

    private static byte[] TripleDesEcb(byte[] key16, byte[] data8)
    {
        using var tdes = TripleDES.Create();
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.None;
        using var enc = tdes.CreateEncryptor(key16, null);
        return enc.TransformFinalBlock(data8, 0, 8);
    }

    public sealed record Derivation(
        string Ipek,
        string TransactionKey,
        string PinKey,
        int Counter);
}
