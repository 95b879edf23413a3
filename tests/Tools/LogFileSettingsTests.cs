/*
 * Checks the Settings window's log-file options by writing entries through the UI logger and
 * inspecting the files that appear on disk. Each test points the writer at a new folder under
 * Ui.DataHome and changes a control. It then logs text and compares file names, sizes or contents.
 * Files are named GalmeVik-yyyyMMdd-NNN.log and numbered from 001 as each one fills.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalmeVik.Data.Repositories;
using GalmeVik.Logger;
using GalmeVik.Views;
using Microsoft.Extensions.Logging;
using static GalmeVik.Tests.Tools.ToolsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Tools;

/// <summary>The log-file settings of the Settings window, seen in the files the live log writes.</summary>
public class LogFileSettingsTests
{
    /// <summary>
    /// A logger from the UI provider, whose entries reach the on-screen log and, when enabled, the
    /// log files.
    /// </summary>
    private static readonly ILogger Log = new UiLoggerProvider().CreateLogger("Tests");

    /// <summary>
    /// The local date in the yyyyMMdd form that the expected file names carry.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

    /// <summary>
    /// Opens the window on a prepared database and runs pending UI jobs so its controls are filled.
    /// It then moves logging to the given folder.
    /// </summary>
    private static SettingsWindow Open(string folder)
    {
        PrepareDatabase();
        var window = new SettingsWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // What Choose folder does once a folder is picked.
        SettingsStore.LogDirectory = folder;
        // Reopen makes the writer take up the new folder, so the next entry starts a file there.
        FileLogWriter.Reopen();
        return window;
    }

    /// <summary>
    /// Only composes a path and creates nothing, so Files returns an empty list until something is
    /// written there.
    /// </summary>
    private static string NewFolder() => Path.Combine(Ui.DataHome, "logs-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// Sorting the names puts the numbered files in order, 001 first.
    /// </summary>
    private static string[] Files(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()! : [];

    /// <summary>
    /// Each entry carries 990 characters plus its prefix, so kb entries add up to a little over kb
    /// kilobytes.
    /// </summary>
    private static void WriteKb(int kb)
    {
        for (var i = 0; i < kb; i++)
            Log.LogInformation("{Line}", new string('x', 990));
    }

    [Fact]
    public Task Files_roll_at_the_size_limit_set_in_the_window() => Ui.Run(() =>
    {
        var folder = NewFolder();
        var window = Open(folder);
        window.FindControl<CheckBox>("ChkWriteFiles")!.IsChecked = true;
        // 0.1 MB becomes 0.1 × 1024 = 102.4, stored as 102 KB.
        window.FindControl<NumericUpDown>("NumMaxSize")!.Value = 0.1m;
        SettingsStore.MaxLogFileSizeKb.ShouldBe(102);

        // About 250 KB at a 102 KB limit fills two files and starts a third.
        WriteKb(250);

        Files(folder).ShouldBe(new[] { $"GalmeVik-{Today}-001.log", $"GalmeVik-{Today}-002.log", $"GalmeVik-{Today}-003.log" });
        // The range allows each full file one entry past the limit, an entry being about a
        // kilobyte.
        foreach (var full in Files(folder).Take(2).Select(f => new FileInfo(Path.Combine(folder, f))))
            full.Length.ShouldBeInRange(102 * 1024, 103 * 1024);
        File.ReadLines(Path.Combine(folder, Files(folder)[0])).First().ShouldContain("] [Information] → xxx");

        ButtonWith(window, "Save").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Save refreshes the folder summary. The three files hold a little over 250 KB, shown as
        // 0.2 MB.
        window.FindControl<TextBlock>("TxtLogFolderInfo")!.Text.ShouldBe("Custom folder. 3 files, 0.2 MB total.");
        window.Close();
    });

    [Fact]
    public Task A_smaller_size_applies_to_the_file_being_written() => Ui.Run(() =>
    {
        var folder = NewFolder();
        var window = Open(folder);
        window.FindControl<NumericUpDown>("NumMaxSize")!.Value = 5m;
        WriteKb(120);
        // 120 KB stays under the 5 MB limit, so a single file holds it all.
        Files(folder).ShouldBe(new[] { $"GalmeVik-{Today}-001.log" });

        // The first file is already past 102 KB, so the very next entry goes to file 002.
        window.FindControl<NumericUpDown>("NumMaxSize")!.Value = 0.1m;
        Log.LogInformation("after the change");

        Files(folder).ShouldBe(new[] { $"GalmeVik-{Today}-001.log", $"GalmeVik-{Today}-002.log" });
        File.ReadAllText(Path.Combine(folder, Files(folder)[1])).ShouldContain("after the change");
        window.Close();
    });

    [Fact]
    public Task Switching_files_off_writes_nothing_but_the_live_log() => Ui.Run(() =>
    {
        var folder = NewFolder();
        var window = Open(folder);
        window.FindControl<CheckBox>("ChkWriteFiles")!.IsChecked = false;

        Log.LogInformation("only on screen");

        Files(folder).ShouldBeEmpty();
        // The on-screen log still receives the entry while no file is written.
        LogSink.Logs.Snapshot().Last().ShouldEndWith("→ only on screen");
        window.FindControl<TextBlock>("TxtStatus")!.Text.ShouldBe("Log files disabled - the on-screen log is unaffected.");

        window.FindControl<CheckBox>("ChkWriteFiles")!.IsChecked = true;
        Log.LogInformation("on disk again");
        File.ReadAllText(Path.Combine(folder, Files(folder).Single())).ShouldContain("on disk again");
        window.Close();
    });

    [Fact]
    public Task The_chosen_folder_and_the_default_folder_receive_the_next_entries() => Ui.Run(() =>
    {
        var folder = NewFolder();
        var window = Open(folder);
        window.FindControl<CheckBox>("ChkWriteFiles")!.IsChecked = true;
        Log.LogInformation("to the chosen folder");
        File.ReadAllText(Path.Combine(folder, Files(folder).Single())).ShouldContain("to the chosen folder");

        // "Use default" moves the writer back at once, so the custom folder's file gets nothing
        // further.
        ButtonWith(window, "Use default").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        window.FindControl<SelectableTextBlock>("TxtLogFolder")!.Text.ShouldBe(SettingsStore.DefaultLogDirectory);
        Log.LogInformation("to the default folder");

        File.ReadAllText(Path.Combine(folder, Files(folder).Single())).ShouldNotContain("to the default folder");
        // The default file may hold other entries, so only containment is checked.
        var defaultFile = Path.Combine(SettingsStore.DefaultLogDirectory, $"GalmeVik-{Today}-001.log");
        File.ReadAllText(defaultFile).ShouldContain("to the default folder");
        window.Close();
    });

    [Fact]
    public void A_saved_folder_that_can_no_longer_be_written_is_dropped_on_load()
    {
        PrepareDatabase();
        var folder = NewFolder();
        SettingsStore.LogDirectory = folder;
        SettingsStore.Save();
        // A plain file named blocker makes any path beneath it unusable as a folder.
        File.WriteAllText(Path.Combine(Ui.DataHome, "blocker"), "");
        SettingsStore.LogDirectory = Path.Combine(Ui.DataHome, "blocker", "logs");
        SettingsStore.CanWriteTo(SettingsStore.LogDirectory, out var reason).ShouldBeFalse();
        reason.ShouldNotBeEmpty();
        // The unwritable folder is saved so that Load meets it.
        SettingsStore.Save();

        SettingsStore.Load();

        SettingsStore.UsingDefaultLogDirectory.ShouldBeTrue();
        // Restores and saves the default folder so later tests start from it.
        SettingsStore.ResetLogDirectory();
        SettingsStore.Save();
    }
}
