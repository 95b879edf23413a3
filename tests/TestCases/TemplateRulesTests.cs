/*
 * Feeds template JSON of the shape the editors save into TestCaseValueResolver, ReversalBuilder
 * and ResponderEngine, then checks the values and messages that come out. The resolver tests
 * serialize one field per case, and the ATC test resolves the same template repeatedly to watch
 * its counter. The last two tests get their JSON by driving ReversalEditorWindow and
 * ResponseEditorWindow, then apply it to the fixed Request. Card stands for the card profile a
 * case runs with; passing null runs without one.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Execution;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.TestCases.Harness;

namespace GalmeVik.Tests.TestCases;

/// <summary>
/// What a saved case's templates turn into when they are sent: resolved request values per
/// method, and the reversal and the response built from a request, each from JSON the editors
/// wrote.
/// </summary>
public class TemplateRulesTests
{
    /// <summary>
    /// Sets up the shared database and seed Profile, which the editor tests need.
    /// </summary>
    public TemplateRulesTests() => EnsureDatabase();

    private static readonly CardProfileDto Card = new() { Name = "Card", Pan = "4761739001010010", Expiry = "2512" };

    /// <summary>
    /// One resolver shared by all tests.
    /// </summary>
    private static readonly TestCaseValueResolver Resolver = new(NullLogger.Instance);

    /// <summary>
    /// The request that reversals and responses are built from: MTI 0200 with PAN, processing code,
    /// STAN and terminal id.
    /// </summary>
    private static IsoMessage Request() => new()
    {
        Mti = "0200",
        Fields = { [2] = "4111111111111111", [3] = "000000", [11] = "000321", [41] = "TERM0001" }
    };

    /// <summary>
    /// Per row: field, method, card item, typed value, type, length, whether a card is given, and a
    /// pattern the result must match, where null means the field must be absent.
    /// </summary>
    [Theory]
    [InlineData(3, "Static", "Automatic", "000000", "N", 6, true, "^000000$")]
    [InlineData(2, "CardData", "Pan", "typed", "LLVAR", 19, true, "^4761739001010010$")]
    [InlineData(14, "CardData", "Automatic", "", "N", 4, true, "^2512$")]
    [InlineData(2, "CardData", "Pan", "typed", "LLVAR", 19, false, null)]
    [InlineData(11, "Auto", "Automatic", "", "N", 6, false, @"^\d{6}$")]
    [InlineData(2, "Auto", "Automatic", "", "LLVAR", 19, true, "^4761739001010010$")]
    public void Resolver_gives_each_method_its_value(
        int field, string method, string item, string value, string dataType, int maxLength, bool withCard, string? expected)
    {
        // Anonymous-type property names become the JSON keys, matching the editor's camelCase
        // keys; value, dataType and maxLength take the parameter names.
        var json = JsonSerializer.Serialize(new
        {
            fields = new[] { new { fieldNumber = field, allowDE = true, generateMethod = method, cardDataItem = item, value, dataType, maxLength } }
        });

        var (fields, _) = Resolver.ResolveTestCaseValues(json, withCard ? Card : null, 1);

        // CardData with no card yields no value at all, rather than falling back to the typed one.
        if (expected == null)
            fields.ShouldNotContainKey(field);
        else
            Regex.IsMatch(fields[field], expected).ShouldBeTrue(fields[field]);
    }

    [Fact]
    public void Atc_set_to_auto_advances_with_every_message_built_for_a_card()
    {
        // DE-55 carries one sub-field, tag 9F36, generated Auto.
        const string json = """
            {"fields":[{"fieldNumber":55,"name":"ICC data","encoding":"BINARY","allowDE":true,"generateMethod":"Static",
              "subFields":[{"name":"9F36 - ATC","length":4,"format":"B","allowDE":true,"generateMethod":"Auto"}]}]}
            """;
        int Atc(CardProfileDto? card)
        {
            var (fields, _) = Resolver.ResolveTestCaseValues(json, card, 1);
            // Reads tag 9F36 out of the built TLV and turns its hex value into a number; -1 means
            // DE-55 was not built.
            return fields.TryGetValue(55, out var icc)
                ? Convert.ToInt32(TlvParser.Parse(icc).Single(t => t.Tag == "9F36").Value, 16)
                : -1;
        }

        var first = Atc(Card);
        // Each message built for the card advances the ATC by one.
        Atc(Card).ShouldBe(first + 1);
        // Without a card the counter is left alone and the tag has no value to send.
        Atc(null).ShouldBe(-1);
        // The run without a card did not count, so two card builds give first + 2.
        Atc(Card).ShouldBe(first + 2);
    }

    /// <summary>Opens an editor the way the test-case editor does: as a dialog over a shown window.</summary>
    private static async Task<(Window Owner, T Editor)> Open<T>(Func<T> create) where T : Window
    {
        var owner = new Window();
        owner.Show();
        _ = create().ShowDialog(owner);
        return (owner, await Dialog<T>(owner));
    }

    /// <summary>
    /// Request template: only DE-2 and DE-11 are offered for copying.
    /// </summary>
    private const string RequestJson = """{"fields":[{"fieldNumber":2,"name":"PAN","allowDE":true},{"fieldNumber":11,"name":"STAN","allowDE":true}]}""";

    [Fact]
    public Task Reversal_echoes_and_copies_the_request_it_reverses() => Ui.Run(async () =>
    {
        var (owner, editor) = await Open(() => new ReversalEditorWindow(Profile, null, true, "", "{}", 0, RequestJson));
        await ChooseMethod(editor, Row(editor, 11), "Echo from request");
        await ChooseMethod(editor, Row(editor, 37), "Copy from request field", "DE-11 - STAN");
        await ChooseMethod(editor, Row(editor, 39), "Echo from request");
        Row(editor, 90).AllowDE = true;
        // DE-90 is a plain static value.
        Row(editor, 90).Value = "0200000321";
        Click(editor, "Apply");
        owner.Close();

        // A null card and the same trailing argument as the resolver calls.
        var built = ReversalBuilder.Build(editor.ReversalFieldValuesJson, editor.ReversalMti, Request(), Resolver, null, 1);

        // A blank reversal MTI turns the 0200 request into 0400.
        built.Message.Mti.ShouldBe("0400");
        built.Message.Fields.ShouldBe(new Dictionary<int, string> { [11] = "000321", [37] = "000321", [90] = "0200000321" }, ignoreOrder: true);
        // DE-39 was set to Echo, but the request has none, so it is left out and a note says so.
        built.Notes.ShouldContain(n => n.Contains("DE-39"));
    });

    [Fact]
    public Task Response_echoes_and_copies_the_incoming_request() => Ui.Run(async () =>
    {
        var (owner, editor) = await Open(() => new ResponseEditorWindow(Profile, true, "", "{}"));
        await ChooseMethod(editor, Row(editor, 11), "Echo from request");
        // Without a request template, the copy entries use the field names from the profile.
        await ChooseMethod(editor, Row(editor, 37), "Copy from request field", "DE-11 - System trace audit number (STAN)");
        await ChooseMethod(editor, Row(editor, 38), "Echo from request");
        Row(editor, 39).AllowDE = true;
        Row(editor, 39).Value = "00";
        Click(editor, "Apply");
        owner.Close();

        var built = ResponderEngine.BuildResponse(editor.ResponseFieldValuesJson, editor.ResponseMti, Request());

        // A blank MTI answers 0200 as 0210; DE-38 is echoed but the request has none, so it is left out.
        built.Message.Mti.ShouldBe("0210");
        built.Message.Fields.ShouldBe(new Dictionary<int, string> { [11] = "000321", [37] = "000321", [39] = "00" }, ignoreOrder: true);
    });
}
