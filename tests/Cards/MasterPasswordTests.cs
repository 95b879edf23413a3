/*
 * Checks the master password dialog and the KeyStore modes it leads to. Two tests drive
 * MasterPasswordDialog on its own: one checks when Apply is allowed, the other checks what the
 * dialog returns. The third test calls KeyStore directly to set, change and remove a master
 * password over one stored key and one card profile. It compares the raw ciphertext in the
 * database with what the repositories decrypt. KeyStore state is static and shared with later
 * tests, so that test restores the default mode in a finally block.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Views;
using static GalmeVik.Tests.Cards.CardsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Cards;

public class MasterPasswordTests
{
    [Theory]
    [InlineData("", "", "", false)]
    [InlineData("short", "", "Use at least 8 characters.", false)]
    [InlineData("short", "short", "Use at least 8 characters.", false)]
    [InlineData("long enough", "", "", false)]
    [InlineData("long enough", "long enougH", "The two entries do not match.", false)]
    [InlineData("long enough", "long enough", "", true)]
    public async Task Dialog_allows_apply_only_for_two_matching_entries_of_eight_or_more(string password, string confirm, string problem, bool allowed) => await Ui.Run(async () =>
    {
        // The dialog is shown without an owner because only its control states are read, not a
        // dialog result.
        var dialog = new MasterPasswordDialog();
        dialog.Show();

        Named<TextBox>(dialog, "TxtPassword").Text = password;
        Named<TextBox>(dialog, "TxtConfirm").Text = confirm;
        // The dialog checks on TextChanged, which Avalonia raises after the change is posted.
        await Task.Delay(100);

        var status = Named<TextBlock>(dialog, "StatusText");
        // Worked cases: "short" with an empty confirm already shows the length message. "long
        // enough" with an empty confirm shows no message, yet Apply stays off. "long enougH"
        // differs only in case and still counts as a mismatch.
        status.IsVisible.ShouldBe(problem.Length > 0);
        (status.Text ?? "").ShouldBe(problem);
        // Apply is enabled only in the last case, where both entries are equal and at least eight
        // characters long.
        Named<Button>(dialog, "BtnApply").IsEnabled.ShouldBe(allowed);
        dialog.Close();
    });

    [Theory]
    [InlineData(false, "Set Master Password", "Set password")]
    [InlineData(true, "Change Master Password", "Change password")]
    public async Task Dialog_returns_the_password_on_apply_and_false_on_cancel(bool changing, string title, string apply) => await Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();

        var dialog = new MasterPasswordDialog(changing);
        // ShowDialog returns a task at once, so the test can fill the fields and click while that
        // task waits for the result.
        var result = dialog.ShowDialog<bool>(owner);
        // The changing flag sets both the title and the Apply button's caption, and the click
        // below finds the button by that caption.
        dialog.Title.ShouldBe(title);
        Named<TextBox>(dialog, "TxtPassword").Text = "long enough";
        Named<TextBox>(dialog, "TxtConfirm").Text = "long enough";
        // Apply becomes enabled only after TextChanged is handled, so the test waits instead of
        // clicking at once.
        await Until(() => Named<Button>(dialog, "BtnApply").IsEnabled, "apply to enable");
        Click(ButtonWith(dialog, apply));
        (await result).ShouldBeTrue();
        dialog.Password.ShouldBe("long enough");

        // A new dialog is used for the cancel path because the first one has already closed.
        var cancelled = new MasterPasswordDialog(changing);
        result = cancelled.ShowDialog<bool>(owner);
        Click(ButtonWith(cancelled, "Cancel"));
        (await result).ShouldBeFalse();
        owner.Close();
    });

    /// <summary>The raw stored secrets of one key and one card profile.</summary>
    private static (string Key, string Pan, string Pin) RawSecrets(int keyId, int profileId)
    {
        // Reads the encrypted columns as stored, with no decryption, so the test can see when the
        // ciphertext changes.
        using var db = new AppDbContext();
        var profile = db.CardProfiles.Single(p => p.Id == profileId);
        return (db.CryptoKeys.Single(k => k.Id == keyId).EncryptedValue, profile.EncryptedPan, profile.EncryptedPin);
    }

    private static (string Key, string Pan, string Pin) Decrypted(int keyId, int profileId)
    {
        // Reads the same rows through the repositories using KeyStore.Current, which shows what
        // the active key decrypts them to.
        using var db = new AppDbContext();
        var key = new CryptoKeyRepository(db, KeyStore.Current).Decrypt(db.CryptoKeys.Single(k => k.Id == keyId));
        var profile = new CardProfileRepository(db, KeyStore.Current).Decrypt(db.CardProfiles.Single(p => p.Id == profileId));
        return (key, profile.Pan, profile.Pin);
    }

    [Fact]
    public async Task Set_change_and_remove_re_encrypt_every_secret_and_unlock_takes_only_the_right_password() => await Ui.Run(async () =>
    {
        PrepareDatabase();
        var keyId = await AddKeyAsync("ZMK", Unique("ZMK"), Cvk);
        int profileId;
        using (var db = new AppDbContext())
        {
            profileId = (await new CardProfileRepository(db, KeyStore.Current)
                .SaveAsync(new CardProfileDto { Name = Unique("Protected"), Pan = "4123456789012345", Pin = "1234", ZmkKeyId = keyId })).Id;
        }
        var clear = (Key: Cvk, Pan: "4123456789012345", Pin: "1234");
        // Captured before any password is set, so builtIn keeps the built-in key's store and later
        // shows which ciphertext it can and cannot read.
        var builtIn = KeyStore.Current;
        var before = RawSecrets(keyId, profileId);
        // Tracks the password currently in force, so the finally block can unlock and remove it if
        // an assertion fails partway through.
        string? password = null;

        try
        {
            // Set: the Settings window's path through the dialog is its own test.
            KeyStore.SetMasterPassword("first password");
            password = "first password";

            KeyStore.Mode.ShouldBe(KeyStore.ModeMasterPassword);
            var underPassword = RawSecrets(keyId, profileId);
            // Setting a password rewrites the stored secrets, so both the key and the PAN
            // ciphertext change, and the built-in key can no longer decrypt the PAN.
            underPassword.Key.ShouldNotBe(before.Key);
            underPassword.Pan.ShouldNotBe(before.Pan);
            Should.Throw<CryptographicException>(() => builtIn.Decrypt(underPassword.Pan));
            Decrypted(keyId, profileId).ShouldBe(clear);

            // The next start finds the store locked until the right password is entered.
            KeyStore.Initialize();
            KeyStore.RequiresPassword.ShouldBeTrue();
            KeyStore.IsUnlocked.ShouldBeFalse();
            // While the store is locked, reading Current throws instead of returning a key.
            Should.Throw<InvalidOperationException>(() => KeyStore.Current);
            // An empty or a wrong password leaves the store locked.
            KeyStore.Unlock("").ShouldBeFalse();
            KeyStore.Unlock("wrong password").ShouldBeFalse();
            KeyStore.IsUnlocked.ShouldBeFalse();
            KeyStore.Unlock("first password").ShouldBeTrue();
            Decrypted(keyId, profileId).ShouldBe(clear);

            // Change: only the new password opens it afterwards.
            KeyStore.SetMasterPassword("second password");
            password = "second password";
            // Changing the password re-encrypts again, so the PAN ciphertext differs from what it
            // was under the first password.
            RawSecrets(keyId, profileId).Pan.ShouldNotBe(underPassword.Pan);
            KeyStore.Initialize();
            KeyStore.Unlock("first password").ShouldBeFalse();
            KeyStore.Unlock("second password").ShouldBeTrue();
            Decrypted(keyId, profileId).ShouldBe(clear);

            // Remove: back under the built-in key, and the next start asks nothing.
            KeyStore.RemoveMasterPassword();
            password = null;
            KeyStore.Initialize();
            KeyStore.RequiresPassword.ShouldBeFalse();
            KeyStore.IsUnlocked.ShouldBeTrue();
            // After removal, the instance captured at the start can read the PAN again.
            builtIn.Decrypt(RawSecrets(keyId, profileId).Pan).ShouldBe(clear.Pan);
            Decrypted(keyId, profileId).ShouldBe(clear);
        }
        finally
        {
            // Later tests expect the default mode.
            if (password is not null)
            {
                // The store is unlocked with the tracked password before removal, because an
                // Initialize call in the body may have left it locked.
                KeyStore.Unlock(password);
                KeyStore.RemoveMasterPassword();
            }
            // Initialize runs on every path, so later tests start from the stored default mode.
            KeyStore.Initialize();
        }
    });
}
