using Avalonia.Controls;
using GalmeVik.Core.Cards;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Views;
using static GalmeVik.Tests.Cards.CardsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Cards;

public class EditCardProfilesTests
{
    private const string Pan = "4123456789012345";

    // Worked out apart from the program for PAN 4123456789012345, PIN 1234, PVKI 1 and the key
    // 0123456789ABCDEFFEDCBA9876543210: the published CVV vector, the 3DES format 0 PIN block over
    // 041200A9876FEDCB, and the Visa PVV over TSP 4567890123411234.
    private const string Cvv = "561";
    private const string PinBlock = "DDDED427C7FC1DC9";
    private const string Pvv = "1894";
    /// <summary>
    /// 4123456789012345=870110111894561: PAN, "=" separator, expiry 8701, service code 101, PVKI 1,
    /// PVV 1894, CVV 561.
    /// </summary>
    private const string Track2 = Pan + "=8701" + "101" + "1" + Pvv + Cvv;

    private sealed record Keys(int Cvk, int Zpk, int Pvk);

    private static async Task<Keys> AddKeysAsync()
    {
        PrepareDatabase();
        // All three keys hold the same value, so CVV, PIN block and PVV are each worked out under
        // that one key.
        return new Keys(
            await AddKeyAsync("CVK", Unique("CVK"), Cvk),
            await AddKeyAsync("ZPK", Unique("ZPK"), Cvk),
            await AddKeyAsync("PVK", Unique("PVK"), Cvk));
    }

    /// <summary>Opens the window as the toolbar's Card Data button does and waits for its lists.</summary>
    private static async Task<EditCardProfiles> OpenAsync()
    {
        PrepareDatabase();
        var window = new EditCardProfiles();
        window.Show();
        // The lists being set is what the test can watch for; the pause after it lets the window
        // finish opening before the form is typed into.
        await Until(() => Named<ComboBox>(window, "CmbCvkKey").ItemsSource is not null, "the key lists");
        await Task.Delay(100);
        return window;
    }

    private static TextBox Box(Window window, string name) => Named<TextBox>(window, name);

    private static void SelectKey(Window window, string combo, int id)
    {
        var box = Named<ComboBox>(window, combo);
        // Single throws if the id is missing, for example before the key lists have been reloaded.
        box.SelectedItem = box.ItemsSource!.OfType<KeyOption>().Single(o => o.Id == id);
    }

    private static void FillCard(Window window, string name, Keys keys)
    {
        // New first, so values left from a selected profile do not mix into this card.
        Click(ButtonWith(window, "New"));
        Box(window, "TxtName").Text = name;
        Box(window, "TxtPan").Text = Pan;
        Box(window, "TxtExpiry").Text = "8701";
        Box(window, "TxtServiceCode").Text = "101";
        Box(window, "TxtPin").Text = "1234";
        Box(window, "TxtPvki").Text = "1";
        SelectKey(window, "CmbCvkKey", keys.Cvk);
        SelectKey(window, "CmbZpkKey", keys.Zpk);
        SelectKey(window, "CmbPvkKey", keys.Pvk);
    }

    private static List<CardProfileListItem> Rows(Window window) =>
        ((System.Collections.IEnumerable)Named<DataGrid>(window, "ProfilesDataGrid").ItemsSource!).Cast<CardProfileListItem>().ToList();

    private static async Task SelectRowAsync(Window window, int id)
    {
        await Until(() => Rows(window).Any(r => r.Id == id), "the profile in the list");
        Named<DataGrid>(window, "ProfilesDataGrid").SelectedItem = Rows(window).Single(r => r.Id == id);
        // The form fills after the selection, so a non-empty name marks the profile as loaded.
        await Until(() => Box(window, "TxtName").Text?.Length > 0, "the form to fill");
    }

    private static async Task<int> StoreProfileAsync(CardProfileDto dto)
    {
        using var db = new AppDbContext();
        // Stores through the repository, without the window, so a profile can hold values the
        // window would never calculate.
        return (await new CardProfileRepository(db, KeyStore.Current).SaveAsync(dto)).Id;
    }

    [Fact]
    public async Task Typing_a_card_calculates_its_values_and_save_stores_them_encrypted() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var window = await OpenAsync();
        var name = Unique("Visa");

        FillCard(window, name, keys);
        // The pause after typing runs one pass: CVV, PIN block, PVV and then Track 2.
        await Until(() => Box(window, "TxtTrack2").Text == Track2, "the live recalculation");
        Box(window, "TxtCvv").Text.ShouldBe(Cvv);
        Box(window, "TxtPinBlock").Text.ShouldBe(PinBlock);
        Box(window, "TxtPvv").Text.ShouldBe(Pvv);
        // The TSP is the 11 PAN digits before the check digit, the PVKI, then the PIN: 45678901234
        // + 1 + 1234.
        Named<TextBlock>(window, "TxtPvvSource").Text.ShouldBe("PVV from PVKI 1 over 4567890123411234");

        Click(ButtonWith(window, "Save"));
        (await DismissDialog(window)).ShouldContain("Card profile saved.");

        var saved = (await LoadProfileAsync(name)).ShouldNotBeNull();
        saved.Pan.ShouldBe(Pan);
        // The mask keeps the first six and last four digits: 412345******2345.
        saved.PanMasked.ShouldBe("412345******2345");
        saved.Cvv.ShouldBe(Cvv);
        // CVV2 and iCVV are checked against the calculation helper itself, not against separately
        // worked values.
        saved.Cvv2.ShouldBe(GalmeVik.Core.Crypto.CvvHelper.ComputeCvv2(Pan, "8701", Cvk));
        saved.ICvv.ShouldBe(GalmeVik.Core.Crypto.CvvHelper.ComputeIcvv(Pan, "8701", Cvk));
        saved.PinBlock.ShouldBe(PinBlock);
        saved.Pvv.ShouldBe(Pvv);
        saved.Track2.ShouldBe(Track2);
        saved.CvkKeyId.ShouldBe(keys.Cvk);
        saved.CvkKey.ShouldBe(Cvk);
        using (var db = new AppDbContext())
            db.CardProfiles.Single(p => p.Name == name).EncryptedPan.ShouldNotContain(Pan);
        Rows(window).ShouldContain(r => r.Name == name);
        window.Close();
    });

    [Theory]
    [InlineData("", Pan, "Please enter a profile name.")]
    [InlineData("named", "", "Please enter PAN.")]
    public async Task Save_needs_a_name_and_a_pan(string name, string pan, string message) => await Ui.Run(async () =>
    {
        var window = await OpenAsync();
        // The database is shared with other tests, so the count before is compared, not a fixed
        // number.
        var before = Rows(window).Count;

        Click(ButtonWith(window, "New"));
        Box(window, "TxtName").Text = name;
        Box(window, "TxtPan").Text = pan;
        Click(ButtonWith(window, "Save"));

        (await DismissDialog(window)).ShouldContain(message);
        using (var db = new AppDbContext())
            db.CardProfiles.Count().ShouldBe(before);
        window.Close();
    });

    [Fact]
    public async Task Selecting_a_profile_shows_its_stored_values_without_recalculating_them() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var name = Unique("Stored");
        // These stored values differ from what the calculation gives, so any recalculation on load
        // would show up below.
        var id = await StoreProfileAsync(new CardProfileDto
        {
            Name = name, Pan = Pan, Expiry = "8701", ServiceCode = "101", Pin = "1234", Pvki = "1",
            Cvv = "999", Pvv = "0000", PinBlock = "1111222233334444", Track2 = "STORED-TRACK",
            CvkKeyId = keys.Cvk, ZpkKeyId = keys.Zpk, PvkKeyId = keys.Pvk,
        });
        var window = await OpenAsync();

        await SelectRowAsync(window, id);
        Box(window, "TxtPan").Text.ShouldBe(Pan);
        // Longer than the pause after typing, so a recalculation started by the load would have
        // finished by now.
        await Task.Delay(600);
        Box(window, "TxtCvv").Text.ShouldBe("999");
        Box(window, "TxtPvv").Text.ShouldBe("0000");
        Box(window, "TxtPinBlock").Text.ShouldBe("1111222233334444");
        Box(window, "TxtTrack2").Text.ShouldBe("STORED-TRACK");

        // An edit recalculates and rebuilds Track 2, and so does the next one: the automatic
        // rebuild is not mistaken for an edit by hand.
        Box(window, "TxtServiceCode").Text = "101 ";
        await Until(() => Box(window, "TxtTrack2").Text == Track2, "the recalculation");
        Box(window, "TxtCvv").Text.ShouldBe(Cvv);
        Box(window, "TxtServiceCode").Text = "201";
        // 201 changes only the service code, so the rebuilt Track 2 starts with the PAN, "=", 8701
        // and 201.
        await Until(() => Box(window, "TxtTrack2").Text!.StartsWith(Pan + "=8701201"), "the second rebuild");
        window.Close();
    });

    [Fact]
    public async Task Track2_typed_by_hand_is_kept_until_the_box_is_cleared() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var window = await OpenAsync();
        FillCard(window, Unique("Hand"), keys);
        await Until(() => Box(window, "TxtTrack2").Text == Track2, "the first composition");

        Box(window, "TxtTrack2").Text = "MANUAL";
        Named<TextBlock>(window, "TxtTrack2Hint").Text!.ShouldStartWith("Edited by hand");
        Box(window, "TxtServiceCode").Text = "201";
        // A changed CVV shows the pass ran; the pause lets its Track 2 step finish before the
        // hand-typed value is checked.
        await Until(() => Box(window, "TxtCvv").Text != Cvv, "the recalculation");
        await Task.Delay(100);
        Box(window, "TxtTrack2").Text.ShouldBe("MANUAL");

        // An empty box hands Track 2 back to the automatic composition.
        Box(window, "TxtTrack2").Text = "";
        await Until(() => Box(window, "TxtTrack2").Text!.StartsWith(Pan + "=8701201"), "the rebuild");
        window.Close();
    });

    [Fact]
    public async Task Search_filters_the_list_by_name_pan_or_description() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        // The tag is lower-case hex and Beta holds it in upper case, so the name search must also
        // match the description without regard to case.
        var tag = Guid.NewGuid().ToString("N")[..8];
        await StoreProfileAsync(new CardProfileDto { Name = "Alpha " + tag, Pan = Pan });
        await StoreProfileAsync(new CardProfileDto { Name = "Beta", Description = "for " + tag.ToUpperInvariant(), Pan = "5399123456789012" });
        // Gamma gets its own GUID and never contains the tag.
        await StoreProfileAsync(new CardProfileDto { Name = "Gamma " + Guid.NewGuid().ToString("N")[..8], Pan = "6011000000000004" });
        var window = await OpenAsync();

        Box(window, "TxtSearch").Text = tag;
        // Exactly two rows only because the tag is unique in the shared database.
        await Until(() => Rows(window).Count == 2, "the filter");
        Rows(window).Select(r => r.Name).ShouldBe(new[] { "Alpha " + tag, "Beta" }, ignoreOrder: true);

        Box(window, "TxtSearch").Text = "539912";
        // Earlier runs leave more Beta rows with this PAN, so the check is that all rows match and
        // one is Beta, not a count.
        await Until(() => Rows(window).All(r => r.PanMasked.StartsWith("539912")), "the PAN filter");
        Rows(window).ShouldContain(r => r.Name == "Beta");
        window.Close();
    });

    [Fact]
    public async Task Delete_asks_first_then_removes_the_profile_and_clears_the_form() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var name = Unique("Doomed");
        var id = await StoreProfileAsync(new CardProfileDto { Name = name, Pan = Pan, Pin = "1234", CvkKeyId = keys.Cvk, Expiry = "8701" });
        var window = await OpenAsync();

        // No row is selected yet, so Delete only reports.
        Click(ButtonWith(window, "Delete"));
        (await DismissDialog(window)).ShouldContain("Please select a card profile to delete.");

        await SelectRowAsync(window, id);
        Click(ButtonWith(window, "Delete"));
        var confirm = await DialogOf(window);
        Click(ButtonWith(confirm, "Cancel"));
        await Until(() => window.OwnedWindows.Count == 0, "the dialog to close");
        (await LoadProfileAsync(name)).ShouldNotBeNull();

        Click(ButtonWith(window, "Delete"));
        confirm = await DialogOf(window);
        Click(ButtonWith(confirm, "Delete"));
        // The confirmation closes and a result dialog opens; waiting for a window other than the
        // confirmation avoids dismissing the wrong one.
        await Until(() => window.OwnedWindows.Count == 1 && window.OwnedWindows[0] != confirm, "the result");
        (await DismissDialog(window)).ShouldContain("Card profile deleted.");

        (await LoadProfileAsync(name)).ShouldBeNull();
        Rows(window).ShouldNotContain(r => r.Id == id);
        // The cleared form stays clear: clearing it schedules no recalculation.
        await Task.Delay(500);
        Box(window, "TxtName").Text.ShouldBe("");
        // PVKI goes back to its default of 1, not to empty.
        Box(window, "TxtPvki").Text.ShouldBe("1");
        Box(window, "TxtCvv").Text.ShouldBe("");
        Box(window, "TxtTrack2").Text.ShouldBe("");
        window.Close();
    });

    [Fact]
    public async Task New_empties_the_form_and_nothing_is_recalculated_into_it() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var id = await StoreProfileAsync(new CardProfileDto { Name = Unique("Old"), Pan = Pan, Expiry = "8701", Cvv = "999", CvkKeyId = keys.Cvk });
        var window = await OpenAsync();
        await SelectRowAsync(window, id);

        Click(ButtonWith(window, "New"));
        // Gives any scheduled recalculation time to run, so the empty boxes below show that none
        // was scheduled.
        await Task.Delay(500);
        Box(window, "TxtPan").Text.ShouldBe("");
        Box(window, "TxtCvv").Text.ShouldBe("");
        Box(window, "TxtTrack2").Text.ShouldBe("");
        Named<ComboBox>(window, "CmbCvkKey").SelectedItem.ShouldBeNull();
        Named<DataGrid>(window, "ProfilesDataGrid").SelectedItem.ShouldBeNull();
        window.Close();
    });

    [Fact]
    public async Task Auto_calculate_reports_what_it_calculated_and_what_it_skipped() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var window = await OpenAsync();

        Click(ButtonWith(window, "New"));
        Click(ButtonWith(window, "Auto Calculate"));
        (await DismissDialog(window)).ShouldContain("PAN and expiry are required for auto calculation.");

        FillCard(window, Unique("Auto"), keys);
        // PVK is cleared after FillCard so the report lists PVV as skipped while the other values
        // are calculated.
        Named<ComboBox>(window, "CmbPvkKey").SelectedItem = null;
        Click(ButtonWith(window, "Auto Calculate"));
        var report = await DismissDialog(window);
        report.ShouldContain("Calculated CVV, CVV2, iCVV, PIN block.");
        report.ShouldContain("PVV - no PVK selected");
        Box(window, "TxtCvv").Text.ShouldBe(Cvv);
        Box(window, "TxtPinBlock").Text.ShouldBe(PinBlock);
        Named<TextBlock>(window, "TxtPvvSource").Text.ShouldBe("PVV not calculated - no PVK selected.");
        window.Close();
    });

    [Fact]
    public async Task Arpc_method_2_asks_for_a_csu_which_is_stored_as_8_hex_digits() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        var window = await OpenAsync();
        var name = Unique("Arpc");

        Click(ButtonWith(window, "New"));
        Box(window, "TxtCsu").IsEnabled.ShouldBeFalse();
        Box(window, "TxtName").Text = name;
        Box(window, "TxtPan").Text = Pan;
        // Index 1 is the method stored as "Method2".
        Named<ComboBox>(window, "CmbArpcMethod").SelectedIndex = 1;
        Box(window, "TxtCsu").IsEnabled.ShouldBeTrue();
        Named<TextBlock>(window, "TxtArpcHint").Text!.ShouldContain("A CSU is required.");
        // Four digits in lower case are stored left-padded with zeros and in upper case: 12ab
        // becomes 000012AB.
        Box(window, "TxtCsu").Text = "12ab";
        Click(ButtonWith(window, "Save"));
        await DismissDialog(window);

        var saved = (await LoadProfileAsync(name)).ShouldNotBeNull();
        saved.ArpcMethod.ShouldBe("Method2");
        saved.Csu.ShouldBe("000012AB");
        Named<ComboBox>(window, "CmbArpcMethod").SelectedIndex.ShouldBe(1);
        window.Close();
    });

    [Fact]
    public async Task Compose_applies_the_chosen_layout_to_track2_and_save_keeps_it() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var window = await OpenAsync();
        var name = Unique("Layout");

        Click(ButtonWith(window, "New"));
        Click(ButtonWith(window, "Compose..."));
        (await DismissDialog(window)).ShouldContain("Enter the PAN before composing track 2.");

        FillCard(window, name, keys);
        await Until(() => Box(window, "TxtTrack2").Text == Track2, "the first composition");
        Click(ButtonWith(window, "Compose..."));
        var composer = (Track2ComposerWindow)await DialogOf(window);
        Named<TextBox>(composer, "TxtSeparator").Text = "D";
        Named<TextBox>(composer, "TxtOther").Text = "00";
        CheckBoxWith(composer, "PVKI").IsChecked = false;
        Click(ButtonWith(composer, "Apply"));
        // Separator D, PVKI left out, other data 00 at the end: 4123456789012345D8701101189456100.
        var expected = Pan + "D8701101" + Pvv + Cvv + "00";
        await Until(() => Box(window, "TxtTrack2").Text == expected, "the composed track 2");
        Click(ButtonWith(window, "Save"));
        await DismissDialog(window);

        var saved = (await LoadProfileAsync(name)).ShouldNotBeNull();
        saved.Track2.ShouldBe(expected);
        var layout = Track2Layout.Parse(saved.Track2Layout);
        layout.Separator.ShouldBe("D");
        // Off lists the fields switched off in the layout, here only the PVKI.
        layout.Off.ShouldBe(new[] { Track2Layout.PvkiKey });
        layout.OtherData.ShouldBe("00");
        window.Close();
    });

    [Fact]
    public async Task Manage_keys_opens_the_key_manager_and_then_reloads_the_key_lists() => await Ui.Run(async () =>
    {
        var keys = await AddKeysAsync();
        var window = await OpenAsync();
        FillCard(window, Unique("Keys"), keys);

        Click(ButtonWith(window, "Manage Keys"));
        var manager = (KeyManagerWindow)await DialogOf(window);
        // The key is added straight to the database while the manager is open; closing the manager
        // is what makes the window reload its lists.
        var added = await AddKeyAsync("CVK", Unique("Added CVK"), "00112233445566778899AABBCCDDEEFF");
        manager.Close();

        await Until(() => Named<ComboBox>(window, "CmbCvkKey").ItemsSource!.OfType<KeyOption>().Any(o => o.Id == added), "the reload");
        ((KeyOption)Named<ComboBox>(window, "CmbCvkKey").SelectedItem!).Id.ShouldBe(keys.Cvk);
        await Until(() => Box(window, "TxtCvv").Text == Cvv, "the recalculation");
        window.Close();
    });

    [Fact]
    public async Task A_key_that_does_not_decrypt_is_reported_by_save_and_manage_keys_instead_of_ending_the_program() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        int badId;
        using (var db = new AppDbContext())
        {
            var bad = new CryptoKey
            {
                KeyType = "CVK", Description = Unique("Foreign CVK"),
                EncryptedValue = DataEncryptionService.FromPassphrase("some other passphrase").Encrypt(Cvk),
            };
            db.CryptoKeys.Add(bad);
            await db.SaveChangesAsync();
            badId = bad.Id;
        }
        var window = await OpenAsync();
        var name = Unique("Bad key");
        Click(ButtonWith(window, "New"));
        Box(window, "TxtName").Text = name;
        Box(window, "TxtPan").Text = Pan;
        Box(window, "TxtExpiry").Text = "8701";
        SelectKey(window, "CmbCvkKey", badId);

        try
        {
            Click(ButtonWith(window, "Save"));
            (await DismissDialog(window)).ShouldStartWith("Calculation Error");
            (await LoadProfileAsync(name)).ShouldBeNull();

            Click(ButtonWith(window, "Manage Keys"));
            (await DialogOf(window)).Close();
            // Closing the manager reloads the lists, and the undecryptable key shows a new error
            // dialog.
            await Until(() => window.OwnedWindows.Count == 1, "the error");
            (await DismissDialog(window)).ShouldStartWith("Calculation Error");
            // The window is still open: the error was reported, not thrown out of the program.
            window.IsVisible.ShouldBeTrue();
            window.Close();
        }
        finally
        {
            // The foreign key would make every later key list fail to load.
            using var db = new AppDbContext();
            db.CryptoKeys.Remove(db.CryptoKeys.Single(k => k.Id == badId));
            await db.SaveChangesAsync();
        }
    });
}
