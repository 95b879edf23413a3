/*
 * Round-trips ISO 8583 messages through IsoMessageEngine.Build and Parse, and checks the helpers
 * around the engine: BitmapHelper, StoredFieldReader with FieldSnapshot, SubFieldComposer and
 * TlvParser. Each engine test builds bytes with one profile and parses them with an equal profile,
 * so a fault in either direction shows up as a wrong field set or value.
 */
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.Specs;

public class IsoMessageEngineTests
{
    private static readonly IsoMessageEngine Engine = new(NullLogger<IsoMessageEngine>.Instance);

    /// <summary>
    /// Returns a new profile on each call, so a test that adds a field changes only its own copy.
    /// Field 70 lies above 64, so it needs the secondary bitmap.
    /// </summary>
    private static SpecProfile Spec(BitmapFormat format) => new()
    {
        Name = "Engine test",
        BitmapFormat = format,
        MtiEncoding = FieldEncoding.ASCII,
        Fields =
        {
            new FieldDefinition { FieldNumber = 0, Name = "MTI", DataType = DataType.N, MaxLength = 4 },
            new FieldDefinition { FieldNumber = 2, Name = "PAN", DataType = DataType.LLVAR, MaxLength = 19 },
            new FieldDefinition { FieldNumber = 3, Name = "Processing code", DataType = DataType.N, MaxLength = 6 },
            new FieldDefinition { FieldNumber = 41, Name = "Terminal", DataType = DataType.ANS, MaxLength = 8 },
            new FieldDefinition { FieldNumber = 70, Name = "Network code", DataType = DataType.N, MaxLength = 3 },
        }
    };

    /// <summary>
    /// The width is the size in bytes of one primary bitmap: 64 bits as 16 hex characters, as 8 raw
    /// bytes, or as 64 bytes in the ASCII form.
    /// </summary>
    [Theory]
    [InlineData(BitmapFormat.Hex, 16)]
    [InlineData(BitmapFormat.Binary, 8)]
    [InlineData(BitmapFormat.ASCII, 64)]
    public void Build_then_parse_gives_the_fields_back_in_each_bitmap_format(BitmapFormat format, int bitmapWidth)
    {
        var message = new IsoMessage { Mti = "0200", Fields = { [2] = "4111111111111111", [3] = "000000", [41] = "TERM0001" } };

        var bytes = Engine.Build(message, Spec(format));
        var parsed = Engine.Parse(bytes, Spec(format));

        // MTI, one primary bitmap, then 2 + 16 + 6 + 8 bytes of fields.
        bytes.Length.ShouldBe(4 + bitmapWidth + 18 + 6 + 8);
        parsed.Mti.ShouldBe("0200");
        parsed.Fields.ShouldBe(message.Fields, ignoreOrder: true);
    }

    [Theory]
    [InlineData(BitmapFormat.Hex)]
    [InlineData(BitmapFormat.Binary)]
    [InlineData(BitmapFormat.ASCII)]
    public void A_field_above_64_adds_the_secondary_bitmap(BitmapFormat format)
    {
        var message = new IsoMessage { Mti = "0800", Fields = { [3] = "990000", [70] = "301" } };

        var bytes = Engine.Build(message, Spec(format));
        var parsed = Engine.Parse(bytes, Spec(format));

        // Checks a bitmap built directly from fields 3 and 70, not the message bytes. Bit 1 flags
        // a secondary bitmap, and it is set because 70 is above 64.
        BitmapHelper.IsFieldPresent(BitmapHelper.BuildBitmap(new[] { 3, 70 }), 1).ShouldBeTrue();
        parsed.Fields.Keys.OrderBy(k => k).ShouldBe(new[] { 3, 70 });
        parsed.Fields[70].ShouldBe("301");
    }

    [Fact]
    public void A_field_0_value_is_not_written_as_a_data_element()
    {
        // Keys 0 and 1 hold values here, although the MTI comes from Mti and the bitmap from the
        // field set.
        var withMtiRow = new IsoMessage { Mti = "0210", Fields = { [0] = "0210", [1] = "ignored", [3] = "000000" } };
        var without = new IsoMessage { Mti = "0210", Fields = { [3] = "000000" } };

        var bytes = Engine.Build(withMtiRow, Spec(BitmapFormat.Hex));

        // Identical bytes show that keys 0 and 1 were dropped rather than encoded.
        bytes.ShouldBe(Engine.Build(without, Spec(BitmapFormat.Hex)));
        var parsed = Engine.Parse(bytes, Spec(BitmapFormat.Hex));
        parsed.Fields.Keys.ShouldBe(new[] { 3 });
        parsed.Mti.ShouldBe("0210");
    }

    [Fact]
    public void A_variable_field_with_no_maximum_builds_as_it_parses()
    {
        var spec = Spec(BitmapFormat.Hex);
        // The round trip passes only if Build does not treat MaxLength 0 as a limit that "ABC"
        // exceeds.
        spec.Fields.Add(new FieldDefinition { FieldNumber = 48, Name = "Additional data", DataType = DataType.LLLVAR, MaxLength = 0 });
        var message = new IsoMessage { Mti = "0200", Fields = { [48] = "ABC" } };

        Engine.Parse(Engine.Build(message, spec), spec).Fields[48].ShouldBe("ABC");
    }

    [Fact]
    public void A_hand_edited_template_reads_wrong_json_kinds_as_missing()
    {
        const string json = """
            {"fields":[7,{"fieldNumber":"3","value":"x"},{"fieldNumber":4,"name":12,"value":true},
              {"fieldNumber":55,"subFields":[{"name":"9F02","length":"6","order":null,"value":"000000001500"}]}]}
            """;

        var fields = StoredFieldReader.Read(json);

        // The bare 7 and the entry whose fieldNumber is the string "3" are skipped. A name or
        // value of the wrong kind is kept as "". Field 55 has neither a name nor a value, so both
        // read as "".
        fields.Select(f => (f.FieldNumber, f.Name, f.Value)).ShouldBe(new[] { (4, "", ""), (55, "", "") });
        // Element keeps the entry's raw JSON. After Materialize, the string length "6" and the
        // null order both come back as 0, while the string value survives.
        var sub = FieldSnapshot.Materialize(fields[1].Element)!.SubFields.ShouldHaveSingleItem();
        (sub.Length, sub.Order, sub.Value).ShouldBe((0, 0, "000000001500"));
    }

    [Fact]
    public void A_token_buffer_omits_a_blank_numeric_element()
    {
        static IsoSubField Part(SubFieldRole role, int length) => new() { Role = role, Length = length };
        var field = new FieldDefinition
        {
            FieldNumber = 63,
            Composition = SubFieldComposition.TokenBuffer,
            SubFields =
            {
                new IsoSubField { Role = SubFieldRole.BufferHeader, SubFields = { Part(SubFieldRole.Count, 2), Part(SubFieldRole.TotalLength, 3) } },
                new IsoSubField { Role = SubFieldRole.ElementHeader, Order = 1, SubFields = { Part(SubFieldRole.ElementId, 2), Part(SubFieldRole.ElementLength, 2) } },
                new IsoSubField { Name = "Q1", Order = 2, Format = "N", Length = 4, Value = "12" },
                new IsoSubField { Name = "Q2", Order = 3, Format = "N", Length = 4, Value = "" },
            }
        };

        // Worked result: Q2 is blank, so only Q1 counts and the count is "01". The element is "Q1"
        // plus length "04" plus "12" zero-padded to "0012", which is 8 characters, so the total
        // length is "008".
        SubFieldComposer.Compose(field).ShouldBe("01008" + "Q104" + "0012");
    }

    [Fact]
    public void A_tlv_length_near_the_int_maximum_stops_the_read()
    {
        // The first item, tag 9F02 with one byte, is read. The second declares a long-form length
        // near int.MaxValue that the rest of the input cannot hold, so only the first item is
        // returned.
        TlvParser.Parse("9F0201AA" + "82847FFFFFFF00").ShouldHaveSingleItem().Tag.ShouldBe("9F02");
    }

    [Theory]
    [InlineData(100, "64")]
    [InlineData(200, "81C8")]
    [InlineData(300, "82012C")]
    public void A_tlv_length_uses_the_ber_form_for_its_size(int byteLength, string lengthBytes)
    {
        // Two hex characters per byte, so the value is byteLength bytes long.
        var value = string.Concat(Enumerable.Repeat("AB", byteLength));
        var field = new FieldDefinition
        {
            FieldNumber = 55,
            Name = "ICC data",
            Encoding = FieldEncoding.BINARY,
            Composition = SubFieldComposition.Tlv,
            SubFields = { new IsoSubField { Name = "9F10-Issuer application data", Value = value } }
        };

        var composed = SubFieldComposer.Compose(field);

        // BER lengths: 100 fits one byte as 64. 200 (C8) is above 127, so it takes the 81 prefix
        // for one length byte. 300 (012C) needs two bytes, so it takes the prefix 82.
        composed.ShouldBe("9F10" + lengthBytes + value);
        var item = TlvParser.Parse(composed).ShouldHaveSingleItem();
        item.Tag.ShouldBe("9F10");
        // The length is reported in bytes, not in the hex characters of Value.
        item.Length.ShouldBe(byteLength);
        item.Value.ShouldBe(value);
    }
}
