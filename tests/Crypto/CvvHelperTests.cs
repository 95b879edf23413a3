/*
 * Checks CvvHelper's CVV against one fixed vector, that CVV2 and iCVV equal the CVV computed with
 * service codes 000 and 999 and differ from each other, and that a malformed PAN, expiry or key
 * throws an ArgumentException whose message names the bad part.
 */
using GalmeVik.Core.Crypto;

namespace GalmeVik.Tests.Crypto;

public class CvvHelperTests
{
    // Published CVV test vector: PAN 4123456789012345, expiry 8701, service code 101,
    // CVK-A 0123456789ABCDEF, CVK-B FEDCBA9876543210 gives CVV 561.
    [Fact]
    public void Cvv_matches_the_published_vector()
    {
        CvvHelper.ComputeCvv("4123456789012345", "8701", "0123456789ABCDEFFEDCBA9876543210", "101").ShouldBe("561");
    }

    [Fact]
    public void Cvv2_and_icvv_are_the_cvv_with_service_codes_000_and_999()
    {
        const string pan = "4123456789012345", exp = "8701", cvk = "0123456789ABCDEFFEDCBA9876543210";
        CvvHelper.ComputeCvv2(pan, exp, cvk).ShouldBe(CvvHelper.ComputeCvv(pan, exp, cvk, "000"));
        CvvHelper.ComputeIcvv(pan, exp, cvk).ShouldBe(CvvHelper.ComputeCvv(pan, exp, cvk, "999"));
        CvvHelper.ComputeCvv2(pan, exp, cvk).ShouldNotBe(CvvHelper.ComputeIcvv(pan, exp, cvk));
    }

    /// <summary>
    /// Each row breaks one input: an 8-digit PAN, a 3-digit expiry, or a 16-hex-digit key where the
    /// valid key has 32; the message must contain the given word.
    /// </summary>
    [Theory]
    [InlineData("41234567", "8701", "0123456789ABCDEFFEDCBA9876543210", "PAN")]
    [InlineData("4123456789012345", "870", "0123456789ABCDEFFEDCBA9876543210", "Expiry")]
    [InlineData("4123456789012345", "8701", "0123456789ABCDEF", "CVK")]
    public void Bad_input_throws_a_readable_message(string pan, string expiry, string cvk, string mentions)
    {
        Should.Throw<ArgumentException>(() => CvvHelper.ComputeCvv(pan, expiry, cvk, "101")).Message.ShouldContain(mentions);
    }
}
