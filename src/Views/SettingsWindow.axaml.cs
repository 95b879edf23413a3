/*
 * Lets the user edit the theme, log-file options, log colours and log folder, with each edit
 * pushed live into SettingsStore so it takes effect at once. The constructor snapshots the stored
 * values first. LoadFromSettings fills the controls under the _loading guard so their change
 * events don't write back. Save persists the changes and marks the window saved; otherwise the
 * Closing handler writes the snapshot back and re-applies it. Master-password changes go straight
 * to KeyStore and are not part of that rollback.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Logger;

namespace GalmeVik.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Snapshot taken before any control is filled; OnClosing writes these back when the window
    /// closes without a successful Save.
    /// </summary>
    private readonly string _originalTheme;
    private readonly bool _originalWriteFiles;
    private readonly int _originalMaxKb;
    private readonly string _originalBg, _originalFg;
    private readonly bool _originalUsingDefaultFolder;
    private readonly string _originalFolder;
    /// <summary>
    /// Starts true because InitializeComponent and the constructor set control values that raise
    /// change events; handlers return early while it is set.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set only by a successful Save; once true, OnClosing restores nothing.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// Fixed sample text rendered in the colour preview so the chosen pair can be judged on
    /// realistic log lines.
    /// </summary>
    private const string PreviewSample = "[2026-07-29 21:14:07] [Information] → Connected successfully\n[2026-07-29 21:14:09] [Information] → --- Iteration 1 of 5 ---\n[2026-07-29 21:14:09] [Information] → TX 0200 F23A4491A8E08020...\n[2026-07-29 21:14:10] [Warning]     → Response 0210 - code 91";

    /// <summary>
    /// Each entry becomes one clickable swatch; the two lists are independent, not paired by index.
    /// </summary>
    private static readonly string[] BackgroundPresets = ["#000000", "#0B1220", "#1E1E1E", "#FFFFFF", "#FDF6E3"];
    private static readonly string[] ForegroundPresets = ["#22C55E", "#E8EDF7", "#38BDF8", "#FBBF24", "#0F172A"];

    public SettingsWindow()
    {
        InitializeComponent();

        // Must run before LoadFromSettings and any handler can change the store, or the rollback
        // would restore already edited values.
        _originalTheme = SettingsStore.Theme;
        _originalWriteFiles = SettingsStore.WriteLogFiles;
        _originalMaxKb = SettingsStore.MaxLogFileSizeKb;
        _originalBg = SettingsStore.LogBackground;
        _originalFg = SettingsStore.LogForeground;
        _originalUsingDefaultFolder = SettingsStore.UsingDefaultLogDirectory;
        _originalFolder = SettingsStore.LogDirectory;

        // A swatch click only sets the text box; its TextChanged event then runs LogColor_Changed,
        // which previews and stores the colour.
        BuildSwatches(BgSwatches, BackgroundPresets, hex => TxtLogBg.Text = hex);
        BuildSwatches(FgSwatches, ForegroundPresets, hex => TxtLogFg.Text = hex);

        LoadFromSettings();
        RefreshKeyStoreSection();

        // Hooked last so the rollback covers every way of closing, including the title bar.
        Closing += OnClosing;
    }

    /// <summary>
    /// KeyStore applies these immediately even though the rest of the window
    /// needs Save.
    /// </summary>
    private void RefreshKeyStoreSection()
    {
        // Read once so the four labels below always agree with each other.
        var protectedByPassword = KeyStore.RequiresPassword;

        TxtKeyStoreState.Text = protectedByPassword
            ? "Protected with a master password."
            : "Not protected with a master password.";

        TxtKeyStoreDetail.Text = protectedByPassword
            ? "The key is derived from the password you type at startup. It is not stored anywhere and cannot be recovered."
            : "The encryption key is built into the application, so this database can be read by anyone who has GalmeVik.";

        BtnSetMasterPassword.Content = protectedByPassword ? "Change master password..." : "Set master password...";
        BtnRemoveMasterPassword.IsVisible = protectedByPassword;
    }

    private async void BtnSetMasterPassword_Click(object? sender, RoutedEventArgs e)
    {
        // The current protection state is handed to the dialog; a cancelled dialog or a null
        // password leaves everything untouched.
        var dialog = new MasterPasswordDialog(KeyStore.RequiresPassword);
        var ok = await dialog.ShowDialog<bool>(this);
        if (!ok || dialog.Password is null)
        {
            return;
        }

        try
        {
            // On failure the catch reports the error and returns before the section is refreshed,
            // so the labels keep showing the previous state.
            KeyStore.SetMasterPassword(dialog.Password);
        }
        catch (System.Exception ex)
        {
            await Dialogs.MessageAsync(this, "Master password not set",
                "Nothing was changed - the database is still readable with the previous key.\n\n" + ex.Message);
            return;
        }

        RefreshKeyStoreSection();
        TxtStatus.Text = "Master password set. It will be required the next time GalmeVik starts.";
    }

    private async void BtnRemoveMasterPassword_Click(object? sender, RoutedEventArgs e)
    {
        var ok = await Dialogs.ConfirmAsync(this, "Remove master password",
            "Every stored card and key will be re-encrypted with the key built into GalmeVik.\n\n" +
            "This database will then be readable by anyone who has the application. Continue?",
            "Remove protection");

        if (!ok)
        {
            return;
        }

        try
        {
            // Runs only after the user confirms; any exception is shown and the section labels
            // stay as they were.
            KeyStore.RemoveMasterPassword();
        }
        catch (System.Exception ex)
        {
            await Dialogs.MessageAsync(this, "Protection not removed",
                "Nothing was changed - the master password is still required.\n\n" + ex.Message);
            return;
        }

        RefreshKeyStoreSection();
        TxtStatus.Text = "Master password removed. GalmeVik will start without prompting.";
    }

    private void LoadFromSettings()
    {
        // Guard raised again because this method is also called from Reset after construction.
        _loading = true;
        // Exactly one radio ends up checked for the three known theme strings; any other stored
        // value leaves all three unchecked.
        RbSystem.IsChecked = SettingsStore.Theme == "System";
        RbLight.IsChecked = SettingsStore.Theme == "Light";
        RbDark.IsChecked = SettingsStore.Theme == "Dark";
        ChkWriteFiles.IsChecked = SettingsStore.WriteLogFiles;
        // Stored as KB, shown as MB to two decimals, e.g. 5120 KB shows 5.00 and 1000 KB shows
        // 0.98.
        NumMaxSize.Value = (decimal)System.Math.Round(SettingsStore.MaxLogFileSizeKb / 1024d, 2);
        TxtLogBg.Text = SettingsStore.LogBackground;
        TxtLogFg.Text = SettingsStore.LogForeground;
        _loading = false;
        // Called after the guard is lowered; it also writes the normalised colours back to the
        // store and applies them.
        UpdatePreview();
        RefreshFolder();
    }

    private void RefreshFolder()
    {
        TxtLogFolder.Text = SettingsStore.LogDirectory;
        // Resetting to the default is only offered when a custom folder is in use.
        BtnDefaultFolder.IsEnabled = !SettingsStore.UsingDefaultLogDirectory;
        UpdateFolderInfo();
    }

    // ---- Swatches ----

    private static void BuildSwatches(ItemsControl host, string[] presets, System.Action<string> onPick)
    {
        var swatches = new System.Collections.Generic.List<Button>();

        foreach (var hex in presets)
        {
            // An unparsable preset is drawn black rather than failing.
            var color = SettingsStore.ParseColor(hex, Colors.Black);
            var button = new Button
            {
                Width = 32,
                Height = 32,
                Padding = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(6),
                Background = new SolidColorBrush(color),
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128))
            };

            ToolTip.SetTip(button, hex);
            // Each iteration's foreach variable is captured separately, so every button reports
            // its own colour.
            button.Click += (_, _) => onPick(hex);
            swatches.Add(button);
        }

        host.ItemsSource = swatches;
    }

    // ---- Handlers ----

    private void Theme_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Clicking a radio can raise events for both the cleared and the newly checked button;
        // reading the final checked state makes both give the same result.
        SettingsStore.Theme = RbLight.IsChecked == true ? "Light"
            : RbDark.IsChecked == true ? "Dark"
            : "System";

        SettingsStore.ApplyTheme();
        Status("Theme applied. Save to keep it.");
    }

    private void ChkWriteFiles_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        SettingsStore.WriteLogFiles = ChkWriteFiles.IsChecked == true;
        Status(SettingsStore.WriteLogFiles ? "Log files enabled." : "Log files disabled - the on-screen log is unaffected.");
        // The folder summary is refreshed alongside the new file-writing setting.
        UpdateFolderInfo();
    }

    private void NumMaxSize_Changed(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // A cleared box counts as 5 MB. Example: 0.05 MB gives 51.2, rounded to 51, then raised to
        // the 64 KB floor; 2.5 MB gives 2560 KB.
        var kb = (int)System.Math.Round((double)(NumMaxSize.Value ?? 5) * 1024);
        SettingsStore.MaxLogFileSizeKb = System.Math.Max(64, kb);
        // The writer is reopened so the new size limit is picked up.
        FileLogWriter.Reopen();
        Status($"New files will roll at {SettingsStore.MaxLogFileSizeKb} KB.");
    }

    private void LogColor_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        UpdatePreview();
    }

    // ---- Preview and contrast ----

    private void UpdatePreview()
    {
        // The preview falls back per colour for text that won't parse, while the store gets the
        // defaults via Normalize.
        var background = SettingsStore.ParseColor(TxtLogBg.Text, Colors.Black);
        var foreground = SettingsStore.ParseColor(TxtLogFg.Text, Colors.LimeGreen);

        PreviewPanel.Background = new SolidColorBrush(background);
        PreviewText.Foreground = new SolidColorBrush(foreground);
        PreviewText.Text = PreviewSample;

        // The preview also stores the colours and applies them live, so every keystroke or swatch
        // click changes the log immediately.
        SettingsStore.LogBackground = Normalize(TxtLogBg.Text, SettingsStore.DefaultLogBackground);
        SettingsStore.LogForeground = Normalize(TxtLogFg.Text, SettingsStore.DefaultLogForeground);
        SettingsStore.ApplyLogColors();

        // Bands follow the WCAG thresholds: 7:1, 4.5:1 and 3:1.
        var ratio = ContrastRatio(background, foreground);
        TxtContrast.Text = ratio switch
        {
            >= 7.0 => $"Contrast {ratio:0.0}:1 - excellent, comfortable for long sessions.",
            >= 4.5 => $"Contrast {ratio:0.0}:1 - meets the 4.5:1 minimum for body text.",
            >= 3.0 => $"Contrast {ratio:0.0}:1 - below the 4.5:1 minimum; readable only at larger sizes.",
            _ => $"Contrast {ratio:0.0}:1 - too low to read comfortably. Pick a lighter text or darker background."
        };
    }

    /// <summary>
    /// Valid text is stored trimmed; anything unparsable is replaced by the default instead of
    /// being saved as typed.
    /// </summary>
    private static string Normalize(string typed, string fallback) =>
        Color.TryParse(typed, out _) ? typed.Trim() : fallback;

    /// <summary>
    /// WCAG 2.x relative luminance ratio between two colours.
    /// </summary>
    private static double ContrastRatio(Color a, Color b)
    {
        double Luminance(Color c)
        {
            static double Channel(byte value)
            {
                var v = value / 255d;
                // sRGB linearisation: small values scale linearly and larger ones follow the 2.4
                // power curve; 255 maps to 1.0 and 0 to 0.0.
                return v <= 0.03928 ? v / 12.92 : System.Math.Pow((v + 0.055) / 1.055, 2.4);
            }

            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        var la = Luminance(a);
        var lb = Luminance(b);
        var lighter = System.Math.Max(la, lb);
        var darker = System.Math.Min(la, lb);

        // The 0.05 offset keeps pure black from dividing by zero; white on black gives (1 + 0.05)
        // / (0 + 0.05) = 21:1, the maximum, and identical colours give 1:1.
        return (lighter + 0.05) / (darker + 0.05);
    }

    // ---- Folder ----

    private void UpdateFolderInfo()
    {
        var (files, bytes) = FileLogWriter.DescribeExistingFiles();
        var defaultNote = SettingsStore.UsingDefaultLogDirectory ? "Default folder." : "Custom folder.";

        // Example: 3 files totalling 2,621,440 bytes show as "3 files, 2.5 MB total".
        TxtLogFolderInfo.Text = files == 0
            ? $"{defaultNote} No log files here yet."
            : $"{defaultNote} {files} file{(files == 1 ? "" : "s")}, {bytes / 1024d / 1024d:0.0} MB total.";
    }

    private async void BtnChooseFolder_Click(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so the catch keeps any picker or storage exception from
        // escaping the event and reports it in the status line instead.
        try
        {
            var options = new FolderPickerOpenOptions
            {
                Title = "Choose where log files are written",
                AllowMultiple = false,
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(SettingsStore.LogDirectory)
            };

            var picked = await StorageProvider.OpenFolderPickerAsync(options);
            // An empty result means the user cancelled.
            if (picked.Count == 0)
            {
                return;
            }

            var chosen = picked[0];
            var path = chosen.TryGetLocalPath();

            if (string.IsNullOrWhiteSpace(path))
            {
                Status("That location has no local path - pick a folder on this machine.");
                return;
            }

            // A folder is only accepted if the write check passes, so the live setting never
            // points at an unusable location.
            if (!SettingsStore.CanWriteTo(path, out var reason))
            {
                Status("Cannot write to that folder: " + reason);
                return;
            }

            SettingsStore.LogDirectory = path;
            // The writer is reopened so new log lines go to the newly chosen folder right away.
            FileLogWriter.Reopen();
            RefreshFolder();
            Status("Log folder changed. Save to keep it.");
        }
        catch (System.Exception ex)
        {
            Status("Could not choose a folder: " + ex.Message);
        }
    }

    private void BtnDefaultFolder_Click(object? sender, RoutedEventArgs e)
    {
        SettingsStore.ResetLogDirectory();
        FileLogWriter.Reopen();
        RefreshFolder();
        Status("Back to the default folder. Save to keep it.");
    }

    private void BtnOpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has something to open when nothing has been
            // logged yet.
            System.IO.Directory.CreateDirectory(SettingsStore.LogDirectory);
            // With UseShellExecute, a directory path opens in the system file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = SettingsStore.LogDirectory,
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            Status("Could not open the folder: " + ex.Message);
        }
    }

    // ---- Save / Reset ----

    private void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            SettingsStore.Save();
            _saved = true;
            // The folder summary is refreshed after the save.
            UpdateFolderInfo();
            Status("Saved.");
        }
        catch (System.Exception ex)
        {
            Status("Failed to save: " + ex.Message);
        }
    }

    private void BtnReset_Click(object? sender, RoutedEventArgs e)
    {
        // Every field is set before anything is applied, so the theme and colours are applied once
        // from a consistent state.
        SettingsStore.Theme = SettingsStore.ThemeSystem;
        SettingsStore.WriteLogFiles = true;
        SettingsStore.MaxLogFileSizeKb = SettingsStore.DefaultMaxLogFileSizeKb;
        SettingsStore.LogBackground = SettingsStore.DefaultLogBackground;
        SettingsStore.LogForeground = SettingsStore.DefaultLogForeground;
        SettingsStore.ResetLogDirectory();

        FileLogWriter.Reopen();
        SettingsStore.ApplyTheme();
        SettingsStore.ApplyLogColors();
        // Reloads the controls under the guard so their events don't overwrite the defaults just
        // set.
        LoadFromSettings();
        Status("Defaults restored. Save to keep them.");
    }

    /// <summary>
    /// Anything changed live but never saved is rolled back on close, so the
    /// title bar X behaves exactly like closing without saving.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_saved)
        {
            return;
        }

        SettingsStore.Theme = _originalTheme;
        SettingsStore.WriteLogFiles = _originalWriteFiles;
        SettingsStore.MaxLogFileSizeKb = _originalMaxKb;
        SettingsStore.LogBackground = _originalBg;
        SettingsStore.LogForeground = _originalFg;

        // A default folder is restored through ResetLogDirectory instead of by assigning its path,
        // so the store keeps treating it as the default.
        if (_originalUsingDefaultFolder)
        {
            SettingsStore.ResetLogDirectory();
        }
        else
        {
            SettingsStore.LogDirectory = _originalFolder;
        }

        // The restored values are re-applied so the log writer, theme and colours match what was
        // there before the window opened.
        FileLogWriter.Reopen();
        SettingsStore.ApplyTheme();
        SettingsStore.ApplyLogColors();
    }

    private void Status(string message)
    {
        TxtStatus.Text = message;
    }
}
