using System.Security.Cryptography;

namespace GalmeVik.Tests.Crypto;

/// <summary>
/// The EMV cryptogram steps written out from the specification (EMV Book 2, Annex A1.4 option A
/// card key, A1.3 common session key, ISO 9797-1 MAC algorithm 3 with padding method 2,
/// ARPC methods 1 and 2), independently of the program's code, to check it against.
/// </summary>
public static class EmvReference
{
    public static byte[] Udk(string imkHex, string pan, string psn)
    {
        byte[] imk = Convert.FromHexString(imkHex);
        string y = (pan + psn)[^16..];
        byte[] left = Tdes(imk, Convert.FromHexString(y));
        byte[] right = Tdes(imk, Convert.FromHexString(y).Select(b => (byte)~b).ToArray());
        return [.. left, .. right];
    }

    public static byte[] SessionKey(byte[] udk, string atcHex)
    {
        byte[] atc = Convert.FromHexString(atcHex);
        return [.. Tdes(udk, [atc[0], atc[1], 0xF0, 0, 0, 0, 0, 0]), .. Tdes(udk, [atc[0], atc[1], 0x0F, 0, 0, 0, 0, 0])];
    }

    /// <summary>ISO 9797-1 MAC algorithm 3: single-DES CBC under KL, the last block then D(KR), E(KL).</summary>
    public static byte[] Mac(byte[] key, byte[] data)
    {
        int padded = (data.Length / 8 + 1) * 8;
        byte[] block = new byte[padded];
        data.CopyTo(block, 0);
        block[data.Length] = 0x80;

        using var kl = DES.Create();
        kl.Key = key[..8];
        using var kr = DES.Create();
        kr.Key = key[8..16];
        byte[] h = kl.EncryptCbc(block, new byte[8], PaddingMode.None)[^8..];
        return kl.EncryptEcb(kr.DecryptEcb(h, PaddingMode.None), PaddingMode.None);
    }

    /// <summary>ARPC method 1: 3DES(SK, ARQC XOR (ARC || 00 00 00 00 00 00)).</summary>
    public static byte[] ArpcMethod1(byte[] sk, byte[] arqc, byte[] arc)
    {
        byte[] x = (byte[])arqc.Clone();
        x[0] ^= arc[0];
        x[1] ^= arc[1];
        return Tdes(sk, x);
    }

    /// <summary>ARPC method 2: the leftmost 4 bytes of MAC(SK, ARQC || CSU).</summary>
    public static byte[] ArpcMethod2(byte[] sk, byte[] arqc, byte[] csu) => Mac(sk, [.. arqc, .. csu])[..4];

    private static byte[] Tdes(byte[] key16, byte[] block)
    {
        using var tdes = TripleDES.Create();
        tdes.Key = [.. key16, .. key16[..8]];
        return tdes.EncryptEcb(block, PaddingMode.None);
    }
}
