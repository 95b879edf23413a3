namespace GalmeVik.Core.Crypto;

/// <summary>
/// ARPC and tag 91 (Issuer Authentication Data) for a response, from the request's ICC data.
///
/// The expected ARQC is computed as <see cref="ArqcBuilder"/> computes it and compared with the
/// received 9F26; the ARPC is always worked out from the received value, under the same session
/// key.
///   Method 1: ARPC = 3DES(SK, ARQC XOR ARC || 00..00);   tag 91 = ARPC (8 bytes) + ARC (2 bytes).
///   Method 2: ARPC = MAC(SK, ARQC || CSU), left 4 bytes; tag 91 = ARPC (4 bytes) + CSU (4 bytes).
/// The ARC is the response code (DE 39) in ASCII, so "00" gives 3030.
/// </summary>
public static class ArpcBuilder
{
    public enum Method { Method1, Method2 }

    /// <summary>The computed ARPC and the ARQC check made on the way.</summary>
    public sealed record ArpcContext(
        string Scheme,
        string Cvn,
        string Arc,
        string Arpc,
        string IssuerAuthenticationData,
        bool ArqcVerified,
        string ReceivedArqc,
        string ExpectedArqc);

    /// <summary>
    /// Compute the ARPC and tag 91 from the request's tags (hex), the AC master key, PAN, PAN
    /// sequence number and the response code. Method 2 needs the CSU (8 hex chars).
    /// Throws ArgumentException with a readable message on bad input.
    /// </summary>
    public static ArpcContext Compute(
        IReadOnlyDictionary<string, string> datasets, string acKey, string pan, string panSeqNo,
        string responseCode, Method method = Method.Method1, string? csu = null)
    {
        string received = datasets
            .FirstOrDefault(kv => kv.Key.Trim().Equals("9F26", StringComparison.OrdinalIgnoreCase))
            .Value?.Replace(" ", string.Empty).ToUpperInvariant() ?? string.Empty;
        if (received.Length != 16 || !received.All(char.IsAsciiHexDigit))
            throw new ArgumentException(received.Length == 0
                ? "The request's ICC data has no 9F26 (ARQC)."
                : $"9F26 (ARQC) must be 8 bytes, got '{received}'.", nameof(datasets));

        string rc = (responseCode ?? string.Empty).Trim();
        if (rc.Length != 2)
            throw new ArgumentException(rc.Length == 0
                ? "The response has no response code (DE 39) to build the ARC from."
                : $"Response code (DE 39) must be 2 characters, got '{rc}'.", nameof(responseCode));
        string arc = Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(rc));

        var expected = ArqcBuilder.Compute(datasets, acKey, pan, panSeqNo);

        string arpc;
        string tag91;
        if (method == Method.Method2)
        {
            string csuHex = (csu ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (csuHex.Length != 8 || !csuHex.All(char.IsAsciiHexDigit))
                throw new ArgumentException(csuHex.Length == 0
                    ? "ARPC Method 2 needs a CSU, and the card has none."
                    : $"CSU must be 8 hex chars (4 bytes), got '{csuHex}'.", nameof(csu));
            arpc = EmvCryptoHelper.GenerateArpcMethod2(expected.SessionKey, received, csuHex);
            tag91 = arpc + csuHex;
        }
        else
        {
            arpc = EmvCryptoHelper.GenerateArpcMethod1(expected.SessionKey, received, arc);
            tag91 = arpc + arc;
        }

        return new ArpcContext(
            expected.Scheme,
            expected.Cvn,
            arc,
            arpc,
            tag91,
            string.Equals(expected.Arqc, received, StringComparison.OrdinalIgnoreCase),
            received,
            expected.Arqc);
    }
}
