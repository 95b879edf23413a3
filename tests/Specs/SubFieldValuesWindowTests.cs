/*
 * Drives SubFieldValuesWindow on DE 55 with three tags, given DE 2 and DE 4 as the request fields
 * for the copy menu. Edits to the enable boxes, value cells and generation menus act on the
 * IsoSubField objects themselves. The window recomposes the field into TxtComposed and writes it
 * to the field's Value on Done. Cancel puts back what the field held when the window opened.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Views;
using static GalmeVik.Tests.Specs.SpecUi;

namespace GalmeVik.Tests.Specs;

public class SubFieldValuesWindowTests
{
    /// <summary>DE 55 with three tags, linked to their field as the test-case editor links them.</summary>
    private static FieldDefinition Icc(SubFieldComposition composition = SubFieldComposition.Auto, FieldEncoding encoding = FieldEncoding.BINARY)
    {
        var field = new FieldDefinition
        {
            FieldNumber = 55,
            Name = "ICC data",
            DataType = DataType.LLLVAR,
            Encoding = encoding,
            Composition = composition,
            SubFields =
            {
                new IsoSubField { Name = "9F02-Amount", Order = 0, Length = 12, Value = "000000001000" },
                new IsoSubField { Name = "9F1A-Country", Order = 1, Length = 4, Value = "0826" },
                new IsoSubField { Name = "95-TVR", Order = 2, Length = 10 },
            }
        };
        foreach (var sub in field.SubFields)
            sub.ParentField = field;
        return field;
    }

    /// <summary>
    /// Pairs of field number and name, listed in the copy submenu as "DE-n - Name".
    /// </summary>
    private static readonly (int, string)[] RequestFields = { (2, "PAN"), (4, "Amount") };

    /// <summary>Opens the window as the reversal editor does: a dialog over its owner, with the request's fields.</summary>
    private static (Window Owner, SubFieldValuesWindow Window, Task Closed) Open(FieldDefinition field)
    {
        var owner = new Window();
        owner.Show();
        var window = new SubFieldValuesWindow(field, RequestFields);
        var closed = window.ShowDialog(owner);
        Settle(window);
        return (owner, window, closed);
    }

    private static T Cell<T>(Window window, IsoSubField sub) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => ReferenceEquals(c.DataContext, sub));

    private static List<string> Rows(SubFieldValuesWindow window) =>
        Named<DataGrid>(window, "SubFieldsGrid").ItemsSource!.Cast<IsoSubField>().Select(s => s.Name).ToList();

    [Fact]
    public async Task Enable_and_values_compose_the_field_value()
    {
        await Ui.Run(async () =>
        {
            var field = Icc();
            var (owner, window, closed) = Open(field);
            // Auto with BINARY composes BER-TLV: 9F02, then length 06 for 12 hex digits, then the
            // value; next 9F1A, 02 and 0826. TVR has no value and adds nothing.
            Named<TextBox>(window, "TxtComposed").Text.ShouldBe("9F020600000000100" + "09F1A020826");

            // Unchecking drops the amount. Ten hex digits in TVR add 95, then length 05, then the
            // value.
            Cell<CheckBox>(window, field.SubFields[0]).IsChecked = false;
            Cell<TextBox>(window, field.SubFields[2]).Text = "0000008000";
            Settle(window);

            Named<TextBox>(window, "TxtComposed").Text.ShouldBe("9F1A020826" + "95050000008000");
            Named<TextBlock>(window, "TxtStatus").Text.ShouldStartWith("2 of 3 subfield(s) contributing");
            Click(window, "Done");
            await closed;

            window.IsApplied.ShouldBeTrue();
            field.Value.ShouldBe("9F1A020826" + "95050000008000");
            owner.Close();
        });
    }

    [Fact]
    public async Task Generate_method_menu_sets_a_method_or_a_copy_from_a_request_field()
    {
        await Ui.Run(async () =>
        {
            var field = Icc();
            var (owner, window, closed) = Open(field);
            var menuItems = new List<MenuItem>();
            // Collects each MenuItem as it loads, which is how the test reaches the items of the
            // popup menu.
            using var _ = Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => menuItems.Add(item));
            var amount = field.SubFields[0];

            // The amount's generation button is captioned with its method, Static, and opens the
            // menu.
            Click(window, "Static", amount);
            Settle(window);
            menuItems.Select(m => m.Header as string).ShouldBe(new[] { "Auto", "Static", "Card Data", "Echo from request", "Copy from request field" }, ignoreOrder: true);
            menuItems.Single(m => (string?)m.Header == "Echo from request").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            amount.GenerateMethod.ShouldBe(GenerationMethod.Echo);

            var copy = menuItems.Single(m => (string?)m.Header == "Copy from request field");
            var fromAmount = copy.ItemsSource!.Cast<MenuItem>().Single(m => (string?)m.Header == "DE-4 - Amount");
            fromAmount.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

            amount.GenerateMethod.ShouldBe(GenerationMethod.Copy);
            amount.CopyFromField.ShouldBe(4);
            // The label names the method and the field number being copied.
            amount.GenerationLabel.ShouldBe("Copy: DE-4");
            Click(window, "Done");
            await closed;
            owner.Close();
        });
    }

    [Theory]
    [InlineData("tvr", new[] { "95-TVR" })]
    [InlineData("9F", new[] { "9F02-Amount", "9F1A-Country" })]
    [InlineData("", new[] { "9F02-Amount", "9F1A-Country", "95-TVR" })]
    public async Task Filter_lists_the_subfields_matching_the_name(string filter, string[] shown)
    {
        await Ui.Run(async () =>
        {
            var (owner, window, closed) = Open(Icc());

            Named<TextBox>(window, "TxtSearch").Text = filter;
            Settle(window);

            Rows(window).ShouldBe(shown);
            Click(window, "Done");
            await closed;
            owner.Close();
        });
    }

    [Fact]
    public async Task Clear_values_empties_and_disables_every_tag()
    {
        await Ui.Run(async () =>
        {
            var field = Icc();
            var (owner, window, closed) = Open(field);

            Click(window, "Clear values");

            // Every tag is emptied and unchecked, and the field value is emptied at once, before
            // Done.
            field.SubFields.ShouldAllBe(s => s.Value == "" && !s.AllowDE);
            field.Value.ShouldBe("");
            Named<TextBox>(window, "TxtComposed").Text.ShouldBe("");
            Click(window, "Done");
            await closed;
            owner.Close();
        });
    }

    [Fact]
    public async Task Cancel_restores_values_enable_boxes_and_methods()
    {
        await Ui.Run(async () =>
        {
            var field = Icc();
            var before = field.Value;
            var (owner, window, closed) = Open(field);

            // Changed on the model directly, not through the menu, yet Cancel must still restore
            // it.
            field.SubFields[1].GenerateMethod = GenerationMethod.Auto;
            Cell<TextBox>(window, field.SubFields[2]).Text = "0000008000";
            Click(window, "Clear values");
            Click(window, "Cancel");
            await closed;

            window.IsApplied.ShouldBeFalse();
            // before was read ahead of opening, so Cancel must restore the field value as well as
            // the tags.
            field.Value.ShouldBe(before);
            field.SubFields.Select(s => s.AllowDE).ShouldBe(new[] { true, true, true });
            field.SubFields[1].GenerateMethod.ShouldBe(GenerationMethod.Static);
            field.SubFields[2].Value.ShouldBe("");
            owner.Close();
        });
    }

    [Theory]
    [InlineData(SubFieldComposition.Auto, FieldEncoding.BINARY, "BER-TLV")]
    [InlineData(SubFieldComposition.Tlv, FieldEncoding.ASCII, "BER-TLV")]
    [InlineData(SubFieldComposition.Fixed, FieldEncoding.BINARY, "joined in order")]
    [InlineData(SubFieldComposition.Concat, FieldEncoding.BINARY, "joined in order")]
    public async Task The_value_label_follows_the_effective_composition(SubFieldComposition composition, FieldEncoding encoding, string label)
    {
        await Ui.Run(async () =>
        {
            var (owner, window, closed) = Open(Icc(composition, encoding));

            Named<TextBlock>(window, "TxtComposedLabel").Text.ShouldContain(label);
            Click(window, "Done");
            await closed;
            owner.Close();
        });
    }
}
