/*
 * Drives the test-case editor window headlessly and checks what lands in the TestCases table after
 * each user action. Every test runs inside Ui.Run and opens a TestCaseEditorWindow over the shared
 * Harness profile. It sets rows and dialogs through their controls, then waits with Until for the
 * window's IsSaved or IsDeleted flag. Each test then reads the row back through a fresh
 * AppDbContext. Field lists are stored as JSON and decoded with StoredFieldReader, so assertions
 * compare field numbers, enabled flags, methods and values rather than raw text.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.TestCases.Harness;

namespace GalmeVik.Tests.TestCases;

/// <summary>
/// The test-case editor as the toolbar's "New Test" and a double-click in the tree open it; each
/// job ends in the saved TestCases row.
/// </summary>
public class TestCaseEditorTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so EnsureDatabase runs before each one.
    /// </summary>
    public TestCaseEditorTests() => EnsureDatabase();

    /// <summary>
    /// Opens the editor for a new case when id is null, or for the stored case with that id.
    /// Loading completes asynchronously, so it waits until the card-data combo has a selection. In
    /// edit mode it also waits until the delete button shows, which marks that the existing case
    /// has been loaded.
    /// </summary>
    private static async Task<TestCaseEditorWindow> OpenEditor(int? id = null)
    {
        var window = new TestCaseEditorWindow(Profile, SpecId, id);
        window.Show();
        await Until(() => window.FindControl<ComboBox>("CmbCardData")!.SelectedItem != null
                          && (id == null || window.FindControl<Button>("BtnDelete")!.IsVisible), "editor loaded");
        return window;
    }

    /// <summary>
    /// Reads the saved row back through its own context. Single fails the test when no row, or more
    /// than one row, carries that name.
    /// </summary>
    private static TestCase SavedCase(string name)
    {
        using var db = new AppDbContext();
        return db.TestCases.Single(tc => tc.Name == name);
    }

    /// <summary>
    /// Decodes the stored field list and returns the entry for one field number, failing if it is
    /// absent or repeated.
    /// </summary>
    private static StoredField Field(string json, int number)
        => StoredFieldReader.Read(json).Single(f => f.FieldNumber == number);

    /// <summary>
    /// Saving completes asynchronously, so after the click it waits for the window to report
    /// IsSaved before anything reads the database.
    /// </summary>
    private static async Task Save(TestCaseEditorWindow window)
    {
        Click(window.FindControl<Button>("BtnSave")!);
        await Until(() => window.IsSaved, "saved");
    }

    /// <summary>
    /// Builds the stored field JSON that SeedCase takes, with every listed field enabled and
    /// static. For example, Json((3, "000000")) gives
    /// {"fields":[{"fieldNumber":3,"allowDE":true,"generateMethod":"Static","value":"000000"}]}.
    /// </summary>
    private static string Json(params (int Number, string Value)[] fields)
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            fields = fields.Select(f => new { fieldNumber = f.Number, allowDE = true, generateMethod = "Static", value = f.Value })
        });

    [Fact]
    public Task New_test_case_saves_the_mti_ticks_values_and_methods() => Ui.Run(async () =>
    {
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "New purchase";
        // Row 0 is the MTI row; its value is saved to the Mti column, not to the field list.
        Row(window, 0).Value = "0200";
        Row(window, 3).AllowDE = true;
        Row(window, 3).Value = "000000";
        Row(window, 4).AllowDE = true;
        await ChooseMethod(window, Row(window, 4), "Auto");

        await Save(window);

        var tc = SavedCase("New purchase");
        tc.Mti.ShouldBe("0200");
        tc.TestSuiteId.ShouldBe(SuiteId);
        tc.SpecId.ShouldBe(SpecId);
        // Field 3 was only ticked and given a value, so it keeps the default Static method, while
        // field 4 records the Auto picked for it.
        Field(tc.FieldValuesJson, 3).ShouldSatisfyAllConditions(
            f => f.Enabled.ShouldBeTrue(), f => f.Value.ShouldBe("000000"), f => f.Method.ShouldBe(GenerationMethod.Static));
        Field(tc.FieldValuesJson, 4).ShouldSatisfyAllConditions(
            f => f.Enabled.ShouldBeTrue(), f => f.Method.ShouldBe(GenerationMethod.Auto));
        // Field 2 was never ticked yet is still found in the stored list, so unticked rows are
        // saved as disabled entries rather than left out.
        Field(tc.FieldValuesJson, 2).Enabled.ShouldBeFalse();
        // The MTI lives in its own column, not among the data elements.
        StoredFieldReader.Read(tc.FieldValuesJson).ShouldNotContain(f => f.FieldNumber == 0);
    });

    [Fact]
    public Task Editing_a_case_loads_it_and_saves_over_the_same_row() => Ui.Run(async () =>
    {
        // The seeded case comes back with the MTI 0200, which the editor shows in row 0.
        var id = SeedCase("Stored case", Json((3, "000000"), (11, "000001")));
        var window = await OpenEditor(id);

        // In edit mode the title names the case and the Duplicate button shows.
        window.FindControl<TextBlock>("TxtEditorTitle")!.Text.ShouldBe("Edit Test Case: Stored case");
        window.FindControl<Button>("BtnDuplicate")!.IsVisible.ShouldBeTrue();
        Row(window, 0).Value.ShouldBe("0200");
        Row(window, 11).Value.ShouldBe("000001");
        Row(window, 11).Value = "000002";
        // Unticking field 3 must survive the save as a disabled entry, not drop the field from the
        // list.
        Row(window, 3).AllowDE = false;

        await Save(window);

        // StoredCase reads by id, so this proves the save updated the seeded row rather than
        // adding a new one.
        var tc = StoredCase(id);
        Field(tc.FieldValuesJson, 11).Value.ShouldBe("000002");
        Field(tc.FieldValuesJson, 3).Enabled.ShouldBeFalse();
    });

    [Fact]
    public Task Duplicate_adds_a_copy_and_keeps_the_original() => Ui.Run(async () =>
    {
        var id = SeedCase("Original", Json((3, "000000")));
        var window = await OpenEditor(id);
        // The edit is not saved before Duplicate is clicked.
        Row(window, 3).Value = "200000";

        Click(window.FindControl<Button>("BtnDuplicate")!);
        await Until(() => window.IsSaved, "duplicated");

        // The copy takes the name with " (Copy)" added and carries the unsaved edit, while the
        // original row still holds the seeded value.
        Field(SavedCase("Original (Copy)").FieldValuesJson, 3).Value.ShouldBe("200000");
        Field(StoredCase(id).FieldValuesJson, 3).Value.ShouldBe("000000");
    });

    [Fact]
    public Task Delete_removes_the_case_once_confirmed() => Ui.Run(async () =>
    {
        var id = SeedCase("Doomed", Json((3, "000000")));
        var window = await OpenEditor(id);

        // Delete asks for confirmation. Answer presses the dialog's Delete button, and the table
        // is checked only after the window reports IsDeleted.
        Click(window.FindControl<Button>("BtnDelete")!);
        await Answer(window, "Delete");
        await Until(() => window.IsDeleted, "deleted");

        using var db = new AppDbContext();
        db.TestCases.Any(tc => tc.Id == id).ShouldBeFalse();
    });

    /// <summary>
    /// Stores a card profile through the repository and returns its id. The six-character random
    /// suffix keeps each name distinct, so the combo lookups below can tell seeded cards apart by
    /// id.
    /// </summary>
    private static async Task<int> SeedCard()
    {
        using var db = new AppDbContext();
        var card = await new CardProfileRepository(db, KeyStore.Current).SaveAsync(new CardProfileDto
        {
            Name = "Visa test " + Guid.NewGuid().ToString("N")[..6], Pan = "4761739001010010", Expiry = "2512", ServiceCode = "201"
        });
        return card.Id;
    }

    [Fact]
    public Task Card_data_shows_the_card_and_saves_the_link_and_the_typed_value() => Ui.Run(async () =>
    {
        var cardId = await SeedCard();
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "Card case";
        Row(window, 0).Value = "0100";
        var combo = window.FindControl<ComboBox>("CmbCardData")!;
        // Combo items are matched by reflection on their Id property, so the test needs no
        // reference to the item type. The name prefix narrows the match to cards seeded here.
        combo.SelectedItem = combo.Items.Cast<object>().Single(c => c.ToString()!.StartsWith("Visa test") && c.GetType().GetProperty("Id")!.GetValue(c) as int? == cardId);
        var pan = Row(window, 2);
        pan.AllowDE = true;
        pan.Value = "typed";

        // Switching the PAN row to Card Data shows the linked card's PAN in the row, which the
        // next wait confirms. The value typed earlier is still what gets saved.
        await ChooseMethod(window, pan, "Card Data", "PAN");
        await Until(() => pan.Value == "4761739001010010", "card PAN shown");
        await Save(window);

        var tc = SavedCase("Card case");
        // The chosen card is saved as a link on the case itself.
        tc.LinkedCardProfileId.ShouldBe(cardId);
        var saved = Field(tc.FieldValuesJson, 2);
        saved.Method.ShouldBe(GenerationMethod.CardData);
        saved.CardItem.ShouldBe(CardDataItem.Pan);
        // The card's number stays out of the stored case.
        saved.Value.ShouldBe("typed");
    });

    [Fact]
    public Task Clear_all_empties_every_row_and_a_field_leaving_card_data_stays_empty() => Ui.Run(async () =>
    {
        var cardId = await SeedCard();
        var window = await OpenEditor();
        var combo = window.FindControl<ComboBox>("CmbCardData")!;
        combo.SelectedItem = combo.Items.Cast<object>().Single(c => c.GetType().GetProperty("Id")!.GetValue(c) as int? == cardId);
        var pan = Row(window, 2);
        pan.AllowDE = true;
        pan.Value = "typed";
        await ChooseMethod(window, pan, "Card Data", "PAN");
        await Until(() => pan.Value == "4761739001010010", "card PAN shown");
        Row(window, 3).AllowDE = true;
        Row(window, 3).Value = "000000";

        Click(window, "Clear All");
        // Switching the cleared PAN row back to Static must bring back neither the typed text nor
        // the card's number.
        await ChooseMethod(window, pan, "Static");

        pan.Value.ShouldBe("");
        Row(window, 3).Value.ShouldBe("");
        // OfType keeps only the FieldDefinition rows, and every one of them must be unticked after
        // Clear All.
        Rows(window).OfType<FieldDefinition>().ShouldAllBe(f => !f.AllowDE);
        window.Close();
    });

    [Fact]
    public Task Search_filters_the_rows_and_select_all_and_deselect_all_tick_every_field() => Ui.Run(async () =>
    {
        var window = await OpenEditor();

        // The search narrows the grid to DE 11 alone. Filtering is applied asynchronously, hence
        // the waits on the row count.
        window.FindControl<TextBox>("TxtSearch")!.Text = "TRACE AUDIT";
        await Until(() => Rows(window).Count < 10, "rows filtered");
        Rows(window).OfType<FieldDefinition>().Select(f => f.FieldNumber).ShouldBe(new[] { 11 });
        window.FindControl<TextBox>("TxtSearch")!.Text = "";
        // More than a hundred rows means the full field list is back.
        await Until(() => Rows(window).Count > 100, "filter cleared");

        // Select All and Deselect All act on every field row, not only on those in view.
        Click(window, "Select All");
        Rows(window).OfType<FieldDefinition>().ShouldAllBe(f => f.AllowDE);
        Click(window, "Deselect All");
        Rows(window).OfType<FieldDefinition>().ShouldAllBe(f => !f.AllowDE);
        window.Close();
    });

    [Fact]
    public Task Import_from_hex_fills_the_mti_and_the_fields_it_carried() => Ui.Run(async () =>
    {
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "Imported";
        // Builds the wire bytes with the engine over the same profile the editor uses, so the
        // import reads them with matching field formats.
        var wire = new IsoMessageEngine(NullLogger<IsoMessageEngine>.Instance).Build(new IsoMessage
        {
            Mti = "0200",
            Fields = { [3] = "000000", [4] = "000000001500", [11] = "123456" }
        }, Profile);

        Click(window, "Import from Hex");
        var import = await Dialog<ImportHexMessageWindow>(window);
        import.FindControl<TextBox>("TxtHex")!.Text = Convert.ToHexString(wire);
        Click(import, "Validate");
        // The import fills the editor asynchronously; DE 4 holding the amount signals that it has
        // finished.
        await Until(() => Row(window, 4).Value == "000000001500", "imported");

        Row(window, 0).Value.ShouldBe("0200");
        await Save(window);
        var tc = SavedCase("Imported");
        tc.Mti.ShouldBe("0200");
        // Only the three carried fields end up enabled after the import, listed in field-number
        // order.
        StoredFieldReader.Read(tc.FieldValuesJson).Where(f => f.Enabled).Select(f => (f.FieldNumber, f.Value))
            .ShouldBe(new[] { (3, "000000"), (4, "000000001500"), (11, "123456") });
    });

    [Fact]
    public Task Validation_rules_and_the_validate_switch_are_saved() => Ui.Run(async () =>
    {
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "Validated";
        Row(window, 0).Value = "0200";
        Row(window, 3).AllowDE = true;
        Row(window, 3).Value = "000000";

        Click(window.FindControl<Button>("BtnExpected")!);
        var rules = await Dialog<ValidationRulesWindow>(window);
        // The preset button adds one rule, so after Apply the Expected button reads "Expected: 1".
        Click(rules, "Approved (DE-39 = 00)");
        Click(rules, "Apply");
        await Until(() => window.FindControl<Button>("BtnExpected")!.Content as string == "Expected: 1", "rules applied");
        // The validate switch is saved on its own: the rule is still stored while
        // ValidationEnabled is false.
        window.FindControl<CheckBox>("ChkValidate")!.IsChecked = false;
        await Save(window);

        var tc = SavedCase("Validated");
        tc.ValidationEnabled.ShouldBeFalse();
        // ParseRules is the executor's own reader, so the stored JSON is checked the way a run
        // would read it.
        GalmeVik.Engine.Execution.TestCaseExecutor.ParseRules(tc.ValidationRulesJson)
            .ShouldBe(new[] { new ValidationRule(39, ValidationOperator.Equals, "00", "Approved") });
    });

    [Fact]
    public Task Response_is_saved_as_set_in_the_response_editor() => Ui.Run(async () =>
    {
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "Responder";
        Row(window, 0).Value = "0200";
        Row(window, 3).AllowDE = true;
        Row(window, 3).Value = "000000";

        Click(window.FindControl<Button>("BtnResponse")!);
        var editor = await Dialog<ResponseEditorWindow>(window);
        // The response editor's enable switch carries the name ChkReversalEnabled; ticking it
        // makes the response active.
        editor.FindControl<CheckBox>("ChkReversalEnabled")!.IsChecked = true;
        editor.FindControl<TextBox>("TxtReversalMti")!.Text = "0210";
        Row(editor, 39).AllowDE = true;
        Row(editor, 39).Value = "00";
        // Row 11 echoes the request's DE 11, and row 37 copies it, picked from the source list by
        // its label.
        await ChooseMethod(editor, Row(editor, 11), "Echo from request");
        await ChooseMethod(editor, Row(editor, 37), "Copy from request field", "DE-11 - System trace audit number (STAN)");
        Click(editor, "Apply");
        await Until(() => window.FindControl<Button>("BtnResponse")!.Content as string == "Response: active", "response applied");
        await Save(window);

        var tc = SavedCase("Responder");
        tc.ResponseEnabled.ShouldBeTrue();
        tc.ResponseMti.ShouldBe("0210");
        // The echoed DE 11 keeps no source field and no value, DE 37 copies from field 11, and DE
        // 39 is static "00". CopyFrom stays 0 where no source field applies.
        StoredFieldReader.Read(tc.ResponseFieldValuesJson).Where(f => f.Enabled)
            .Select(f => (f.FieldNumber, f.Method, f.CopyFrom, f.Value))
            .ShouldBe(new[] { (11, GenerationMethod.Echo, 0, ""), (37, GenerationMethod.Copy, 11, ""), (39, GenerationMethod.Static, 0, "00") });
    });

    [Fact]
    public Task Reversal_is_saved_as_set_in_the_reversal_editor() => Ui.Run(async () =>
    {
        var window = await OpenEditor();
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "Reversed";
        Row(window, 0).Value = "0200";
        Row(window, 11).AllowDE = true;
        Row(window, 11).Value = "000777";

        Click(window.FindControl<Button>("BtnReversal")!);
        var editor = await Dialog<ReversalEditorWindow>(window);
        editor.FindControl<CheckBox>("ChkReversalEnabled")!.IsChecked = true;
        // A five-second delay shows on the button as "active (5s)" and is saved as
        // ReversalDelaySeconds.
        editor.FindControl<NumericUpDown>("NumReversalDelay")!.Value = 5;
        await ChooseMethod(editor, Row(editor, 11), "Echo from request");
        await ChooseMethod(editor, Row(editor, 37), "Copy from request field", "DE-11 - System trace audit number (STAN)");
        Click(editor, "Apply");
        await Until(() => window.FindControl<Button>("BtnReversal")!.Content as string == "Reversal: active (5s)", "reversal applied");
        await Save(window);

        var tc = SavedCase("Reversed");
        tc.ReversalEnabled.ShouldBeTrue();
        // No MTI was typed in the reversal editor, so the stored reversal MTI is empty.
        tc.ReversalMti.ShouldBe("");
        tc.ReversalDelaySeconds.ShouldBe(5);
        StoredFieldReader.Read(tc.ReversalFieldValuesJson).Where(f => f.Enabled)
            .Select(f => (f.FieldNumber, f.Method, f.CopyFrom))
            .ShouldBe(new[] { (11, GenerationMethod.Echo, 0), (37, GenerationMethod.Copy, 11) });
    });

    [Fact]
    public Task Subfield_values_edited_in_their_window_are_saved_with_the_field() => Ui.Run(async () =>
    {
        // The seed's DE 55 has no tags, so this profile gives it two.
        var spec = System.Text.Json.JsonSerializer.Deserialize<SpecProfile>(System.Text.Json.JsonSerializer.Serialize(Profile))!;
        // The JSON round trip gives a separate copy of the shared Profile, so adding tags here
        // leaves the profile that other tests use unchanged.
        spec.Fields.Single(f => f.FieldNumber == 55).SubFields.AddRange(new[]
        {
            new IsoSubField { Name = "9F02-Amount", Order = 0, Length = 12 },
            new IsoSubField { Name = "9F1A-Country", Order = 1, Length = 4 },
        });
        // The editor is built directly rather than through OpenEditor, because it must use the
        // extended copy instead of the shared profile.
        var window = new TestCaseEditorWindow(spec, SpecId);
        window.Show();
        await Until(() => window.FindControl<ComboBox>("CmbCardData")!.SelectedItem != null, "editor loaded");
        window.FindControl<TextBox>("TxtTestCaseName")!.Text = "With tags";
        Row(window, 0).Value = "0200";
        var icc = Row(window, 55);
        icc.AllowDE = true;

        var grid = window.FindControl<DataGrid>("FieldsDataGrid")!;
        // The DataGrid creates row controls only for rows in view. DE 55 is therefore scrolled
        // into view, and its subfield button is waited for before the click.
        grid.ScrollIntoView(icc, null);
        await Until(() => grid.GetVisualDescendants().OfType<Button>().Any(b => b.Tag == icc && b.IsVisible), "DE-55 shown");
        Click(grid.GetVisualDescendants().OfType<Button>().First(b => b.Tag == icc && b.IsVisible));
        var values = await Dialog<SubFieldValuesWindow>(window);
        // Each subfield's value box is the TextBox whose DataContext is that subfield.
        TextBox ValueBox(IsoSubField sub) => values.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext == sub);
        await Until(() => values.GetVisualDescendants().OfType<TextBox>().Any(t => t.DataContext == icc.SubFields[0]), "tags shown");
        ValueBox(icc.SubFields[0]).Text = "000000001500";
        Click(values, "Done");
        await Until(() => !values.IsVisible, "values applied");
        // The field value joins the tag 9F02, the length 06 and the twelve typed digits, which
        // make six bytes.
        icc.Value.ShouldBe("9F0206000000001500");

        await Save(window);

        var saved = StoredFieldReader.Read(SavedCase("With tags").FieldValuesJson).Single(f => f.FieldNumber == 55);
        saved.Enabled.ShouldBeTrue();
        // Materialize rebuilds the stored element, whose value must match what the window showed.
        FieldSnapshot.Materialize(saved.Element)!.Value.ShouldBe("9F0206000000001500");
    });
}
