/*
 * Drives SelectActiveProfileWindow in choose-only mode, the way the main window's spec switch
 * opens it, against the seeded database through the SpecUi helpers. Each test stores one extra
 * profile under a unique name and opens the picker as a dialog over a shown owner. It acts through
 * the list and buttons, then awaits the ShowDialog task, whose bool tells whether a profile was
 * confirmed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.Specs.SpecUi;

namespace GalmeVik.Tests.Specs;

public class SelectActiveProfileWindowTests
{
    private const string Seed = "ISO 8583:1987 ASCII";

    /// <summary>A second stored profile, so there is a choice to make.</summary>
    private static string StoreAnother()
    {
        // The seed must exist before a second profile is saved beside it.
        UseSeed();
        var name = Unique("Picker");
        // The profile is stored with one field, which the "1 fields" label checks later.
        Loader().SaveProfile(new SpecProfile { Name = name, Fields = { new FieldDefinition { FieldNumber = 3 } } });
        return name;
    }

    /// <summary>Opens the picker as the main window's "switch spec" does: choose-only, over its owner.</summary>
    private static (Window Owner, SelectActiveProfileWindow Picker, Task<bool> Closed) OpenChooseOnly(string? active = Seed)
    {
        var owner = new Window();
        owner.Show();
        var picker = new SelectActiveProfileWindow(NullLoggerFactory.Instance, active, chooseOnly: true);
        // The task is kept rather than awaited, so the test can act on the open picker and read
        // the result later.
        var closed = picker.ShowDialog<bool>(owner);
        Settle(picker);
        return (owner, picker, closed);
    }

    private static ListBox List(SelectActiveProfileWindow picker) => Named<ListBox>(picker, "ProfilesListBox");

    private static void Pick(SelectActiveProfileWindow picker, string name) =>
        List(picker).SelectedItem = List(picker).Items.OfType<SpecProfileListItem>().Single(p => p.Name == name);

    [Fact]
    public async Task Lists_the_stored_profiles_with_the_active_one_selected()
    {
        await Ui.Run(async () =>
        {
            var other = StoreAnother();
            // The active name is passed upper-cased, yet the stored profile is still selected, so
            // the match ignores case.
            var (owner, picker, closed) = OpenChooseOnly(other.ToUpperInvariant());

            var items = List(picker).Items.OfType<SpecProfileListItem>().ToList();
            // The items must follow the loader's GetAll order.
            items.Select(p => p.Name).ShouldBe(Loader().GetAll().Select(p => p.Name));
            items.Single(p => p.Name == other).FieldCountLabel.ShouldBe("1 fields");
            ((SpecProfileListItem)List(picker).SelectedItem!).Name.ShouldBe(other);
            Named<TextBlock>(picker, "StatusText").Text.ShouldBe($"{items.Count} profile(s) available.");
            Named<Button>(picker, "BtnSelect").Content.ShouldBe("Switch");
            picker.Close();
            await closed;
            owner.Close();
        });
    }

    [Fact]
    public async Task Choose_only_select_returns_the_choice_without_a_main_window()
    {
        await Ui.Run(async () =>
        {
            var other = StoreAnother();
            var opened = new List<Window>();
            // Records any MainWindow that opens while the picker runs. The using stops the
            // recording when the lambda ends.
            using var _ = Window.WindowOpenedEvent.AddClassHandler<global::GalmeVik.MainWindow>((w, _) => opened.Add(w));
            var (owner, picker, closed) = OpenChooseOnly();

            Pick(picker, other);
            Click(picker, "Switch");

            (await closed).ShouldBeTrue();
            picker.IsConfirmed.ShouldBeTrue();
            picker.SelectedProfile!.Name.ShouldBe(other);
            picker.SelectedProfileId.ShouldBe(Loader().GetProfileId(other));
            opened.ShouldBeEmpty();
            owner.Close();
        });
    }

    [Fact]
    public async Task Double_clicking_a_profile_confirms_it()
    {
        await Ui.Run(async () =>
        {
            var other = StoreAnother();
            var (owner, picker, closed) = OpenChooseOnly(other);
            var row = List(picker).GetVisualDescendants().OfType<ListBoxItem>().First(i => ((SpecProfileListItem)i.DataContext!).Name == other);
            // A point 20 by 10 inside the row, converted to the picker's coordinates, because the
            // headless mouse events are sent to the picker.
            var point = row.TranslatePoint(new Point(20, 10), picker)!.Value;

            picker.MouseDown(point, MouseButton.Left);
            picker.MouseUp(point, MouseButton.Left);
            // The second press is the double-tap; it closes the picker.
            picker.MouseDown(point, MouseButton.Left);

            (await closed).ShouldBeTrue();
            picker.SelectedProfile!.Name.ShouldBe(other);
            owner.Close();
        });
    }

    [Fact]
    public async Task Cancel_and_select_with_nothing_chosen_confirm_nothing()
    {
        await Ui.Run(async () =>
        {
            var (owner, picker, closed) = OpenChooseOnly();

            // With nothing selected, Switch must only set the status text and leave the picker
            // open. The later Cancel then completes the dialog with false.
            List(picker).SelectedItem = null;
            Click(picker, "Switch");
            Named<TextBlock>(picker, "StatusText").Text.ShouldBe("Select a profile first.");
            picker.IsVisible.ShouldBeTrue();

            Click(picker, "Cancel");
            (await closed).ShouldBeFalse();
            picker.IsConfirmed.ShouldBeFalse();
            picker.SelectedProfileId.ShouldBeNull();
            owner.Close();
        });
    }
}
