/*
 * Drives the Track 2 composer window, which builds a track 2 string from card values in a chosen
 * order of parts, and checks the Track2Layout JSON it reads and returns. Card supplies fixed
 * values, and Row, Labels and Result read the window's parts panel and its result box. The tests
 * cover reordering and switching off parts, reopening a saved layout, the fallback for malformed
 * layout JSON, Cancel keeping the given layout, and the warning past 37 characters.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using GalmeVik.Core.Cards;
using GalmeVik.Views;
using static GalmeVik.Tests.Cards.CardsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Cards;

public class Track2ComposerWindowTests
{
    /// <summary>
    /// The values in the order the default result shows them: PAN, expiry, service code, PVKI, PVV
    /// and CVV. For example, the PVV row shows 1894.
    /// </summary>
    private static readonly Track2ComposerWindow.CardValues Card =
        new("4123456789012345", "8701", "101", "1", "1894", "561");

    /// <summary>
    /// Each part's row is the Grid that holds its checkbox, and Children[1] of that Grid is the
    /// text showing the part's value.
    /// </summary>
    private static Grid Row(Window composer, string label) =>
        (Grid)CheckBoxWith(composer, label).Parent!;

    private static string[] Labels(Window composer) =>
        Named<StackPanel>(composer, "ComponentsPanel").Children.OfType<Grid>()
            .Select(row => (string)row.Children.OfType<CheckBox>().Single().Content!).ToArray();

    private static string Result(Window composer) => Named<TextBox>(composer, "TxtResult").Text!;

    [Fact]
    public async Task Each_part_shows_its_value_and_reordering_or_switching_parts_off_changes_the_result() => await Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var composer = new Track2ComposerWindow(Card, string.Empty);
        var shown = composer.ShowDialog(owner);

        Labels(composer).ShouldBe(new[] { "PAN", "Separator", "Expiry", "Service code", "PVKI", "PVV", "CVV", "Other data" });
        ((TextBlock)Row(composer, "PVV").Children[1]).Text.ShouldBe("1894");
        ((TextBlock)Row(composer, "Other data").Children[1]).Text.ShouldBe("(empty)");
        // The default result is the 16-digit PAN, then =, 8701, 101, 1, 1894 and 561, with empty
        // other data: 16+1+4+3+1+4+3 = 32 characters.
        Result(composer).ShouldBe("4123456789012345=870110111894561");
        Named<TextBlock>(composer, "TxtLength").Text.ShouldBe("32 of 37 characters.");

        // CVV moves up past PVV; PVKI is switched off; the separator becomes D.
        Click(ButtonWith(Row(composer, "CVV"), "Up"));
        CheckBoxWith(composer, "PVKI").IsChecked = false;
        Named<TextBox>(composer, "TxtSeparator").Text = "D";
        // After the move, CVV sits at index 5, ahead of PVV. PVKI stays in the list but is
        // unchecked.
        Labels(composer)[5].ShouldBe("CVV");
        // The expected result is the PAN, then D, 8701, 101, 561 and 1894, with the PVKI digit 1
        // dropped.
        Result(composer).ShouldBe("4123456789012345D87011015611894");

        Click(ButtonWith(composer, "Apply"));
        await shown;
        composer.IsApplied.ShouldBeTrue();
        // The returned layout keeps all eight parts in their new order under lower-case keys.
        // Switched-off parts are listed in Off rather than removed from Order.
        var layout = Track2Layout.Parse(composer.Layout);
        layout.Order.ShouldBe(new[] { "pan", "sep", "expiry", "service", "pvki", "cvv", "pvv", "other" });
        layout.Off.ShouldBe(new[] { "pvki" });
        layout.Separator.ShouldBe("D");
        owner.Close();
    });

    [Fact]
    public async Task A_saved_layout_opens_as_saved_and_default_order_restores_every_part() => await Ui.Run(async () =>
    {
        // The saved order lists only five parts and switches the separator off.
        var saved = new Track2Layout { Order = new[] { "pan", "sep", "expiry", "service", "cvv" }, Off = new HashSet<string> { "sep" }, OtherData = "9" }.ToJson();
        var composer = new Track2ComposerWindow(Card, saved);
        composer.Show();

        Labels(composer).Take(5).ShouldBe(new[] { "PAN", "Separator", "Expiry", "Service code", "CVV" });
        CheckBoxWith(composer, "Separator").IsChecked.ShouldBe(false);
        // Parts missing from the saved order follow in default order: PVKI 1, then PVV 1894, then
        // the other data 9.
        Result(composer).ShouldBe("4123456789012345" + "8701101" + "561" + "1" + "1894" + "9");

        Click(ButtonWith(composer, "Default order"));
        Labels(composer).ShouldBe(new[] { "PAN", "Separator", "Expiry", "Service code", "PVKI", "PVV", "CVV", "Other data" });
        // Default order restores all eight parts and switches the separator back on, but keeps the
        // other data 9.
        Result(composer).ShouldBe("4123456789012345=870110111894561" + "9");
        composer.Close();
    });

    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"order\":[1]}")]
    [InlineData("{\"off\":[true]}")]
    [InlineData("{\"separator\":5}")]
    [InlineData("{\"other\":7}")]
    public void A_layout_with_wrong_json_kinds_falls_back_to_the_default(string json)
    {
        // Each case puts a value of the wrong JSON kind where another is expected: an array at the
        // top, or a number or boolean where a list of strings or a string belongs. In each case
        // Parse returns the shared Default instance itself.
        Track2Layout.Parse(json).ShouldBeSameAs(Track2Layout.Default);
    }

    [Fact]
    public async Task Cancel_keeps_the_layout_it_was_given() => await Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var composer = new Track2ComposerWindow(Card, "{\"separator\":\"D\"}");
        var shown = composer.ShowDialog(owner);

        // Moving PAN changes the order before Cancel is clicked, yet the given JSON must still
        // come back unchanged.
        Click(ButtonWith(Row(composer, "PAN"), "Down"));
        Click(ButtonWith(composer, "Cancel"));
        await shown;

        composer.IsApplied.ShouldBeFalse();
        composer.Layout.ShouldBe("{\"separator\":\"D\"}");
        owner.Close();
    });

    [Theory]
    [InlineData("12345", false)]
    [InlineData("123456", true)]
    public async Task A_result_over_37_characters_is_warned_about(string other, bool warned) => await Ui.Run(() =>
    {
        var composer = new Track2ComposerWindow(Card, string.Empty);
        composer.Show();

        Named<TextBox>(composer, "TxtOther").Text = other;

        // The default result is 32 characters long, so 5 extra digits give exactly 37 with no
        // warning, while 6 give 38 and trigger it.
        Result(composer).Length.ShouldBe(32 + other.Length);
        Named<TextBlock>(composer, "TxtWarning").IsVisible.ShouldBe(warned);
        composer.Close();
    });
}
