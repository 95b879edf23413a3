/*
 * Exercises TestCaseValueResolver.ResolveTestCaseValues. It turns a test case's stored JSON, which
 * holds headers and fields that each have a generate method, together with an optional card
 * profile and optional request values, into a field dictionary and a header dictionary. The cases
 * cover static values, card data, placeholders, auto values per data type, a DE 55 TLV whose ARQC
 * is checked against EmvReference, copied subfields, unreadable JSON roots and the stored ATC
 * counter. The ATC test writes to the shared database and recreates the counter table afterwards.
 */
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Execution;
using GalmeVik.Tests.Crypto;
using GalmeVik.Tests.MainWindow;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.Execution;

/// <summary>
/// Resolving a test case's stored field JSON into the values a message is built from.
/// </summary>
public class TestCaseValueResolverTests
{
    /// <summary>A resolver as the engine uses it, logging nowhere.</summary>
    public static TestCaseValueResolver LookupResolver() => new(NullLogger.Instance);

    /// <summary>
    /// The card the tests resolve against: its AcKey drives the ARQC, and its ICvv is what track 2
    /// carries once DE 55 is present.
    /// </summary>
    private static CardProfileDto Card() => new()
    {
        Name = "Test card",
        Pan = "4761739001010119",
        PanSeqNo = "01",
        Expiry = "2512",
        ServiceCode = "201",
        Cvv = "123",
        ICvv = "987",
        Track2 = "4761739001010119=25122010000012300000",
        AcKey = "0123456789ABCDEFFEDCBA9876543210",
    };

    [Fact]
    public void Stored_fields_resolve_with_headers_card_data_and_placeholders()
    {
        var (fields, headers) = LookupResolver().ResolveTestCaseValues("""
            {"headers":[{"name":"TPDU","value":"6000010000"},{"name":"Blank","value":""}],
             "fields":[
               {"fieldNumber":0,"allowDE":true,"generateMethod":"Static","value":"0200"},
               {"fieldNumber":1,"allowDE":true,"generateMethod":"Static","value":"FFFF"},
               {"fieldNumber":2,"allowDE":true,"generateMethod":"CardData","cardDataItem":"Automatic"},
               {"fieldNumber":3,"allowDE":false,"generateMethod":"Static","value":"000000"},
               {"fieldNumber":4,"allowDE":true,"generateMethod":"Static","value":"000000001000"},
               {"fieldNumber":14,"allowDE":true,"generateMethod":"Static","value":"{{CARD.EXPIRY}}"},
               {"fieldNumber":41,"allowDE":true,"generateMethod":"Static","value":""}]}
            """, Card(), 1);

        // The header with an empty value is dropped, so only TPDU remains.
        headers.ShouldBe(new Dictionary<string, string> { ["TPDU"] = "6000010000" });
        // Field 0 and 1 are skipped, as are disabled and blank fields.
        fields.Keys.Order().ShouldBe([2, 4, 14]);
        // Field 2 uses CardData with Automatic and gets the card's PAN; field 14 gets the card's
        // expiry through the {{CARD.EXPIRY}} placeholder.
        fields[2].ShouldBe("4761739001010119");
        fields[4].ShouldBe("000000001000");
        fields[14].ShouldBe("2512");
    }

    [Fact]
    public void Card_data_without_a_card_leaves_the_field_out()
    {
        // CardData with a null card yields no value, and the field is left out rather than set to
        // an empty string.
        var (fields, _) = LookupResolver().ResolveTestCaseValues(
            """{"fields":[{"fieldNumber":2,"allowDE":true,"generateMethod":"CardData"}]}""", null, 1);

        fields.ShouldBeEmpty();
    }

    /// <summary>
    /// Each row gives a data type, a maximum length and the shape the auto value must take. For
    /// example, B yields two hex digits per byte, so a length of 8 gives 16 digits, and the
    /// date-time types keep month, hour, minute and second within range.
    /// </summary>
    [Theory]
    [InlineData("N", 12, "^[0-9]{12}$")]
    [InlineData("AN", 8, "^[A-Z0-9]{8}$")]
    [InlineData("ANS", 15, "^[A-Z0-9]{15}$")]
    [InlineData("B", 8, "^[0-9A-F]{16}$")]
    [InlineData("MMDDhhmmss", 10, "^(0[1-9]|1[0-2])[0-3][0-9][0-2][0-9][0-5][0-9][0-5][0-9]$")]
    [InlineData("YYMM", 4, "^[0-9]{2}(0[1-9]|1[0-2])$")]
    [InlineData("hhmmss", 6, "^[0-2][0-9][0-5][0-9][0-5][0-9]$")]
    public void Auto_values_fit_the_declared_type_and_length(string dataType, int maxLength, string pattern)
    {
        var json = $$"""{"fields":[{"fieldNumber":48,"allowDE":true,"generateMethod":"Auto","dataType":"{{dataType}}","maxLength":{{maxLength}}}]}""";

        var (fields, _) = LookupResolver().ResolveTestCaseValues(json, null, 1);

        fields[48].ShouldMatch(pattern);
    }

    [Fact]
    public void Auto_arqc_in_de55_is_the_cryptogram_over_the_seeded_tags()
    {
        var (fields, _) = LookupResolver().ResolveTestCaseValues("""
            {"fields":[
              {"fieldNumber":35,"allowDE":true,"generateMethod":"CardData"},
              {"fieldNumber":55,"allowDE":true,"composition":"Tlv","subFields":[
                {"name":"9F26 - Application Cryptogram","allowDE":true,"generateMethod":"Auto","order":1,"length":16},
                {"name":"9F10 - Issuer Application Data","allowDE":true,"generateMethod":"Static","order":2,"value":"06010A03A00000"},
                {"name":"9F36 - ATC","allowDE":true,"generateMethod":"Static","order":3,"value":"0001"},
                {"name":"9F02 - Amount","allowDE":true,"generateMethod":"Static","order":4,"value":"000000001000"},
                {"name":"9F37 - Unpredictable Number","allowDE":true,"generateMethod":"Static","order":5,"value":"12345678"},
                {"name":"4F - AID","allowDE":true,"generateMethod":"Static","order":6,"value":"A0000000031010"}]}]}
            """, Card(), 1);

        // The expected ARQC uses a session key from the card's AcKey, its PAN and sequence 01 at
        // ATC 0001. The MAC runs over the amount (9F02), the unpredictable number (9F37), the ATC
        // (9F36) and 03A00000, the bytes of 9F10 from offset 3.
        byte[] sk = EmvReference.SessionKey(EmvReference.Udk(Card().AcKey, Card().Pan, "01"), "0001");
        string arqc = Convert.ToHexString(EmvReference.Mac(sk, Convert.FromHexString("000000001000" + "12345678" + "0001" + "03A00000")));

        // The auto 9F26, ordered 1, comes first. The other tags follow in their order with their
        // lengths added, for example 9F36 02 0001 and then 9F02 06 with the amount.
        fields[55].ShouldStartWith("9F2608" + arqc);
        fields[55].ShouldContain("9F360200019F0206000000001000");
        // DE 55 is present, so the track 2 carries the iCVV in place of the CVV.
        fields[35].ShouldBe("4761739001010119=25122010000098700000");
    }

    [Fact]
    public void Auto_arqc_without_an_ac_key_is_left_empty()
    {
        var card = Card();
        card.AcKey = string.Empty;

        var (fields, _) = LookupResolver().ResolveTestCaseValues("""
            {"fields":[{"fieldNumber":55,"allowDE":true,"composition":"Tlv","subFields":[
                {"name":"9F26 - Application Cryptogram","allowDE":true,"generateMethod":"Auto","order":1},
                {"name":"9F36 - ATC","allowDE":true,"generateMethod":"Static","order":2,"value":"0001"}]}]}
            """, card, 1);

        // Without an AcKey, the 9F26 subfield is dropped from the TLV entirely, leaving only the
        // 9F36 element.
        fields[55].ShouldBe("9F36020001");
    }

    [Fact]
    public void Copy_subfields_take_the_request_value_and_fields_of_an_unreadable_root_are_none()
    {
        const string json = """
            {"fields":[{"fieldNumber":90,"allowDE":true,"subFields":[
                {"name":"Original MTI","allowDE":true,"generateMethod":"Static","order":1,"value":"0200"},
                {"name":"Original STAN","allowDE":true,"generateMethod":"Copy","copyFromField":11,"order":2}]}]}
            """;

        // Subfields without a composition are joined in order: the static 0200, then DE 11 from
        // the passed request values, giving 0200000123.
        var (fields, _) = LookupResolver().ResolveTestCaseValues(json, null, 1, new Dictionary<int, string> { [11] = "000123" });
        fields[90].ShouldBe("0200000123");

        // A JSON string root and whitespace-only text both yield no fields rather than throwing.
        LookupResolver().ResolveTestCaseValues("\"text\"", null, 1).fields.ShouldBeEmpty();
        LookupResolver().ResolveTestCaseValues("   ", null, 1).fields.ShouldBeEmpty();
    }

    [Fact]
    public void Auto_atc_takes_the_next_stored_counter_and_a_database_error_is_not_read_as_1()
    {
        // This test uses the shared on-disk database, so the start-up schema steps run first.
        Loopback.PrepareDatabase();
        const string json = """
            {"fields":[{"fieldNumber":55,"allowDE":true,"composition":"Tlv","subFields":[
                {"name":"9F36 - ATC","allowDE":true,"generateMethod":"Auto","order":1}]}]}
            """;
        string Atc() => LookupResolver().ResolveTestCaseValues(json, Card(), 1).fields[55];

        string first = Atc();
        // Each resolution takes the next stored counter, so two calls give different ATC elements.
        Atc().ShouldNotBe(first);

        // With the counter table unreadable, the error comes out instead of the value 0001.
        using (var db = new AppDbContext())
            db.Database.ExecuteSqlRaw("DROP TABLE AppCounters;");
        try
        {
            // The failure must be an InvalidOperationException whose inner exception is the
            // SqliteException.
            Should.Throw<InvalidOperationException>(() => Atc()).InnerException.ShouldBeOfType<SqliteException>();
        }
        finally
        {
            // Recreates the counter table even when the assertion fails, so later tests that share
            // the database can still read counters.
            CounterStore.EnsureCreated();
        }
    }
}
