/*
 * Drives SpecProfileEditorWindow against the seeded profile store. Open initializes the seed,
 * shows the window and, unless given null, picks a profile in SpecListBox. Tests then set
 * controls, press buttons by caption and answer the message or confirmation dialogs that follow.
 * SaveAs sets the name, saves, and requires the success message. Each check rereads the store
 * through a fresh loader. Unique names keep saved profiles from colliding; only the New Spec test
 * uses a fixed name, and it deletes that profile itself.
 */
using Avalonia.Controls;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.Specs.SpecUi;

namespace GalmeVik.Tests.Specs;

public class SpecProfileEditorWindowTests
{
    private const string Seed = "ISO 8583:1987 ASCII";

    /// <summary>Opens the editor as the toolbar's "Spec Profiles" does, with the named profile picked.</summary>
    private static SpecProfileEditorWindow Open(string? profile = Seed)
    {
        UseSeed();
        var window = new SpecProfileEditorWindow(NullLoggerFactory.Instance);
        window.Show();
        if (profile != null)
            Select(window, profile);
        Settle(window);
        return window;
    }

    private static void Select(SpecProfileEditorWindow window, string profile)
    {
        var list = Named<ListBox>(window, "SpecListBox");
        // Single fails the test if the profile is missing from the list or listed twice.
        list.SelectedItem = list.Items.OfType<SpecProfile>().Single(p => p.Name == profile);
        Settle(window);
    }

    private static List<FieldItem> Rows(SpecProfileEditorWindow window) =>
        Named<DataGrid>(window, "FieldsGrid").ItemsSource!.Cast<FieldItem>().ToList();

    private static void SaveAs(SpecProfileEditorWindow window, string name)
    {
        Named<TextBox>(window, "TxtName").Text = name;
        Click(window, "Save");
        // A refused save fails the test here, so only use this helper where the save must succeed.
        Answer(window, "OK").ShouldContain("saved successfully");
    }

    [Fact]
    public async Task Picking_a_profile_loads_it_into_the_editor()
    {
        await Ui.Run(() =>
        {
            var window = Open();

            Named<TextBox>(window, "TxtName").Text.ShouldBe(Seed);
            Named<TextBox>(window, "TxtVersion").Text.ShouldBe("ISO1987");
            // Index 0 is the Hex entry, as the bitmap-format test maps it.
            Named<ComboBox>(window, "CmbBitmapFormat").SelectedIndex.ShouldBe(0);
            var fields = Stored(Seed)!.Fields.Count;
            Rows(window).Count.ShouldBe(fields);
            Named<TextBlock>(window, "TxtFieldCount").Text.ShouldBe($"({fields})");
            window.Close();
        });
    }

    [Fact]
    public async Task New_spec_is_saved_as_a_specs_row()
    {
        await Ui.Run(() =>
        {
            var window = Open(null);
            Click(window, "New Spec");
            Named<TextBox>(window, "TxtName").Text.ShouldBe("New Spec");

            SaveAs(window, "New Spec");

            var stored = Stored("New Spec").ShouldNotBeNull();
            stored.Fields.ShouldBeEmpty();
            // A new spec starts with no fields and the Hex bitmap format.
            stored.BitmapFormat.ShouldBe(BitmapFormat.Hex);
            // Kept to prove the stored row survives the delete of the second, unsaved New Spec.
            var id = Loader().GetProfileId("New Spec")!.Value;

            // A second, unsaved New Spec is not the saved one: Save refuses the taken name and
            // Delete drops only the list entry.
            Click(window, "New Spec");
            Click(window, "Save");
            Answer(window, "OK").ShouldContain("Another spec profile is already called 'New Spec'");
            Click(window, "Delete");
            Answer(window, "Delete");
            Answer(window, "OK");
            // The id is unchanged, so the delete touched only the list entry. The row is then
            // removed by id because its name is not unique.
            Loader().GetProfileId("New Spec").ShouldBe(id);
            Loader().Delete(id);
            window.Close();
        });
    }

    [Fact]
    public async Task Duplicate_copies_the_profile_and_saves_under_the_new_name()
    {
        await Ui.Run(() =>
        {
            var window = Open();
            Click(window, "Duplicate");
            Named<TextBox>(window, "TxtName").Text.ShouldBe(Seed + " (Copy)");

            var name = Unique("Copy of seed");
            SaveAs(window, name);

            // The copy keeps every field's number and generation method, in the same order.
            Stored(name)!.Fields.Select(f => (f.FieldNumber, f.GenerateMethod)).ShouldBe(Stored(Seed)!.Fields.Select(f => (f.FieldNumber, f.GenerateMethod)));
            window.Close();
        });
    }

    [Fact]
    public async Task Refresh_lists_a_profile_stored_since_the_window_opened()
    {
        await Ui.Run(() =>
        {
            var window = Open();
            var name = Unique("Stored elsewhere");
            // Saved through a separate loader after the window built its list, so only Refresh can
            // show it.
            Loader().SaveProfile(new SpecProfile { Name = name });

            Click(window, "Refresh");

            Named<ListBox>(window, "SpecListBox").Items.OfType<SpecProfile>().ShouldContain(p => p.Name == name);
            window.Close();
        });
    }

    [Theory]
    [InlineData("blank name", "Please enter a spec name.")]
    [InlineData("duplicate field numbers", "Field number(s) already exist: 3.")]
    [InlineData("name of another profile", "Another spec profile is already called")]
    public async Task Save_refuses_what_its_checks_reject(string fault, string message)
    {
        await Ui.Run(() =>
        {
            var window = Open();
            Click(window, "Duplicate");
            var name = Unique("Refused");
            // The blank and taken-name cases change only the name box. The duplicate-number case
            // keeps a unique name and breaks the fields instead.
            Named<TextBox>(window, "TxtName").Text = fault switch
            {
                "blank name" => "  ",
                "name of another profile" => Seed,
                _ => name
            };
            if (fault == "duplicate field numbers")
                Rows(window).Single(f => f.FieldNumber == 4).FieldNumber = 3;

            Click(window, "Save");

            Answer(window, "OK").ShouldContain(message);
            // No case may store the unique name, including the refused save with duplicate field
            // numbers.
            Stored(name).ShouldBeNull();
            // The seed still has exactly one field 3, so neither the save under its name nor the
            // renumbered copy overwrote it.
            Stored(Seed)!.Fields.Count(f => f.FieldNumber == 3).ShouldBe(1);
            window.Close();
        });
    }

    [Theory]
    [InlineData("Delete", false)]
    [InlineData("Cancel", true)]
    public async Task Delete_removes_the_row_only_when_confirmed(string answer, bool kept)
    {
        await Ui.Run(() =>
        {
            var window = Open();
            var name = Unique("Doomed");
            Click(window, "Duplicate");
            SaveAs(window, name);

            Click(window, "Delete");
            // The confirmation names the profile. Cancel closes it with no further message.
            Answer(window, answer).ShouldContain($"delete '{name}'");
            // Only a confirmed delete is followed by an OK message.
            if (!kept)
                Answer(window, "OK").ShouldContain("deleted");

            (Stored(name) != null).ShouldBe(kept);
            Named<ListBox>(window, "SpecListBox").Items.OfType<SpecProfile>().Any(p => p.Name == name).ShouldBe(kept);
            window.Close();
        });
    }

    [Fact]
    public async Task Headers_are_added_deleted_and_saved()
    {
        await Ui.Run(() =>
        {
            var window = Open(null);
            Click(window, "New Spec");
            Click(window, "Add Header");
            Click(window, "Add Header");
            var headers = Named<DataGrid>(window, "HeadersGrid").ItemsSource!.Cast<HeaderItem>().ToList();
            headers.Count.ShouldBe(2);
            headers[0].Name = "TPDU";
            headers[0].Length = 5;
            // Lets the edits made on the header items reach the window before the delete and save.
            Settle(window);

            // The tag picks this header row's own Delete button, so the window's Delete button is
            // not pressed.
            Click(window, "Delete", headers[1]);
            var name = Unique("Headed");
            SaveAs(window, name);

            var stored = Stored(name)!.Headers.ShouldHaveSingleItem();
            stored.Name.ShouldBe("TPDU");
            stored.Length.ShouldBe(5);
            window.Close();
        });
    }

    [Fact]
    public async Task Add_field_goes_after_the_selected_row_with_the_next_number()
    {
        await Ui.Run(() =>
        {
            var window = Open(null);
            Click(window, "New Spec");
            var grid = Named<DataGrid>(window, "FieldsGrid");

            Click(window, "Add Field");
            Click(window, "Add Field");
            Click(window, "Add Field");
            // Three adds on an empty spec number the rows 0, 1 and 2.
            Rows(window).Select(f => f.FieldNumber).ShouldBe(new[] { 0, 1, 2 });
            Rows(window)[2].FieldNumber = 5;

            grid.SelectedItem = Rows(window)[0];
            Click(window, "Add Field");
            // With row 0 selected, the new field would take number 1, which exists, so the add is
            // refused with a message.
            Answer(window, "OK").ShouldContain("Field number 1 already exists");

            grid.SelectedItem = Rows(window)[1];
            Click(window, "Add Field");
            // With row 1 selected, number 2 is free. The new row goes right after the selection,
            // ahead of 5, and becomes the selected row.
            Rows(window).Select(f => f.FieldNumber).ShouldBe(new[] { 0, 1, 2, 5 });
            grid.SelectedItem.ShouldBe(Rows(window)[2]);

            var name = Unique("Fielded");
            SaveAs(window, name);
            Stored(name)!.Fields.Select(f => f.FieldNumber).ShouldBe(new[] { 0, 1, 2, 5 });
            // Fields added this way are saved with the Static generation method.
            Stored(name)!.Fields.ShouldAllBe(f => f.GenerateMethod == GenerationMethod.Static);
            window.Close();
        });
    }

    [Fact]
    public async Task A_fields_delete_button_removes_it_from_the_saved_profile()
    {
        await Ui.Run(() =>
        {
            var window = Open();
            Click(window, "Duplicate");
            // Narrows the grid to the single Track 2 row, which the stored check shows is field
            // 35.
            Named<TextBox>(window, "TxtFieldSearch").Text = "Track 2";
            Settle(window);
            var track2 = Rows(window).ShouldHaveSingleItem();

            // A delete made in a filtered view still removes the field from the whole profile.
            Click(window, "Delete", track2);
            var name = Unique("No track 2");
            SaveAs(window, name);

            Stored(name)!.Fields.ShouldNotContain(f => f.FieldNumber == 35);
            Stored(name)!.Fields.Count.ShouldBe(Stored(Seed)!.Fields.Count - 1);
            window.Close();
        });
    }

    [Theory]
    [InlineData("track", new[] { 35, 36, 45 })]
    [InlineData("70", new[] { 70 })]
    [InlineData("mac", new[] { 64, 128 })]
    public async Task Filter_shows_the_fields_matching_number_or_name(string filter, int[] shown)
    {
        await Ui.Run(() =>
        {
            var window = Open();
            // The row count before filtering, shown as the total in the "n of all" label.
            var all = Rows(window).Count;

            // The filter matches field numbers and names, ignoring case: "track" finds the Track 2
            // rows, "70" finds only field 70.
            Named<TextBox>(window, "TxtFieldSearch").Text = filter;
            Settle(window);

            Rows(window).Select(f => f.FieldNumber).ShouldBe(shown);
            Named<TextBlock>(window, "TxtFieldCount").Text.ShouldBe($"({shown.Length} of {all})");
            window.Close();
        });
    }

    [Fact]
    public async Task Edit_subfields_structure_and_composition_are_saved_with_the_profile()
    {
        await Ui.Run(() =>
        {
            var window = Open();
            Click(window, "Duplicate");
            var grid = Named<DataGrid>(window, "FieldsGrid");
            var field48 = Rows(window).Single(f => f.FieldNumber == 48);
            grid.SelectedItem = field48;

            Click(window, "Edit Subfields");
            // The subfield editor is the window opened last over the spec editor.
            var editor = (SubFieldEditorWindow)Dialog(window);
            Click(editor, "Add subfield");
            Click(editor, "Add subfield");
            Named<ComboBox>(editor, "CmbComposition").SelectedItem = SubFieldComposition.NestedTlv;
            // The lower-case "e0" is stored as typed.
            Named<TextBox>(editor, "TxtWrapperTag").Text = "e0";
            Click(editor, "Save");
            Settle(window);

            editor.IsSaved.ShouldBeTrue();
            // The row's count updates as soon as the editor saves, before the profile itself is
            // saved.
            field48.SubFieldsCount.ShouldBe(2);
            var name = Unique("Sub-fielded");
            SaveAs(window, name);

            var stored = Stored(name)!.GetField(48)!;
            stored.Composition.ShouldBe(SubFieldComposition.NestedTlv);
            stored.WrapperTag.ShouldBe("e0");
            // New subfields are named by position: "SubField 1", "SubField 2".
            stored.SubFields.Select(s => s.Name).ShouldBe(new[] { "SubField 1", "SubField 2" });
            window.Close();
        });
    }

    [Theory]
    [InlineData(BitmapFormat.Hex, 0)]
    [InlineData(BitmapFormat.Binary, 1)]
    [InlineData(BitmapFormat.ASCII, 2)]
    public async Task Save_keeps_the_bitmap_format_of_the_profile(BitmapFormat format, int index)
    {
        await Ui.Run(() =>
        {
            UseSeed();
            var name = Unique("Bitmap " + format);
            // Stored directly, so the window must load the format from the store.
            Loader().SaveProfile(new SpecProfile { Name = name, BitmapFormat = format });
            var window = Open(name);

            // The combo indexes map Hex, Binary and ASCII to 0, 1 and 2.
            Named<ComboBox>(window, "CmbBitmapFormat").SelectedIndex.ShouldBe(index);
            SaveAs(window, name);

            // Saving through the editor writes back the profile's own format.
            Stored(name)!.BitmapFormat.ShouldBe(format);
            window.Close();
        });
    }
}
