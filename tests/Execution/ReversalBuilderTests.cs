/*
 * Tests call ReversalBuilder.Build and ResolveMti directly on a fixed 0200 request. They check the
 * resulting fields, the MTI, the echo count and the notes. Each test builds its own request
 * through Request(), so no state carries over between tests.
 */
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Engine.Execution;
using static GalmeVik.Tests.Execution.TestCaseValueResolverTests;

namespace GalmeVik.Tests.Execution;

/// <summary>
/// Pure translation from a request's parsed fields plus a configured reversal spec to a
/// concrete message, exercised directly.
/// </summary>
public class ReversalBuilderTests
{
    /// <summary>
    /// The request deliberately has no DE-39 and no DE-56, so tests can tell a missing-source case
    /// apart from a configured value.
    /// </summary>
    private static IsoMessage Request() => new IsoMessage
    {
        Mti = "0200",
        SpecProfileName = "Test",
        Fields = new()
        {
            [2] = "4111111111111111",
            [3] = "000000",
            [4] = "000000002000",
            [11] = "000001",
            [12] = "120000",
            [37] = "000000000001",
            [49] = "USD",
        },
    };

    /// <summary>
    /// An empty mti falls through to ResolveMti's class-digit swap, so the reversal of the 0200
    /// request gets 0400.
    /// </summary>
    private static IsoMessage Reverse(string json, IsoMessage? original = null, string mti = "")
    {
        var built = ReversalBuilder.Build(json, mti, original ?? Request(), LookupResolver(), null, 0);
        return built.Message;
    }

    [Fact]
    public void Value_sets_the_field_and_echo_without_a_request_value_leaves_it_out()
    {
        var rev = Reverse("""
            {"fields":[
              {"fieldNumber":2,"allowDE":true,"generateMethod":"Auto","dataType":"N","maxLength":16},
              {"fieldNumber":39,"allowDE":true,"generateMethod":"Echo","value":"400"},
              {"fieldNumber":56,"allowDE":true,"generateMethod":"Static","value":"271019141500"}
            ]}
            """);

        // No MTI was configured, so the request's 0200 has its class digit set to 4.
        rev.Mti.ShouldBe("0400");
        // Auto regenerates the PAN, so it is expected to differ from the request's
        // 4111111111111111.
        rev.Fields[2].ShouldNotBe("4111111111111111");
        rev.Fields.ContainsKey(39).ShouldBeFalse(); // the request carries no DE-39 to echo
        rev.Fields[56].ShouldBe("271019141500");
    }

    [Fact]
    public void Copy_pulls_the_value_from_the_named_original_field()
    {
        var rev = Reverse("""
            {"fields":[{"fieldNumber":37,"allowDE":true,"generateMethod":"Copy","copyFromField":11}]}
            """);

        // The copy branch takes original DE-11, "000001", and places it in DE-37, replacing the
        // request's own "000000000001".
        rev.Fields[37].ShouldBe("000001");
    }

    [Fact]
    public void Opting_out_of_echo_counts_no_echo()
    {
        var built = ReversalBuilder.Build(
            """{"fields":[{"fieldNumber":2,"allowDE":true,"generateMethod":"Auto","dataType":"N","maxLength":16,"echo":false}]}""",
            string.Empty,
            Request(),
            LookupResolver(),
            null,
            0);

        // With echo off and no copyFromField, the entry takes neither the copy branch nor the echo
        // branch, so the echo counter stays at zero.
        built.Echoed.ShouldBe(0);
        built.Notes.Any(n => n.Contains("set to echo", StringComparison.Ordinal)).ShouldBeFalse();
    }

    [Fact]
    public void Echo_without_a_request_value_is_reported_and_left_out()
    {
        // The echo flag sends this entry to the echo branch. The request has no DE-39, so the
        // branch removes the field and adds a "left out" note.
        var built = ReversalBuilder.Build(
            """{"fields":[{"fieldNumber":39,"allowDE":true,"generateMethod":"Copy","value":"400","echo":true}]}""",
            string.Empty,
            Request(),
            LookupResolver(),
            null,
            0);

        built.Message.Fields.ContainsKey(39).ShouldBeFalse();
        built.Notes.Any(n => n.Contains("left out", StringComparison.Ordinal)).ShouldBeTrue();
    }

    [Fact]
    public void Unresolvable_fields_are_reported()
    {
        // A copyFromField of 0 fails the CopyFrom > 0 check, so the copy branch never runs. If the
        // resolver yields no value, the later pass records a "left out" note.
        var built = ReversalBuilder.Build(
            """{"fields":[{"fieldNumber":7,"allowDE":true,"generateMethod":"Copy","copyFromField":0}]}""",
            string.Empty,
            Request(),
            LookupResolver(),
            null,
            0);

        built.Notes.Any(n => n.Contains("left out", StringComparison.Ordinal)).ShouldBeTrue();
    }

    [Fact]
    public void Empty_configuration_builds_only_the_mti()
    {
        // Empty JSON gives no stored entries, which adds the "only its MTI" note and leaves the
        // fields empty.
        var built = ReversalBuilder.Build(string.Empty, string.Empty, Request(), LookupResolver(), null, 0);

        built.Message.Fields.Count.ShouldBe(0);
        built.Message.Mti.ShouldBe("0400"); // class digit set from the request
        built.Notes.Any().ShouldBeTrue();
    }

    [Fact]
    public void Configured_mti_wins_over_the_swap()
    {
        var built = ReversalBuilder.Build(string.Empty, "0400", Request(), LookupResolver(), null, 0);
        built.Message.Mti.ShouldBe("0400");
    }

    [Theory]
    [InlineData("0200", "0400")]
    [InlineData("0100", "0400")]
    [InlineData("0800", "0400")]
    [InlineData("12", "12")]
    public void Swaps_the_class_digit_only(string request, string expected)
    {
        // A request MTI that is not four characters long, such as "12", is returned unchanged
        // instead of being swapped.
        ReversalBuilder.ResolveMti(string.Empty, request).ShouldBe(expected);
    }
}
