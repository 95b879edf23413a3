/*
 * Drives the key manager window through its controls and checks both what it shows and what lands
 * in the database. Each test opens a fresh window with OpenAsync and works it through the Fill,
 * Click and Named helpers. It then opens a new AppDbContext and reads the CryptoKeys and
 * CardProfiles tables to confirm the effect. Unique descriptions let a test find its own rows
 * among keys left by other tests, and each test closes its window before it ends.
 */
using Avalonia.Controls;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Views;
using static GalmeVik.Tests.Cards.CardsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Cards;

public class KeyManagerWindowTests
{
    /// <summary>Opens the key manager as the toolbar does and waits for its list.</summary>
    private static async Task<KeyManagerWindow> OpenAsync()
    {
        // PrepareDatabase runs before the window exists, so the list the window loads on opening
        // reads an already prepared database.
        PrepareDatabase();
        var window = new KeyManagerWindow();
        window.Show();
        // The list loads when the window opens.
        await Task.Delay(100);
        return window;
    }

    /// <summary>
    /// Reads the grid's ItemsSource afresh on every call, so after a filter or a delete it reflects
    /// what the grid holds at that moment.
    /// </summary>
    private static List<KeyListItem> Rows(KeyManagerWindow window) =>
        ((System.Collections.IEnumerable)Named<DataGrid>(window, "KeysGrid").ItemsSource!).Cast<KeyListItem>().ToList();

    private static void Fill(KeyManagerWindow window, string type, string description, string value)
    {
        // Fill clicks New before setting the fields. The key type is picked by setting
        // SelectedItem to the type name as a plain string, so the combo's items are strings.
        Click(ButtonWith(window, "New"));
        Named<ComboBox>(window, "CmbKeyType").SelectedItem = type;
        Named<TextBox>(window, "TxtDescription").Text = description;
        Named<TextBox>(window, "TxtValue").Text = value;
    }

    [Fact]
    public async Task New_key_is_saved_cleaned_and_encrypted_and_its_kcv_shows_while_typing() => await Ui.Run(async () =>
    {
        var window = await OpenAsync();
        var description = Unique("CVK");

        // The value is typed with spaces and lower-case hex. The KCV must show before Save is
        // pressed, and the saved value must decrypt to Cvk, so the typed text is cleaned before it
        // is encrypted.
        Fill(window, "CVK", description, "0123 4567 89ab cdef fedc ba98 7654 3210");
        await Until(() => Named<SelectableTextBlock>(window, "TxtKcv").Text == "08D7B4", "the live KCV");

        Click(ButtonWith(window, "Save"));
        await Until(() => Named<TextBlock>(window, "TxtStatus").Text == "Saved.", "the save");

        using var db = new AppDbContext();
        var stored = db.CryptoKeys.Single(k => k.Description == description);
        stored.KeyType.ShouldBe("CVK");
        // The clear upper-case digits must not appear in the stored column, which shows that the
        // column holds ciphertext rather than the cleaned key.
        stored.EncryptedValue.ShouldNotContain("0123456789ABCDEF");
        new CryptoKeyRepository(db, KeyStore.Current).Decrypt(stored).ShouldBe(Cvk);
        // The mask keeps the first and last four digits of the 32-digit key with eight asterisks
        // between them: 0123 + ******** + 3210.
        Rows(window).ShouldContain(r => r.Description == description && r.Kcv == "08D7B4" && r.Masked == "0123********3210");
        window.Close();
    });

    [Theory]
    [InlineData("0123456789ABCDEF", true)]
    [InlineData("0123456789ABCDEFFEDCBA9876543210", true)]
    [InlineData("0123456789ABCDEFFEDCBA98765432100011223344556677", true)]
    [InlineData("0123456789ABCDEF0123", false)]
    [InlineData("", false)]
    public async Task Only_16_32_or_48_hex_digit_keys_are_saved(string value, bool saved) => await Ui.Run(async () =>
    {
        // The cases cover one, two and three 16-digit blocks, then 20 digits, then nothing. The
        // rejection message quotes the length it got, 20 or 0.
        var window = await OpenAsync();
        var description = Unique("ZPK");

        Fill(window, "ZPK", description, value);
        Click(ButtonWith(window, "Save"));
        var status = Named<TextBlock>(window, "TxtStatus");
        // The wait ends on any status text, so it serves both the success message and the length
        // error.
        await Until(() => status.Text?.Length > 0, "the save result");

        using var db = new AppDbContext();
        db.CryptoKeys.Any(k => k.Description == description).ShouldBe(saved);
        status.Text.ShouldBe(saved ? "Saved." : $"Key must be 16, 32 or 48 hex characters (got {value.Length}).");
        window.Close();
    });

    [Fact]
    public async Task Save_needs_a_type_and_a_description() => await Ui.Run(async () =>
    {
        var window = await OpenAsync();
        var status = Named<TextBlock>(window, "TxtStatus");

        // The type and the description are both missing here, and the type message is the one
        // shown, so the type is checked first.
        Fill(window, "PVK", "", Cvk);
        Named<ComboBox>(window, "CmbKeyType").SelectedItem = null;
        // No await follows these clicks, so the checks and their messages are expected to finish
        // inside the click itself.
        Click(ButtonWith(window, "Save"));
        status.Text.ShouldBe("Select a key type.");

        Named<ComboBox>(window, "CmbKeyType").SelectedItem = "PVK";
        Click(ButtonWith(window, "Save"));
        status.Text!.ShouldStartWith("Enter a description");
        window.Close();
    });

    [Fact]
    public async Task Filter_shows_one_type_and_selecting_a_key_fills_the_form() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        var smi = Unique("SMI");
        // Keys of two types exist before the window opens, so the SMI filter has an AC key to
        // hide.
        await AddKeyAsync("SMI", smi, "00112233445566778899AABBCCDDEEFF");
        await AddKeyAsync("AC", Unique("AC"), Cvk);
        var window = await OpenAsync();
        await Until(() => Rows(window).Any(r => r.Description == smi), "the list");

        // Rows is read straight after the filter is set, with no wait, so the filter must apply
        // synchronously.
        Named<ComboBox>(window, "CmbFilterType").SelectedItem = "SMI";
        Rows(window).ShouldNotBeEmpty();
        Rows(window).ShouldAllBe(r => r.KeyType == "SMI");

        // Selecting a grid row loads the form with the key in clear, not with the masked form
        // shown in the list.
        Named<DataGrid>(window, "KeysGrid").SelectedItem = Rows(window).Single(r => r.Description == smi);
        Named<TextBox>(window, "TxtDescription").Text.ShouldBe(smi);
        Named<TextBox>(window, "TxtValue").Text.ShouldBe("00112233445566778899AABBCCDDEEFF");
        Named<ComboBox>(window, "CmbKeyType").SelectedItem.ShouldBe("SMI");
        window.Close();
    });

    [Fact]
    public async Task Delete_after_confirming_removes_the_key_and_unlinks_the_profiles_using_it() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        var description = Unique("CVK");
        // One key serves as both CVK and PVK of a single profile, yet the confirmation counts 1
        // card profile, so it counts profiles rather than references.
        var keyId = await AddKeyAsync("CVK", description, Cvk);
        var name = Unique("Card");
        using (var db = new AppDbContext())
        {
            await new CardProfileRepository(db, KeyStore.Current).SaveAsync(new CardProfileDto
            {
                Name = name, Pan = "4123456789012345", CvkKeyId = keyId, PvkKeyId = keyId,
            });
        }

        var window = await OpenAsync();
        await Until(() => Rows(window).Any(r => r.Id == keyId), "the list");
        Named<DataGrid>(window, "KeysGrid").SelectedItem = Rows(window).Single(r => r.Id == keyId);

        // Cancel first: nothing changes.
        Click(ButtonWith(window, "Delete"));
        var confirm = await DialogOf(window);
        TextOf(confirm).ShouldContain("1 card profile currently uses it");
        Click(ButtonWith(confirm, "Cancel"));
        // Waiting for OwnedWindows to empty makes sure the confirmation has closed before the
        // database check and the second Delete.
        await Until(() => window.OwnedWindows.Count == 0, "the dialog to close");
        using (var db = new AppDbContext())
            db.CryptoKeys.Any(k => k.Id == keyId).ShouldBeTrue();

        Click(ButtonWith(window, "Delete"));
        confirm = await DialogOf(window);
        Click(ButtonWith(confirm, "Delete"));
        // The status is matched only by its start, so any text after "Deleted." does not affect
        // the check.
        await Until(() => Named<TextBlock>(window, "TxtStatus").Text!.StartsWith("Deleted."), "the delete");

        using (var db = new AppDbContext())
        {
            db.CryptoKeys.Any(k => k.Id == keyId).ShouldBeFalse();
            var profile = db.CardProfiles.Single(p => p.Name == name);
            // Deleting the key leaves the profile in place but clears both of its links to the
            // key.
            profile.CvkKeyId.ShouldBeNull();
            profile.PvkKeyId.ShouldBeNull();
        }
        // The grid drops the deleted row without the window being reopened.
        Rows(window).ShouldNotContain(r => r.Id == keyId);
        window.Close();
    });
}
