namespace GalmeVik.Core.Crypto;

/// <summary>
/// ARQC (tag 9F26) over the ICC data a message carries.
///
/// Algorithm:
///   1. UDK from the issuer AC master key, PAN and PAN sequence number (EMV option A).
///   2. Session key from the UDK and the ATC (tag 9F36), EMV common session key.
///   3. The CDOL1 data the tags carry, in the recommended order: 9F02, 9F03, 9F1A, 95, 5F2A,
///      9A, 9C, 9F37, 82, 9F36, then the card's part of 9F10 (the CVR for Visa CVN 10 and
///      Mastercard, otherwise the whole issuer application data).
///   4. ARQC = ISO 9797-1 MAC algorithm 3 over the data padded with 80 00...
///
/// The scheme is read from the AID (4F, 84 or 9F06), the CVN from 9F10.
/// </summary>
public static class ArqcBuilder
{
    /// <summary>The ARQC and what it was computed from.</summary>
    public sealed record ArqcResult(string Scheme, string Cvn, string DataHex, string Arqc, string SessionKey);

    /// <summary>CDOL1 tags in the order their values are concatenated.</summary>
    private static readonly string[] CdolTags = ["9F02", "9F03", "9F1A", "95", "5F2A", "9A", "9C", "9F37", "82", "9F36"];

    private static readonly string[] AidTags = ["4F", "84", "9F06"];

    /// <summary>
    /// Compute the ARQC from the tag values (hex), the 32-hex-char AC master key, PAN and PAN
    /// sequence number. Throws ArgumentException with a readable message on bad input.
    /// </summary>
    public static ArqcResult Compute(IReadOnlyDictionary<string, string> tagValues, string acKey, string pan, string panSeq)
    {
        string key = (acKey ?? string.Empty).Trim();
        if (key.Length != 32 || !key.All(char.IsAsciiHexDigit))
            throw new ArgumentException("AC key must be exactly 32 hex chars (16-byte double-length key).", nameof(acKey));
        if (string.IsNullOrWhiteSpace(pan) || !pan.Trim().All(char.IsAsciiDigit))
            throw new ArgumentException("PAN must be digits only and not empty.", nameof(pan));

        string atc = TagHex(tagValues, "9F36")
            ?? throw new ArgumentException("The ICC data has no 9F36 (ATC), which the session key needs.", nameof(tagValues));
        if (atc.Length != 4)
            throw new ArgumentException($"9F36 (ATC) must be 2 bytes, got '{atc}'.", nameof(tagValues));

        string scheme = SchemeOf(tagValues);
        string iad = TagHex(tagValues, "9F10") ?? string.Empty;
        string cvn = CvnOf(scheme, iad);

        var data = new System.Text.StringBuilder();
        foreach (var tag in CdolTags)
            data.Append(TagHex(tagValues, tag));
        data.Append(IadPart(scheme, cvn, iad));

        string udk = EmvCryptoHelper.DeriveUdk(key, pan.Trim(), string.IsNullOrWhiteSpace(panSeq) ? "00" : panSeq);
        string sessionKey = EmvCryptoHelper.DeriveSessionKey(udk, atc);
        string dataHex = data.ToString();
        string arqc = EmvCryptoHelper.ComputeArqc(sessionKey, Convert.FromHexString(dataHex));

        return new ArqcResult(scheme, cvn, dataHex, arqc, sessionKey);
    }

    // -------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------

    /// <summary>The tag's value as upper-case hex, or null when absent or blank.</summary>
    private static string? TagHex(IReadOnlyDictionary<string, string> tagValues, string tag)
    {
        var match = tagValues.FirstOrDefault(kv => kv.Key.Trim().Equals(tag, StringComparison.OrdinalIgnoreCase));
        string value = (match.Value ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        if (value.Length == 0)
            return null;
        if (value.Length % 2 != 0 || !value.All(char.IsAsciiHexDigit))
            throw new ArgumentException($"Tag {tag} must be an even number of hex chars, got '{value}'.", nameof(tagValues));
        return value;
    }

    private static string SchemeOf(IReadOnlyDictionary<string, string> tagValues)
    {
        string aid = AidTags.Select(t => TagHex(tagValues, t)).FirstOrDefault(v => v != null) ?? string.Empty;
        return aid.Length < 10 ? "Unknown" : aid[..10] switch
        {
            "A000000003" => "Visa",
            "A000000004" => "Mastercard",
            "A000000025" => "Amex",
            "A000000065" => "JCB",
            "A000000152" => "Discover",
            "A000000333" => "UnionPay",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Visa 9F10: length, key index, CVN, CVR (format 2 starts 1F and puts the CVN second).
    /// The other schemes: key index, CVN, ...
    /// </summary>
    private static string CvnOf(string scheme, string iad)
    {
        int index = scheme == "Visa" && !iad.StartsWith("1F") ? 2 : 1;
        return iad.Length >= (index + 1) * 2 ? iad.Substring(index * 2, 2) : string.Empty;
    }

    private static string IadPart(string scheme, string cvn, string iad) => scheme switch
    {
        // Visa CVN 10: the CVR, bytes 4-7 (its length byte 03 and three bytes).
        "Visa" when cvn == "0A" && iad.Length >= 14 => iad.Substring(6, 8),
        // Mastercard M/Chip: the CVR, bytes 3-8.
        "Mastercard" when iad.Length >= 16 => iad.Substring(4, 12),
        _ => iad,
    };
}
