/*
 * Checks ArqcBuilder and ArpcBuilder against EmvReference, which computes the same values step by
 * step. Tags holds ICC data with a Visa AID, CdolData holds the bytes the ARQC should cover, and
 * SessionKey derives the key from Imk, Pan and ATC 0001. The ARPC tests feed the builder either
 * its own ARQC or a wrong one as 9F26. The remaining tests check that missing or malformed input
 * raises an ArgumentException naming the bad field.
 */
using GalmeVik.Core.Crypto;

namespace GalmeVik.Tests.Crypto;

/// <summary>
/// ARQC and ARPC over a known key and known ICC data, against the cryptogram computed from the
/// specification in <see cref="EmvReference"/>.
/// </summary>
public class ArqcArpcTests
{
    private const string Imk = "0123456789ABCDEFFEDCBA9876543210";
    private const string Pan = "4761739001010119";

    // Visa CVN 10: the CDOL1 data is 9F02 9F03 9F1A 95 5F2A 9A 9C 9F37 82 9F36 and the CVR
    // (bytes 4-7 of 9F10).
    private static Dictionary<string, string> Tags() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["4F"] = "A0000000031010",
        ["9F10"] = "06010A03A00000",
        ["9F02"] = "000000001000",
        ["9F03"] = "000000000000",
        ["9F1A"] = "0840",
        ["95"] = "0000000000",
        ["5F2A"] = "0840",
        ["9A"] = "261213",
        ["9C"] = "00",
        ["9F37"] = "12345678",
        ["82"] = "1800",
        ["9F36"] = "0001",
    };

    /// <summary>
    /// The CDOL1 values in the order given by the comment above, followed by 03A00000, which is
    /// bytes 4-7 of the 9F10 value 06 01 0A 03 A0 00 00.
    /// </summary>
    private const string CdolData = "000000001000" + "000000000000" + "0840" + "0000000000" + "0840"
                                    + "261213" + "00" + "12345678" + "1800" + "0001" + "03A00000";

    /// <summary>
    /// The ATC passed here, 0001, is the 9F36 value in Tags, so this key matches the one the
    /// builders derive.
    /// </summary>
    private static byte[] SessionKey() => EmvReference.SessionKey(EmvReference.Udk(Imk, Pan, "01"), "0001");

    [Fact]
    public void Arqc_is_the_mac_over_the_cdol1_data_under_the_session_key()
    {
        var result = ArqcBuilder.Compute(Tags(), Imk, Pan, "01");

        result.Scheme.ShouldBe("Visa");
        result.Cvn.ShouldBe("0A");
        result.DataHex.ShouldBe(CdolData);
        result.Arqc.ShouldBe(Convert.ToHexString(EmvReference.Mac(SessionKey(), Convert.FromHexString(CdolData))));
    }

    [Fact]
    public void Arpc_method1_answers_the_received_arqc_with_the_arc_from_de39()
    {
        var tags = Tags();
        string arqc = ArqcBuilder.Compute(tags, Imk, Pan, "01").Arqc;
        // Feeding the builder's own ARQC back as 9F26 is what makes ArqcVerified true below.
        tags["9F26"] = arqc;

        var ctx = ArpcBuilder.Compute(tags, Imk, Pan, "01", "00");

        // With response code "00", the ARC is its two characters as ASCII bytes, 0x30 0x30, which
        // show as 3030.
        string expected = Convert.ToHexString(EmvReference.ArpcMethod1(SessionKey(), Convert.FromHexString(arqc), [0x30, 0x30]));
        ctx.Arc.ShouldBe("3030");
        ctx.Arpc.ShouldBe(expected);
        // Method 1 issuer authentication data is the ARPC followed by the ARC.
        ctx.IssuerAuthenticationData.ShouldBe(expected + "3030");
        ctx.ArqcVerified.ShouldBeTrue();
        ctx.Scheme.ShouldBe("Visa");
    }

    [Fact]
    public void Arpc_method2_uses_the_csu_and_reports_an_arqc_mismatch()
    {
        var tags = Tags();
        // An arbitrary 9F26 value that does not match the computed ARQC.
        tags["9F26"] = "1122334455667788";

        var ctx = ArpcBuilder.Compute(tags, Imk, Pan, "01", "05", method: ArpcBuilder.Method.Method2, csu: "00820000");

        string expected = Convert.ToHexString(EmvReference.ArpcMethod2(SessionKey(), Convert.FromHexString("1122334455667788"), [0x00, 0x82, 0x00, 0x00]));
        ctx.Arpc.ShouldBe(expected);
        // Method 2 appends the CSU where Method 1 appends the ARC.
        ctx.IssuerAuthenticationData.ShouldBe(expected + "00820000");
        ctx.ArqcVerified.ShouldBeFalse();
        ctx.ReceivedArqc.ShouldBe("1122334455667788");
        // ExpectedArqc is the value computed from the unchanged tags, so a mismatch reports both
        // the received and the expected ARQC.
        ctx.ExpectedArqc.ShouldBe(ArqcBuilder.Compute(Tags(), Imk, Pan, "01").Arqc);
    }

    [Theory]
    [InlineData(null, "00", "Method1", null, Imk, "9F26")]
    [InlineData("1122334455667788", "", "Method1", null, Imk, "DE 39")]
    [InlineData("1122334455667788", "00", "Method2", null, Imk, "CSU")]
    [InlineData("1122334455667788", "00", "Method1", null, "0123", "AC key")]
    [InlineData("1122", "00", "Method1", null, Imk, "8 bytes")]
    public void Bad_input_throws_a_readable_message(string? arqc, string rc, string method, string? csu, string key, string mentions)
    {
        var tags = Tags();
        // A null arqc leaves 9F26 out of the tags entirely.
        if (arqc != null) tags["9F26"] = arqc;

        // Worked cases: no 9F26, an empty response code, Method2 without a CSU, a 4-digit AC key,
        // and a 2-byte ARQC. Each must throw a message that names the faulty field.
        Should.Throw<ArgumentException>(() => ArpcBuilder.Compute(tags, key, Pan, "01", rc, Enum.Parse<ArpcBuilder.Method>(method), csu))
            .Message.ShouldContain(mentions);
    }

    [Fact]
    public void Arqc_without_an_atc_throws_a_readable_message()
    {
        // Removing 9F36 takes away the ATC that the session key is derived from.
        var tags = Tags();
        tags.Remove("9F36");

        Should.Throw<ArgumentException>(() => ArqcBuilder.Compute(tags, Imk, Pan, "01")).Message.ShouldContain("9F36");
    }
}
