/*
 * Covers the suites tree's menus in the main window. TreeShows checks whether the tree lists a
 * suite by name. One test switches the active profile through the picker and runs a suite from its
 * own context menu. The other creates, renames and deletes suites through menus and dialogs. Data
 * is seeded with SeedSuite and SuiteRunTests.Case, and results are checked in the window, the run
 * dialog and the database.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Views;
using static GalmeVik.Tests.MainWindow.MainKit;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The suites tree's menus: run, new, edit and delete.</summary>
public class MainWindowSuiteTests : SeededSuites
{
    /// <summary>
    /// Matches a TextBlock's whole text anywhere under TreeContainer, so "Refunds" does not match
    /// "Refunds and voids".
    /// </summary>
    private static bool TreeShows(GalmeVik.MainWindow window, string suiteName) =>
        Loopback.Find<StackPanel>(window, "TreeContainer").GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == suiteName);

    [Fact]
    public async Task Run_suite_opens_the_run_window_over_the_connection_for_that_suite()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        // The suite belongs to a copy of the seed's profile, made active after a single Send.
        var (copy, _) = Loopback.SeedSpec();
        copy.Name = Specs.SpecUi.Unique("Nightly profile");
        var loader = Specs.SpecUi.Loader();
        loader.SaveProfile(copy);
        int copyId = loader.GetProfileId(copy.Name)!.Value;
        await SeedSuite("Single", specId, SuiteRunTests.Case("Single decline", "000400", null, "05"));
        // Nightly's first case is tied to the copy, and its second has no spec id, so the active
        // profile builds it. Against a host that always answers "00", this gives one pass and one
        // fail.
        await SeedSuite("Nightly", copyId,
            SuiteRunTests.Case("Approved", "000401", copyId, "00"),
            SuiteRunTests.Case("Expects a decline", "000402", null, "05"));
        int port = Loopback.FreePort();
        await using var host = Loopback.Host(spec, port, 0, _ => "00");
        await host.StartAsync();

        await Ui.Run(async () =>
        {
            SetConnection("C", port, 0);
            var window = await Open();
            await Connect(window, "Connected");
            // The single Send runs first, so its rules are in place when the suite runs later.
            Select(window, "Single decline");
            await Send(window);
            await WaitForLog(window, "EXPECTED  FAIL");
            // The switch is refused while the Send is still finishing.
            await Loopback.WaitUntil(() => Loopback.Find<Button>(window, "BtnSend").IsEnabled);

            // Switches the active profile to the copy. The tree lists Nightly only once the switch
            // has taken effect.
            Ui.Click(Loopback.Find<Button>(window, "BtnActiveSpec"));
            var picker = await Dialog<SelectActiveProfileWindow>(window);
            var profiles = Loopback.Find<ListBox>(picker, "ProfilesListBox");
            profiles.SelectedItem = profiles.Items.OfType<SpecProfileListItem>().Single(p => p.Name == copy.Name);
            Ui.Click(Ui.ButtonWith(picker, "Switch"));
            await Loopback.WaitUntil(() => TreeShows(window, "Nightly"));

            // The suite comes from the menu it was chosen in, not from the selected case.
            Choose(SuiteMenu(window, "Nightly"), "Run suite");

            // BtnStop turning off marks the end of the run. Counts of 1, 1 and 0 match Approved
            // passing and the decline-expecting case failing.
            var run = await Dialog<TestRunWindow>(window);
            await Loopback.WaitUntil(() => !Loopback.Find<Button>(run, "BtnStop").IsEnabled);
            run.Title.ShouldBe("Run - Nightly");
            Loopback.Find<TextBlock>(run, "TxtPassed").Text.ShouldBe("1");
            Loopback.Find<TextBlock>(run, "TxtFailed").Text.ShouldBe("1");
            Loopback.Find<TextBlock>(run, "TxtErrors").Text.ShouldBe("0");
            Loopback.Find<TextBlock>(run, "TxtStatus").Text.ShouldBe("Finished.");
            // The live log shows the run's replies without judging them by the single Send's rules.
            string RunLog()
            {
                var log = Log(window);
                int at = log.IndexOf("Running suite 'Nightly'");
                return at < 0 ? "" : log[at..];
            }
            // Three pieces from Split mean exactly two received-response lines, one per case in
            // Nightly.
            await Loopback.WaitUntil(() => RunLog().Split("CLIENT <<   Received response").Length == 3);
            RunLog().ShouldNotContain("EXPECTED");
            // The replies are read with the active profile and stored under it for its Message Log.
            await Loopback.WaitUntil(() =>
            {
                using var db = new AppDbContext();
                return db.MessageLogs.Count(l => l.SpecId == copyId && l.Direction == "Response") == 2;
            });
            Ui.Click(Ui.ButtonWith(run, "Close"));
            window.Close();
        });
    }

    [Fact]
    public async Task A_suite_is_made_from_the_tree_menu_then_edited_and_deleted_from_its_own_menu()
    {
        Loopback.PrepareDatabase();
        var (_, specId) = Loopback.SeedSpec();
        await SeedSuite("Retired", specId, SuiteRunTests.Case("Retired case", "000501", specId, "00"));

        await Ui.Run(async () =>
        {
            // No connection row is written here, because creating, editing and deleting suites
            // needs no link.
            var window = await Open();

            // The tree panel's own menu offers New suite, also when no suite exists.
            var panelMenu = Loopback.Find<StackPanel>(window, "TreeContainer").GetLogicalAncestors().OfType<Border>()
                .First(b => b.ContextMenu != null).ContextMenu!;
            Choose(panelMenu, "New suite");
            var create = await Dialog<TestSuiteEditorWindow>(window);
            // Waits for the spec list to load before naming and saving.
            await Loopback.WaitUntil(() => Loopback.Find<ComboBox>(create, "CmbSpec").SelectedItem != null);
            Loopback.Find<TextBox>(create, "TxtName").Text = "Refunds";
            Ui.Click(Ui.ButtonWith(create, "Save"));
            await Loopback.WaitUntil(() => TreeShows(window, "Refunds"));

            Choose(SuiteMenu(window, "Refunds"), "Edit suite");
            var edit = await Dialog<TestSuiteEditorWindow>(window);
            await Loopback.WaitUntil(() => Loopback.Find<TextBox>(edit, "TxtName").Text == "Refunds");
            Loopback.Find<TextBox>(edit, "TxtName").Text = "Refunds and voids";
            Ui.Click(Ui.ButtonWith(edit, "Save"));
            await Loopback.WaitUntil(() => TreeShows(window, "Refunds and voids"));

            // Cancel in the confirmation keeps the suite; Delete removes it with its cases.
            Choose(SuiteMenu(window, "Retired"), "Delete suite");
            var keep = await Dialog<Window>(window);
            Ui.Click(Ui.ButtonWith(keep, "Cancel"));
            // Once the confirmation has closed, the window owns no windows.
            await Loopback.WaitUntil(() => window.OwnedWindows.Count == 0);
            TreeShows(window, "Retired").ShouldBeTrue();

            Choose(SuiteMenu(window, "Retired"), "Delete suite");
            var confirm = await Dialog<Window>(window);
            // "1 test case(s)" matches the one case seeded into Retired.
            confirm.GetLogicalDescendants().OfType<TextBlock>().ShouldContain(t => t.Text == "Delete the suite 'Retired' and its 1 test case(s)?");
            Ui.Click(Ui.ButtonWith(confirm, "Delete"));
            await Loopback.WaitUntil(() => !TreeShows(window, "Retired"));
            TreeShows(window, "Refunds and voids").ShouldBeTrue();
            window.Close();
        });

        // Removes the suite the UI created, then confirms that deleting Retired also removed its
        // case.
        using var db = new AppDbContext();
        var made = db.TestSuites.Single(s => s.Name == "Refunds and voids" && s.SpecId == specId);
        db.TestSuites.Remove(made);
        db.SaveChanges();
        db.TestSuites.Any(s => s.Name == "Retired").ShouldBeFalse();
        db.TestCases.Any(c => c.Name == "Retired case").ShouldBeFalse();
    }
}
