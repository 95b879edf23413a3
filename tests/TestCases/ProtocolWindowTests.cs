/*
 * Drives the dialogs the test-case editor opens: expected-response rules, reversal and hex import.
 * Open shows each as a modal over a fresh, shown owner, just as the editor does. Tests set grid
 * rows and text boxes directly and click buttons by caption. They then close the owner and read
 * what the dialog exposes afterwards: IsApplied, the rules or reversal JSON, or the parsed
 * message. Import hex comes from IsoMessageEngine building a message with the seed profile, so
 * parsing meets real wire bytes. Each test class instance calls EnsureDatabase, which prepares the
 * shared database and Profile only once.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Models;
using GalmeVik.Engine.Execution;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.TestCases.Harness;

namespace GalmeVik.Tests.TestCases;

/// <summary>
/// The windows the test-case editor opens - expected-response rules, reversal and hex import -
/// each driven as a dialog over a shown owner.
/// </summary>
public class ProtocolWindowTests
{
    /// <summary>
    /// xUnit creates a new instance per test; EnsureDatabase returns at once after its first run.
    /// </summary>
    public ProtocolWindowTests() => EnsureDatabase();

    private static async Task<(Window Owner, T Dialog)> Open<T>(Func<T> create) where T : Window
    {
        var owner = new Window();
        owner.Show();
        // The ShowDialog task completes only when the dialog closes, so it is discarded; Dialog<T>
        // instead waits until the dialog is visible.
        _ = create().ShowDialog(owner);
        return (owner, await Dialog<T>(owner));
    }

    /// <summary>
    /// Live rows of the rules grid, read back from its ItemsSource.
    /// </summary>
    private static List<RuleItem> RuleRows(ValidationRulesWindow window)
        => window.FindControl<DataGrid>("RulesGrid")!.ItemsSource!.Cast<RuleItem>().ToList();

    [Fact]
    public Task Rules_window_adds_approved_once_adds_and_deletes_rows_and_applies() => Ui.Run(async () =>
    {
        var (owner, rules) = await Open(() => new ValidationRulesWindow("[]"));

        Click(rules, "Approved (DE-39 = 00)");
        // A second Approved click must not add a second row, so 1 approved plus 2 blank rules
        // gives 3.
        Click(rules, "Approved (DE-39 = 00)");
        Click(rules, "Add rule");
        Click(rules, "Add rule");
        RuleRows(rules).Count.ShouldBe(3);
        RuleRows(rules)[1].FieldNumber = 38;
        RuleRows(rules)[1].Operator = ValidationOperator.Present;
        // An expected value left on a Present rule is dropped on apply, which is why the result
        // below shows "".
        RuleRows(rules)[1].ExpectedValue = "stale";
        var doomed = RuleRows(rules)[2];
        var grid = rules.FindControl<DataGrid>("RulesGrid")!;
        // Row delete buttons carry their rule in Tag and exist only once the grid has realized the
        // row.
        await Until(() => grid.GetVisualDescendants().OfType<Button>().Any(b => b.Tag == doomed), "row shown");
        Click(grid.GetVisualDescendants().OfType<Button>().First(b => b.Tag == doomed));

        Click(rules, "Apply");
        // The dialog's results are read after the owner closes, as the editor reads them.
        owner.Close();

        rules.IsApplied.ShouldBeTrue();
        // The deleted blank row is gone; the approved rule keeps its description, and the Present
        // rule has neither value nor description.
        TestCaseExecutor.ParseRules(rules.ValidationRulesJson).ShouldBe(new[]
        {
            new ValidationRule(39, ValidationOperator.Equals, "00", "Approved"),
            new ValidationRule(38, ValidationOperator.Present, "", ""),
        });
    });

    [Fact]
    public Task Rules_window_clears_only_once_confirmed_and_cancel_applies_nothing() => Ui.Run(async () =>
    {
        var stored = System.Text.Json.JsonSerializer.Serialize(new[] { new ValidationRule(39, ValidationOperator.Equals, "00") });
        var (owner, rules) = await Open(() => new ValidationRulesWindow(stored));
        RuleRows(rules).Count.ShouldBe(1);

        Click(rules, "Clear all");
        // Cancel in the confirmation dialog leaves the one rule in place.
        await Answer(rules, "Cancel");
        RuleRows(rules).Count.ShouldBe(1);
        Click(rules, "Clear all");
        await Answer(rules, "Clear");
        // Clearing happens after the confirmation returns, hence the wait.
        await Until(() => RuleRows(rules).Count == 0, "rules cleared");

        // Cancel on the rules window itself: nothing is applied, even though the rows were
        // cleared.
        Click(rules, "Cancel");
        owner.Close();
        rules.IsApplied.ShouldBeFalse();
    });

    /// <summary>
    /// Request template: DE-2 and DE-11 are sent, DE-12 is not.
    /// </summary>
    private const string RequestJson = """{"fields":[{"fieldNumber":2,"name":"PAN","allowDE":true},{"fieldNumber":11,"name":"STAN","allowDE":true},{"fieldNumber":12,"name":"Time","allowDE":false}]}""";

    [Fact]
    public Task Reversal_window_selects_echoes_searches_and_clears_its_rows() => Ui.Run(async () =>
    {
        var (owner, reversal) = await Open(() => new ReversalEditorWindow(Profile, null, false, "", "{}", 0, RequestJson));

        Click(reversal, "Select All");
        Rows(reversal).OfType<FieldDefinition>().ShouldAllBe(f => f.AllowDE);
        Click(reversal, "Deselect All");
        Rows(reversal).OfType<FieldDefinition>().ShouldAllBe(f => !f.AllowDE);

        Row(reversal, 3).AllowDE = true;
        Row(reversal, 3).Value = "000000";
        Row(reversal, 11).AllowDE = true;
        // Only enabled rows switch to Echo: DE-3 and DE-11 do, while DE-4, never enabled, stays
        // Static.
        Click(reversal, "Echo all enabled");
        Row(reversal, 3).GenerateMethod.ShouldBe(GenerationMethod.Echo);
        Row(reversal, 11).GenerateMethod.ShouldBe(GenerationMethod.Echo);
        Row(reversal, 4).GenerateMethod.ShouldBe(GenerationMethod.Static);

        reversal.FindControl<TextBox>("TxtSearch")!.Text = "trace audit";
        // The filter runs after the text change, so the test waits until the full field list has
        // shrunk.
        await Until(() => Rows(reversal).Count < 10, "rows filtered");
        Rows(reversal).OfType<FieldDefinition>().Select(f => f.FieldNumber).ShouldBe(new[] { 11 });
        // Search is emptied again so Clear All and the check below see every row.
        reversal.FindControl<TextBox>("TxtSearch")!.Text = "";

        Click(reversal, "Clear All");
        // Clear All resets every row: disabled, no value, Static.
        Rows(reversal).OfType<FieldDefinition>().ShouldAllBe(f => !f.AllowDE && f.Value == "" && f.GenerateMethod == GenerationMethod.Static);
        Click(reversal, "Cancel");
        owner.Close();
        reversal.IsApplied.ShouldBeFalse();
    });

    [Fact]
    public Task Reversal_window_offers_only_the_sent_fields_to_copy_and_reloads_what_it_applied() => Ui.Run(async () =>
    {
        var (owner, reversal) = await Open(() => new ReversalEditorWindow(Profile, null, false, "", "{}", 0, RequestJson));
        // Copy's submenu lists request fields as "DE-n - name" from RequestJson.
        await ChooseMethod(reversal, Row(reversal, 37), "Copy from request field", "DE-2 - PAN");
        // DE-12 is missing because the request does not send it.
        ShownMenuItems.Last(m => Equals(m.Header, "Copy from request field")).ItemsSource!.OfType<MenuItem>()
            .Select(m => m.Header).ShouldBe(new object[] { "DE-2 - PAN", "DE-11 - STAN" });
        reversal.FindControl<CheckBox>("ChkReversalEnabled")!.IsChecked = true;
        // Padding spaces are trimmed on apply, giving "0420".
        reversal.FindControl<TextBox>("TxtReversalMti")!.Text = " 0420 ";
        reversal.FindControl<NumericUpDown>("NumReversalDelay")!.Value = 3;
        Click(reversal, "Apply");
        owner.Close();

        reversal.ReversalMti.ShouldBe("0420");
        reversal.ReversalDelaySeconds.ShouldBe(3);
        // Reopened with exactly what the first window applied, to check that it loads back.
        var (owner2, reopened) = await Open(() => new ReversalEditorWindow(Profile, null, reversal.ReversalEnabled, reversal.ReversalMti,
            reversal.ReversalFieldValuesJson, reversal.ReversalDelaySeconds, RequestJson));
        reopened.FindControl<CheckBox>("ChkReversalEnabled")!.IsChecked.ShouldBe(true);
        reopened.FindControl<TextBox>("TxtReversalMti")!.Text.ShouldBe("0420");
        Row(reopened, 37).ShouldSatisfyAllConditions(
            f => f.AllowDE.ShouldBeTrue(), f => f.GenerateMethod.ShouldBe(GenerationMethod.Copy), f => f.CopyFromField.ShouldBe(2));
        owner2.Close();
    });

    /// <summary>
    /// Builds the message's wire bytes with the seed profile and writes them as a hex string.
    /// </summary>
    private static string Wire(IsoMessage message)
        => Convert.ToHexString(new IsoMessageEngine(NullLogger<IsoMessageEngine>.Instance).Build(message, Profile));

    [Fact]
    public Task Reversal_window_imports_a_captured_reversal_as_static_values() => Ui.Run(async () =>
    {
        var (owner, reversal) = await Open(() => new ReversalEditorWindow(Profile, null, true, "", "{}", 0, RequestJson));
        // DE-11 is set to Echo first; the import then replaces it with a Static value.
        await ChooseMethod(reversal, Row(reversal, 11), "Echo from request");

        Click(reversal, "Import from Hex");
        var import = await Dialog<ImportHexMessageWindow>(reversal);
        import.FindControl<TextBox>("TxtHex")!.Text = Wire(new IsoMessage { Mti = "0420", Fields = { [11] = "000321", [39] = "17" } });
        Click(import, "Validate");
        // Validate closes the import dialog, and a follow-up dialog over the reversal window is
        // confirmed with OK.
        await Answer(reversal, "OK");

        reversal.FindControl<TextBox>("TxtReversalMti")!.Text.ShouldBe("0420");
        Rows(reversal).OfType<FieldDefinition>().Where(f => f.AllowDE).Select(f => (f.FieldNumber, f.Value, f.GenerateMethod))
            .ShouldBe(new[] { (11, "000321", GenerationMethod.Static), (39, "17", GenerationMethod.Static) });
        owner.Close();
    });

    /// <summary>
    /// Three ways to fail: no input, an odd number of hex digits once the spaces are gone, and
    /// even-length hex that the spec cannot parse.
    /// </summary>
    [Theory]
    [InlineData("", "Please enter the message hex.")]
    [InlineData("0 2 0", "Hex length must be even (a whole number of bytes).")]
    [InlineData("30323030", "Parse failed: ")]
    public Task Import_window_keeps_a_bad_message_open_and_says_why(string hex, string status) => Ui.Run(async () =>
    {
        var (owner, import) = await Open(() => new ImportHexMessageWindow(Profile));
        import.FindControl<TextBox>("TxtHex")!.Text = hex;
        Click(import, "Validate");

        import.FindControl<TextBlock>("TxtStatus")!.Text!.ShouldStartWith(status);
        import.IsVisible.ShouldBeTrue();
        // Cancel after a failed validation leaves IsValidated false.
        Click(import, "Cancel");
        import.IsValidated.ShouldBeFalse();
        owner.Close();
    });

    [Fact]
    public Task Import_window_parses_with_the_active_spec() => Ui.Run(async () =>
    {
        var (owner, import) = await Open(() => new ImportHexMessageWindow(Profile));
        import.FindControl<TextBox>("TxtHex")!.Text = Wire(new IsoMessage { Mti = "0800", Fields = { [70] = "301" } });
        // A valid message closes the dialog on its own; its results are read after the owner
        // closes.
        Click(import, "Validate");
        owner.Close();

        import.IsValidated.ShouldBeTrue();
        import.ParsedMessage!.Mti.ShouldBe("0800");
        import.ParsedMessage.Fields[70].ShouldBe("301");
    });
}
