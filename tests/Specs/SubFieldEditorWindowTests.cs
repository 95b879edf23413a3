/*
 * Drives SubFieldEditorWindow as a dialog over a plain owner. It works on a spec-editor row for DE
 * 48 whose OriginalField holds one subfield, "Existing". Tests add, nest and delete subfields or
 * change the composition, then close with Save or Cancel. They check the row and its definition:
 * Save writes to both, and Cancel leaves both as they were.
 */
using Avalonia.Controls;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Views;
using static GalmeVik.Tests.Specs.SpecUi;

namespace GalmeVik.Tests.Specs;

public class SubFieldEditorWindowTests
{
    /// <summary>A spec editor row for DE 48 holding one subfield, as LoadSpecToEditor builds it.</summary>
    private static FieldItem Row()
    {
        var definition = new FieldDefinition
        {
            FieldNumber = 48,
            Name = "Additional data (private)",
            DataType = DataType.LLLVAR,
            MaxLength = 999,
            SubFields = { new IsoSubField { Name = "Existing", Order = 0, Length = 4, Format = "N" } }
        };
        return new FieldItem
        {
            FieldNumber = 48,
            Name = definition.Name,
            DataType = definition.DataType,
            SubFieldsCount = 1,
            OriginalField = definition
        };
    }

    /// <summary>Opens the editor the way Edit Subfields does: a dialog over its owner.</summary>
    private static (Window Owner, SubFieldEditorWindow Editor, Task Closed) Open(FieldItem row)
    {
        var owner = new Window();
        owner.Show();
        var editor = new SubFieldEditorWindow(row);
        var closed = editor.ShowDialog(owner);
        Settle(editor);
        return (owner, editor, closed);
    }

    private static List<SubFieldItem> Rows(SubFieldEditorWindow editor) =>
        Named<DataGrid>(editor, "SubfieldsGrid").ItemsSource!.Cast<SubFieldItem>().ToList();

    [Fact]
    public async Task Subfields_and_children_added_and_deleted_are_saved_to_the_field()
    {
        await Ui.Run(async () =>
        {
            var row = Row();
            var (owner, editor, closed) = Open(row);

            Click(editor, "Add subfield");
            Click(editor, "Add subfield");
            Settle(editor);
            // The grid is flat, with a Depth on each row. Row 1 is the new "SubField 2", numbered
            // after the existing subfield.
            var second = Rows(editor)[1];
            // Children are inserted straight below their parent at depth 1, which moves "SubField
            // 3" to the end.
            Click(editor, "Add child", second);
            Settle(editor);
            Click(editor, "Add child", second);
            Settle(editor);
            Rows(editor).Select(r => (r.Name, r.Depth)).ShouldBe(new[]
            {
                ("Existing", 0), ("SubField 2", 0), ("SubField 2 element 1", 1), ("SubField 2 element 2", 1), ("SubField 3", 0)
            });
            Named<TextBlock>(editor, "TxtStructure").Text.ShouldBe("5 subfield(s), 1 with children, 2 level(s) deep.");

            // The child is deleted before "Existing" because removing row 0 first would shift the
            // indexes.
            Click(editor, "Delete", Rows(editor)[2]);
            Click(editor, "Delete", Rows(editor)[0]);
            Settle(editor);
            Click(editor, "Save");
            await closed;

            editor.IsSaved.ShouldBeTrue();
            var saved = row.OriginalField.SubFields;
            // Orders are renumbered from 0 among the remaining subfields at each level.
            saved.Select(s => (s.Name, s.Order)).ShouldBe(new[] { ("SubField 2", 0), ("SubField 3", 1) });
            saved[0].SubFields.Select(s => (s.Name, s.Order)).ShouldBe(new[] { ("SubField 2 element 2", 0) });
            // The row count covers top-level subfields only.
            row.SubFieldsCount.ShouldBe(2);
            owner.Close();
        });
    }

    [Theory]
    [InlineData(SubFieldComposition.NestedTlv, true)]
    [InlineData(SubFieldComposition.Fixed, false)]
    public async Task Composition_and_wrapper_tag_are_saved_on_the_row_the_spec_editor_saves(SubFieldComposition composition, bool wrapperEnabled)
    {
        await Ui.Run(async () =>
        {
            var row = Row();
            var (owner, editor, closed) = Open(row);

            Named<ComboBox>(editor, "CmbComposition").SelectedItem = composition;
            // Of the two compositions tried, only NestedTlv enables the wrapper tag box.
            Named<TextBox>(editor, "TxtWrapperTag").IsEnabled.ShouldBe(wrapperEnabled);
            Named<TextBlock>(editor, "TxtCompositionHint").Text.ShouldNotBeNullOrEmpty();
            Named<TextBox>(editor, "TxtWrapperTag").Text = " E0 ";
            Click(editor, "Save");
            await closed;

            row.Composition.ShouldBe(composition);
            // The tag is trimmed and saved even when the box is disabled.
            row.WrapperTag.ShouldBe("E0");
            row.OriginalField.Composition.ShouldBe(composition);
            owner.Close();
        });
    }

    [Fact]
    public async Task Cancel_leaves_the_field_as_it_was()
    {
        await Ui.Run(async () =>
        {
            var row = Row();
            // Set on the row, not on OriginalField. The combo must show it when the editor opens.
            row.Composition = SubFieldComposition.Tlv;
            var (owner, editor, closed) = Open(row);
            Named<ComboBox>(editor, "CmbComposition").SelectedItem.ShouldBe(SubFieldComposition.Tlv);

            Click(editor, "Add subfield");
            Named<ComboBox>(editor, "CmbComposition").SelectedItem = SubFieldComposition.Concat;
            Click(editor, "Cancel");
            await closed;

            editor.IsSaved.ShouldBeFalse();
            row.Composition.ShouldBe(SubFieldComposition.Tlv);
            row.OriginalField.SubFields.ShouldHaveSingleItem().Name.ShouldBe("Existing");
            row.SubFieldsCount.ShouldBe(1);
            owner.Close();
        });
    }
}
