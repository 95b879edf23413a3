/*
 * Builds a response with ResponderEngine.BuildResponse from a JSON template whose DE 55 asks for
 * tag 91 automatically, and checks the result against EmvReference's own ARPC method 1
 * computation. The request's ARQC comes from ArqcBuilder over the same ATC and unpredictable
 * number the request's DE 55 carries, so the ARQC is verified. Without issuer keys the tag is
 * skipped and a reason is reported instead.
 */
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Engine.Execution;
using GalmeVik.Tests.Crypto;

namespace GalmeVik.Tests.Execution;

/// <summary>The responder's answer to a request carrying an ARQC.</summary>
public class ResponderEngineTests
{
    private const string Imk = "0123456789ABCDEFFEDCBA9876543210";
    private const string Pan = "4761739001010119";

    private const string Template = """
        {"fields":[
          {"fieldNumber":11,"allowDE":true,"generateMethod":"Echo"},
          {"fieldNumber":39,"allowDE":true,"generateMethod":"Static","value":"00"},
          {"fieldNumber":55,"allowDE":true,"composition":"Tlv","subFields":[
            {"name":"91 - Issuer Authentication Data","allowDE":true,"generateMethod":"Auto","order":1}]}]}
        """;

    private static IsoMessage Request(string arqc) => new()
    {
        Mti = "0100",
        Fields = new()
        {
            [2] = Pan,
            [11] = "000042",
            // 9F26, 9F36 and 9F37 as TLV.
            [55] = "9F2608" + arqc + "9F3602000A9F370412345678",
        },
    };

    [Fact]
    public void Tag_91_carries_the_method1_arpc_and_arc_over_the_received_arqc()
    {
        var data = new Dictionary<string, string> { ["9F36"] = "000A", ["9F37"] = "12345678" };
        string arqc = ArqcBuilder.Compute(data, Imk, Pan, "00").Arqc;

        var build = ResponderEngine.BuildResponse(Template, null, Request(arqc),
            new ResponderEngine.IssuerKeys(Imk, Pan, "00"));

        byte[] sk = EmvReference.SessionKey(EmvReference.Udk(Imk, Pan, "00"), "000A");
        // The ARC here is 3030, the ASCII form of "00". Tag 91 is 0A (10) bytes long: the 8-byte
        // ARPC followed by those two ARC bytes.
        string arpc = Convert.ToHexString(EmvReference.ArpcMethod1(sk, Convert.FromHexString(arqc), [0x30, 0x30]));
        build.Message.Mti.ShouldBe("0110");
        build.Message.Fields[11].ShouldBe("000042");
        build.Message.Fields[55].ShouldBe("910A" + arpc + "3030");
        build.Arpc!.ArqcVerified.ShouldBeTrue();
        build.ArpcSkippedReason.ShouldBeNull();
    }

    [Fact]
    public void Without_issuer_keys_tag_91_is_skipped_with_a_reason()
    {
        // This test passes the MTI 0110 explicitly. The first test passes null and still gets 0110
        // from the 0100 request.
        var build = ResponderEngine.BuildResponse(Template, "0110", Request("1122334455667788"));

        build.Arpc.ShouldBeNull();
        build.ArpcSkippedReason!.ShouldContain("AC key");
    }
}
