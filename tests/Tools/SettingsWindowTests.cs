/*
 * Exercises the Settings window against the static SettingsStore and the application resources it
 * changes live. Open reloads the stored settings before showing the window. SaveDefaults resets
 * and saves everything, so tests that call it start from the same stored state. After each edit
 * the UI job queue is drained, so assertions see the window's handlers already applied to the
 * store, the theme and the log colour brushes. Closing without Save is expected to put the stored
 * values back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Logger;
using GalmeVik.Views;
using static GalmeVik.Tests.Tools.ToolsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Tools;

/// <summary>The Settings window as the toolbar opens it, over the settings App.Start loaded.</summary>
public class SettingsWindowTests
{
    /// <summary>
    /// Loads the stored settings first, as App.Start does. It then shows the window and drains
    /// pending UI jobs so the controls hold those values.
    /// </summary>
    private static SettingsWindow Open()
    {
        PrepareDatabase();
        SettingsStore.Load();
        var window = new SettingsWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Draining the jobs after setting the text lets the window's change handlers update the store
    /// and resources before the caller asserts.
    /// </summary>
    private static void Type(Window window, string box, string text)
    {
        Named<TextBox>(window, box).Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Log colours live as solid brushes in the application resources; this returns the brush's
    /// colour for a key.
    /// </summary>
    private static Color Resource(string key) => ((ISolidColorBrush)Application.Current!.Resources[key]!).Color;

    /// <summary>Sets every setting back to the defaults and stores them, so tests start alike.</summary>
    private static void SaveDefaults()
    {
        var window = Open();
        Click(ButtonWith(window, "Reset to defaults"));
        Click(ButtonWith(window, "Save"));
        window.Close();
    }

    [Fact]
    public Task Saved_settings_come_back_after_a_restart_of_the_store() => Ui.Run(() =>
    {
        SaveDefaults();
        var folder = Path.Combine(Ui.DataHome, "custom-logs");
        var window = Open();
        Named<RadioButton>(window, "RbDark").IsChecked = true;
        Named<CheckBox>(window, "ChkWriteFiles").IsChecked = false;
        // 2.5 MB is stored as 2.5 × 1024 = 2560 KB.
        Named<NumericUpDown>(window, "NumMaxSize").Value = 2.5m;
        Type(window, "TxtLogBg", "#0B1220");
        Type(window, "TxtLogFg", "#E8EDF7");
        // What Choose folder does with a picked folder.
        SettingsStore.LogDirectory = folder;
        Click(ButtonWith(window, "Save"));
        window.Close();

        // A restart: the statics go back to their defaults, then App.Start loads them again.
        SettingsStore.Theme = SettingsStore.ThemeSystem;
        SettingsStore.WriteLogFiles = true;
        SettingsStore.MaxLogFileSizeKb = SettingsStore.DefaultMaxLogFileSizeKb;
        SettingsStore.LogBackground = SettingsStore.DefaultLogBackground;
        SettingsStore.LogForeground = SettingsStore.DefaultLogForeground;
        SettingsStore.ResetLogDirectory();
        // Load must restore each saved value over the defaults set just above.
        SettingsStore.Load();

        SettingsStore.Theme.ShouldBe("Dark");
        SettingsStore.WriteLogFiles.ShouldBeFalse();
        SettingsStore.MaxLogFileSizeKb.ShouldBe(2560);
        SettingsStore.LogBackground.ShouldBe("#0B1220");
        SettingsStore.LogForeground.ShouldBe("#E8EDF7");
        SettingsStore.LogDirectory.ShouldBe(folder);

        var reopened = Open();
        Named<RadioButton>(reopened, "RbDark").IsChecked.ShouldBe(true);
        Named<CheckBox>(reopened, "ChkWriteFiles").IsChecked.ShouldBe(false);
        Named<NumericUpDown>(reopened, "NumMaxSize").Value.ShouldBe(2.5m);
        Named<SelectableTextBlock>(reopened, "TxtLogFolder").Text.ShouldBe(folder);
        // The default-folder button is enabled because a custom folder is in use.
        Named<Button>(reopened, "BtnDefaultFolder").IsEnabled.ShouldBeTrue();
        reopened.Close();
        // Saves the defaults again so the dark theme and custom folder do not carry into other
        // tests.
        SaveDefaults();
    });

    [Fact]
    public Task Theme_and_colours_apply_live_and_closing_without_save_rolls_them_back() => Ui.Run(() =>
    {
        SaveDefaults();
        var window = Open();
        Named<RadioButton>(window, "RbLight").IsChecked = true;
        Application.Current!.RequestedThemeVariant.ShouldBe(ThemeVariant.Light);
        Type(window, "TxtLogBg", "#FFFFFF");
        Type(window, "TxtLogFg", "#0F172A");
        Resource("LogBg").ShouldBe(Colors.White);
        Resource("LogText").ShouldBe(Color.Parse("#0F172A"));
        Named<NumericUpDown>(window, "NumMaxSize").Value = 1m;
        // 1 MB is stored as 1024 KB as soon as the box changes, before any Save.
        SettingsStore.MaxLogFileSizeKb.ShouldBe(1024);

        // Closing without Save rolls the theme, size and colours back to the saved defaults:
        // System theme, 5120 KB, black background and #22C55E text.
        window.Close();

        Application.Current.RequestedThemeVariant.ShouldBe(ThemeVariant.Default);
        SettingsStore.Theme.ShouldBe("System");
        SettingsStore.MaxLogFileSizeKb.ShouldBe(5120);
        Resource("LogBg").ShouldBe(Colors.Black);
        Resource("LogText").ShouldBe(Color.Parse("#22C55E"));
    });

    [Fact]
    public Task Reset_restores_the_defaults_in_the_window_and_the_store() => Ui.Run(() =>
    {
        SaveDefaults();
        var window = Open();
        Named<RadioButton>(window, "RbDark").IsChecked = true;
        Named<CheckBox>(window, "ChkWriteFiles").IsChecked = false;
        Type(window, "TxtLogBg", "#1E1E1E");
        // Set straight on the store, as a picked folder would be, so Reset has a custom folder to
        // undo.
        SettingsStore.LogDirectory = Path.Combine(Ui.DataHome, "elsewhere");

        Click(ButtonWith(window, "Reset to defaults"));

        Named<RadioButton>(window, "RbSystem").IsChecked.ShouldBe(true);
        Named<CheckBox>(window, "ChkWriteFiles").IsChecked.ShouldBe(true);
        Named<NumericUpDown>(window, "NumMaxSize").Value.ShouldBe(5m);
        Named<TextBox>(window, "TxtLogBg").Text.ShouldBe("#000000");
        SettingsStore.UsingDefaultLogDirectory.ShouldBeTrue();
        Named<SelectableTextBlock>(window, "TxtLogFolder").Text.ShouldBe(SettingsStore.DefaultLogDirectory);
        // Reset changes the window and the store only; the status line says it still needs Save.
        Named<TextBlock>(window, "TxtStatus").Text.ShouldBe("Defaults restored. Save to keep them.");
        window.Close();
    });

    [Theory]
    [InlineData("#000000", "#FFFFFF", "Contrast 21.0:1 - excellent")]
    [InlineData("#000000", "#22C55E", "Contrast 9.2:1 - excellent")]
    [InlineData("#FFFFFF", "#22C55E", "Contrast 2.3:1 - too low")]
    [InlineData("#FFFFFF", "#767676", "Contrast 4.5:1 - meets")]
    [InlineData("#FFFFFF", "#888888", "Contrast 3.5:1 - below")]
    public Task Contrast_is_rated_for_the_typed_colours(string background, string text, string rating) => Ui.Run(() =>
    {
        var window = Open();
        Type(window, "TxtLogBg", background);
        Type(window, "TxtLogFg", text);
        // Each row gives the ratio of the two colours and its rating word. Black on white gives
        // 21:1, the highest ratio the contrast formula allows.
        Named<TextBlock>(window, "TxtContrast").Text.ShouldStartWith(rating);
        window.Close();
    });

    [Fact]
    public Task Half_typed_colours_store_the_default_until_they_parse() => Ui.Run(() =>
    {
        var window = Open();
        // "#12" does not parse as a colour, so the store keeps the default black until the text
        // becomes a full colour.
        Type(window, "TxtLogBg", "#12");
        SettingsStore.LogBackground.ShouldBe("#000000");
        Type(window, "TxtLogBg", "#123456");
        SettingsStore.LogBackground.ShouldBe("#123456");
        window.Close();
    });

    [Fact]
    public Task Master_password_is_set_changed_and_removed_from_the_window() => Ui.Run(async () =>
    {
        var window = Open();
        var set = Named<Button>(window, "BtnSetMasterPassword");
        var remove = Named<Button>(window, "BtnRemoveMasterPassword");
        remove.IsVisible.ShouldBeFalse();

        // The first pass sets a password and the second replaces it, so the caption and state are
        // checked after each pass.
        foreach (var password in new[] { "first-password", "second-password" })
        {
            var status = Named<TextBlock>(window, "TxtStatus");
            // The status is cleared so that the wait below can only be met by this pass's message.
            status.Text = "";
            Click(set);
            await Until(() => window.OwnedWindows.Count > 0, "the password dialog");
            // The newest owned window is the dialog the click opened.
            var dialog = (MasterPasswordDialog)window.OwnedWindows[^1];
            dialog.FindControl<TextBox>("TxtPassword")!.Text = password;
            dialog.FindControl<TextBox>("TxtConfirm")!.Text = password;
            // Apply is enabled only after both boxes are filled, hence the wait.
            await Until(() => dialog.FindControl<Button>("BtnApply")!.IsEnabled, "Apply to enable");
            Click(dialog.FindControl<Button>("BtnApply")!);
            await Until(() => status.Text!.StartsWith("Master password set."), "the password to be set");
            KeyStore.RequiresPassword.ShouldBeTrue();

            Named<TextBlock>(window, "TxtKeyStoreState").Text.ShouldBe("Protected with a master password.");
            set.Content.ShouldBe("Change master password...");
            remove.IsVisible.ShouldBeTrue();
        }
        // After locking, only the second password unlocks the store, which shows that the change
        // replaced the first.
        KeyStore.Lock();
        KeyStore.Unlock("first-password").ShouldBeFalse();
        KeyStore.Unlock("second-password").ShouldBeTrue();

        Click(remove);
        // Cancel in the confirmation leaves the protection in place.
        await AnswerDialog(window, "Cancel");
        KeyStore.RequiresPassword.ShouldBeTrue();

        Click(remove);
        // Removal is confirmed through the dialog's "Remove protection" button and completes
        // asynchronously.
        await AnswerDialog(window, "Remove protection");
        await Until(() => !KeyStore.RequiresPassword, "protection to be removed");
        Named<TextBlock>(window, "TxtKeyStoreState").Text.ShouldBe("Not protected with a master password.");
        remove.IsVisible.ShouldBeFalse();
        window.Close();
    });
}
