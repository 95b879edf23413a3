/*
 * Tests TestSuiteEditorWindow directly, along with the TestSuiteRepository it saves through. Open
 * builds the window with an optional suite id and spec id, shows it, and waits until the spec
 * combo has a selection, which both tests need before touching fields. The first test creates a
 * suite, renames it and cancels an edit, then checks and deletes it through the repository. The
 * second checks that saving a suite under one spec leaves the cases of another spec in it.
 */
using Avalonia.Controls;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Views;

namespace GalmeVik.Tests.MainWindow;

/// <summary>New and edit through TestSuiteEditorWindow; delete through the repository it saves to.</summary>
public class SuiteEditorTests
{
    private static async Task<TestSuiteEditorWindow> Open(int? suiteId, int? specId)
    {
        var window = new TestSuiteEditorWindow(suiteId, specId);
        window.Show();
        // Waits for the spec list to load, because the selection arrives after Show.
        await Loopback.WaitUntil(() => Loopback.Find<ComboBox>(window, "CmbSpec").SelectedItem != null);
        return window;
    }

    [Fact]
    public async Task A_suite_is_created_renamed_and_deleted()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        // Captures the saved id out of the UI lambda for the database checks that follow.
        int suiteId = 0;

        await Ui.Run(async () =>
        {
            // A null suite id opens the editor in new mode, with the given spec preselected.
            var create = await Open(null, specId);
            Loopback.Find<TextBlock>(create, "TxtHeader").Text.ShouldBe("New Test Suite");
            Loopback.Find<ComboBox>(create, "CmbSpec").SelectedItem!.ToString().ShouldBe(spec.Name);
            // The padded name comes back as "Purchases" when edited, so the name is trimmed on
            // save.
            Loopback.Find<TextBox>(create, "TxtName").Text = "  Purchases  ";
            Ui.Click(Ui.ButtonWith(create, "Save"));
            await Loopback.WaitUntil(() => create.IsSaved);
            suiteId = create.SavedSuite!.Id;

            // Edit mode loads by suite id alone, and the suite keeps its spec.
            var edit = await Open(suiteId, null);
            Loopback.Find<TextBlock>(edit, "TxtHeader").Text.ShouldBe("Edit Test Suite");
            Loopback.Find<TextBox>(edit, "TxtName").Text.ShouldBe("Purchases");
            Loopback.Find<TextBox>(edit, "TxtName").Text = "Purchases EMV";
            Ui.Click(Ui.ButtonWith(edit, "Save"));
            await Loopback.WaitUntil(() => edit.IsSaved);

            // Cancel leaves IsSaved false, and the stored name stays "Purchases EMV".
            var cancel = await Open(suiteId, null);
            Loopback.Find<TextBox>(cancel, "TxtName").Text = "Not saved";
            Ui.Click(Ui.ButtonWith(cancel, "Cancel"));
            cancel.IsSaved.ShouldBeFalse();
        });

        using (var db = new AppDbContext())
        {
            var saved = await new TestSuiteRepository(db).GetByIdAsync(suiteId);
            saved!.Name.ShouldBe("Purchases EMV");
            saved.SpecId.ShouldBe(specId);
            await new TestSuiteRepository(db).DeleteAsync(suiteId);
        }
        // A fresh context shows that the delete was stored and not just tracked.
        using (var db = new AppDbContext())
            (await new TestSuiteRepository(db).GetByIdAsync(suiteId)).ShouldBeNull();
    }

    [Fact]
    public async Task Listing_a_suite_under_one_spec_then_saving_it_keeps_the_cases_of_another_spec()
    {
        Loopback.PrepareDatabase();
        var (_, specId) = Loopback.SeedSpec();
        // The second case names specId + 1, a spec other than the suite's own.
        int suiteId = await MainKit.SeedSuite("Mixed specs", specId,
            new TestCase { Name = "Ours", Mti = "0200" }, new TestCase { Name = "Other spec", Mti = "0200", SpecId = specId + 1 });
        try
        {
            using (var db = new AppDbContext())
            {
                var repository = new TestSuiteRepository(db);
                (await repository.GetBySpecAsync(specId)).Single(s => s.Id == suiteId).TestCases.Single().Name.ShouldBe("Ours");
                await repository.SaveAsync(new TestSuiteDto { Id = suiteId, Name = "Mixed specs renamed", SpecId = specId });
            }
            // Both names are still in the suite, in sorted order.
            using (var db = new AppDbContext())
                db.TestCases.Where(tc => tc.TestSuiteId == suiteId).Select(tc => tc.Name).OrderBy(n => n).ToList()
                    .ShouldBe(["Other spec", "Ours"]);
        }
        finally
        {
            // Drops the seeded suite even when an assertion fails.
            await MainKit.DropSeededSuites();
        }
    }
}
