/*
 * Runs the program's startup on the UI thread through Ui.Run. App.Start hands back the first
 * window, either the profile picker or the unlock window, and each test clicks through it until
 * the main window is up. OpenedWindows records every window that opens, which is how tests reach
 * windows opened from inside click handlers, and it closes them all when the test ends.
 * Dispatcher.UIThread.RunJobs and the Until poll let queued UI work finish before anything is
 * asserted. The last two tests work on copied seed databases and on a temporary XDG_DATA_HOME, and
 * put the variable back to Ui.DataHome afterwards.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalmeVik.Data;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GalmeVik.Views;

namespace GalmeVik.Tests.Startup;

/// <summary>
/// The start as the program runs it: App's own startup steps, the first window, then the main
/// window opened from the profile picker.
/// </summary>
public class StartupTests
{
    /// <summary>Collects every window that opens while it is alive.</summary>
    private sealed class OpenedWindows : IDisposable
    {
        /// <summary>
        /// Registration of the class handler; disposing it stops the recording.
        /// </summary>
        private readonly IDisposable _handler;
        /// <summary>
        /// Windows in the order their Opened event fired.
        /// </summary>
        public List<Window> All { get; } = new();

        /// <summary>
        /// A class handler on typeof(Window) fires for every subclass, so MainWindow and dialogs
        /// opened deep inside event handlers are caught too.
        /// </summary>
        public OpenedWindows() =>
            _handler = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => All.Add((Window)s!));

        public void Dispose()
        {
            // Unregistering first keeps a window that opens while others close from being added to
            // All during the loop, which would break the enumeration.
            _handler.Dispose();
            foreach (var window in All)
                window.Close();
        }
    }

    /// <summary>
    /// Raises the routed Click event as a press would, so no pointer input or layout pass is
    /// needed; the button is looked up by its name in the window's name scope.
    /// </summary>
    private static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Select in the picker opens the main window with the chosen profile, its tree and the live log.</summary>
    private static global::GalmeVik.MainWindow SelectProfile(SelectActiveProfileWindow picker, OpenedWindows opened)
    {
        // Select opens the main window within the click, which is why the list can be searched
        // before the dispatcher runs.
        Click(picker, "BtnSelect");
        // Single fails the test if no MainWindow, or more than one, opened while this recorder was
        // alive.
        var main = opened.All.OfType<global::GalmeVik.MainWindow>().Single();
        // Lets posted work such as filling the tree and writing queued log lines run before the
        // checks below.
        Dispatcher.UIThread.RunJobs();

        picker.IsVisible.ShouldBeFalse();
        main.FindControl<TextBlock>("ActiveSpecLabel")!.Text.ShouldBe(picker.SelectedProfile!.Name);
        main.FindControl<StackPanel>("TreeContainer").ShouldNotBeNull();
        // The startup entry must already be in the live log once the main window is up.
        main.FindControl<SelectableTextBlock>("LogTextBlock")!.Text!.ShouldContain("[Information] → Application started");
        return main;
    }

    [Fact]
    public async Task Without_a_master_password_the_start_opens_the_picker_then_the_main_window() => await Ui.Run(() =>
    {
        using var opened = new OpenedWindows();

        // App.Start returns the first window without showing it, so each test calls Show itself.
        var first = App.Start();

        var picker = first.ShouldBeOfType<SelectActiveProfileWindow>();
        picker.Show();
        SelectProfile(picker, opened);
    });

    [Fact]
    public async Task With_a_master_password_the_unlock_window_comes_first() => await Ui.Run(() =>
    {
        using var opened = new OpenedWindows();
        // A start with no password stored, so the App.Start below is the one that meets the
        // password.
        App.Start();
        KeyStore.SetMasterPassword("open sesame");
        try
        {
            // With a password set, the second start returns the unlock window rather than the
            // picker.
            var unlock = App.Start().ShouldBeOfType<UnlockWindow>();
            unlock.Show();

            // A wrong password keeps the unlock window and opens nothing else.
            unlock.FindControl<TextBox>("TxtPassword")!.Text = "wrong";
            Click(unlock, "BtnUnlock");
            unlock.FindControl<TextBlock>("StatusText")!.IsVisible.ShouldBeTrue();
            // The failed attempt must not unlock the key store either.
            KeyStore.IsUnlocked.ShouldBeFalse();
            opened.All.ShouldNotContain(w => w is SelectActiveProfileWindow);

            // From the third miss on, the window adds that a lost password cannot be recovered.
            var hint = unlock.FindControl<TextBlock>("HintText")!;
            // Second miss: the hint is still empty.
            Click(unlock, "BtnUnlock");
            hint.Text.ShouldBeNullOrEmpty();
            Click(unlock, "BtnUnlock");
            hint.Text.ShouldBe("There is no recovery for a lost master password.");

            // The right one finishes the startup and opens the picker.
            unlock.FindControl<TextBox>("TxtPassword")!.Text = "open sesame";
            Click(unlock, "BtnUnlock");
            KeyStore.IsUnlocked.ShouldBeTrue();
            unlock.IsVisible.ShouldBeFalse();
            // Unlocking opened exactly one picker, found through the recorder since the test never
            // created it.
            var picker = opened.All.OfType<SelectActiveProfileWindow>().Single();

            SelectProfile(picker, opened);
        }
        finally
        {
            // In finally, so a failed assertion still removes the password and later App.Start
            // calls return the picker.
            KeyStore.RemoveMasterPassword();
        }
    });

    /// <summary>
    /// Toolbar buttons are matched by the caption in a TextBlock inside them, not by name, so each
    /// row gives the caption and the window type it must open.
    /// </summary>
    [Theory]
    [InlineData("New Test", typeof(TestCaseEditorWindow))]
    [InlineData("Message Log", typeof(MessageLogWindow))]
    [InlineData("Connection", typeof(ConnectionView))]
    [InlineData("Card Data", typeof(EditCardProfiles))]
    [InlineData("Manage Keys", typeof(KeyManagerWindow))]
    [InlineData("Spec Profiles", typeof(SpecProfileEditorWindow))]
    [InlineData("Tools", typeof(ToolsWindow))]
    [InlineData("Settings", typeof(SettingsWindow))]
    public async Task Each_toolbar_button_opens_its_window(string label, Type windowType) => await Ui.Run(() =>
    {
        using var opened = new OpenedWindows();
        var picker = (SelectActiveProfileWindow)App.Start();
        picker.Show();
        var main = SelectProfile(picker, opened);

        // Single fails if the caption appears on no button or on two.
        var button = main.GetLogicalDescendants().OfType<Button>()
            .Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // Exact type comparison, so a subclass of the expected window would not count.
        opened.All.Count(w => w.GetType() == windowType).ShouldBe(1);
    });

    private static async Task Until(Func<bool> done)
    {
        // Up to 100 rounds of 50 ms, about five seconds; the final assertion turns a timeout into
        // a test failure.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        done().ShouldBeTrue();
    }

    /// <summary>
    /// Rows are found by their AutomationProperties.Name, which carries the same text as the
    /// tooltip.
    /// </summary>
    private static Button RowNamed(Control root, string name) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == name);

    [Fact]
    public async Task The_tree_shows_the_suites_and_a_click_selects_and_highlights_one_case() => await Ui.Run(async () =>
    {
        using var opened = new OpenedWindows();
        var picker = (SelectActiveProfileWindow)App.Start();
        // Kept outside the using block so finally can delete it by the Id that SaveChangesAsync
        // filled in.
        var suite = new TestSuites { Name = "Startup tree suite", CreatedAt = DateTime.UtcNow.ToString("o") };
        using (var db = new AppDbContext())
        {
            // No spec id: the suite and its cases show under every profile.
            suite.TestCases.Add(new TestCase { Name = "Purchase", Mti = "0200", SortOrder = 1 });
            suite.TestCases.Add(new TestCase { Name = "Answer", Mti = "0100", ResponseEnabled = true, ResponseMti = "0110", SortOrder = 2 });
            db.TestSuites.Add(suite);
            await db.SaveChangesAsync();
        }
        try
        {
            picker.Show();
            var main = SelectProfile(picker, opened);
            var tree = main.FindControl<StackPanel>("TreeContainer")!;
            // The tree is filled after the window opens, so the test waits for the suite's
            // heading.
            await Until(() => tree.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == suite.Name));

            // The rows carry the message turnaround as tooltip and accessible name.
            var purchase = RowNamed(tree, "Purchase: 0200 → 0210");
            var answer = RowNamed(tree, "Answer: 0100 ← 0110");
            ToolTip.GetTip(purchase).ShouldBe("Purchase: 0200 → 0210");

            purchase.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The selected row takes the theme's BgMuted brush for the variant currently in use.
            purchase.Background.ShouldBe(main.FindResource(main.ActualThemeVariant, "BgMuted"));

            // Ctrl+Enter is Send: with no connection set up it stops at the connection check.
            var log = main.FindControl<SelectableTextBlock>("LogTextBlock")!;
            await Until(() => log.Text!.Contains("Selected test case: Purchase"));
            main.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, KeyModifiers = KeyModifiers.Control });
            // Only log text after the last selection of Purchase is searched, so an older "No
            // connection configured" cannot satisfy the wait.
            await Until(() => log.Text![log.Text.LastIndexOf("Selected test case: Purchase")..].Contains("No connection configured"));

            // Selecting the responder case clears the first row and turns Send into Listen.
            answer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var sendLabel = main.FindControl<TextBlock>("SendButtonLabel")!;
            await Until(() => sendLabel.Text == "Listen for Request");
            answer.Background.ShouldBe(main.FindResource(main.ActualThemeVariant, "BgMuted"));
            purchase.Background.ShouldBe(Avalonia.Media.Brushes.Transparent);
        }
        finally
        {
            using var db = new AppDbContext();
            // Cases go first, since they point at the suite through TestSuiteId.
            db.TestCases.RemoveRange(db.TestCases.Where(tc => tc.TestSuiteId == suite.Id));
            db.TestSuites.Remove(db.TestSuites.Single(s => s.Id == suite.Id));
            await db.SaveChangesAsync();
        }
    });

    [Fact]
    public async Task The_live_log_shows_lines_written_on_other_threads_and_Clear_empties_it() => await Ui.Run(async () =>
    {
        using var opened = new OpenedWindows();
        var picker = (SelectActiveProfileWindow)App.Start();
        picker.Show();
        var main = SelectProfile(picker, opened);
        var log = main.FindControl<SelectableTextBlock>("LogTextBlock")!;

        // Written from a thread-pool thread; the wait below checks that the line still reaches the
        // view on the UI thread.
        await Task.Run(() => AppLogger.Factory.CreateLogger("Socket").LogWarning("Client disconnected: 7"));
        await Until(() => log.Text!.Contains("[Warning]     → Client disconnected: 7"));

        // The Clear button has plain string content, so it is matched by that rather than by name.
        var clear = main.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Clear");
        clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // TrimEnd drops a trailing line break; the log must end with the cleared notice and no
        // longer hold the warning.
        await Until(() => log.Text!.TrimEnd().EndsWith("Log cleared") && !log.Text.Contains("Client disconnected"));
    });

    private static object? Sql(string database, string sql)
    {
        // Pooling=False lets the connection really close on dispose, so the test's
        // Directory.Delete is not blocked by a file held open in a pool.
        using var conn = new SqliteConnection($"Data Source={database};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // ExecuteScalar returns the first column of the first row, or null for the UPDATE
        // statements.
        return cmd.ExecuteScalar();
    }

    [Fact]
    public void Spec_sync_keeps_a_hand_edited_profile_of_a_database_without_recorded_hashes()
    {
        // Runtime and shipped databases start as identical copies of the seed; then each gets a
        // different Details for spec 1.
        var dir = Directory.CreateTempSubdirectory("galmevik-sync-").FullName;
        string runtime = Path.Combine(dir, "simulator.db"), shipped = Path.Combine(dir, "shipped.db");
        File.Copy(DatabaseConfig.GetSeedDatabasePath(), runtime);
        File.Copy(DatabaseConfig.GetSeedDatabasePath(), shipped);
        Sql(shipped, "UPDATE Specs SET Details = '{\"name\":\"shipped later\"}' WHERE ID = 1;");
        Sql(runtime, "UPDATE Specs SET Details = '{\"name\":\"edited by hand\"}' WHERE ID = 1;");

        // With no recorded hashes, the sync must treat the runtime row as changed by hand and
        // leave it.
        SpecSync.Apply(NullLogger.Instance, runtime, shipped);

        Sql(runtime, "SELECT Details FROM Specs WHERE ID = 1;").ShouldBe("{\"name\":\"edited by hand\"}");
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void A_legacy_data_folder_that_fails_to_copy_leaves_no_partial_database()
    {
        var home = Directory.CreateTempSubdirectory("galmevik-legacy-").FullName;
        // The private LegacyAppFolder is read by reflection so the test builds exactly the folder
        // name the lookup probes.
        var legacyName = (string)typeof(DatabaseConfig).GetField("LegacyAppFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        // Creates the legacy folder with a Logs subfolder and keeps the legacy folder's own path
        // via Parent.
        var legacy = Directory.CreateDirectory(Path.Combine(home, legacyName, "Logs")).Parent!.FullName;
        File.WriteAllText(Path.Combine(legacy, "simulator.db"), "data");
        // A log file that cannot be read: the copy fails after the database went across.
        File.CreateSymbolicLink(Path.Combine(legacy, "Logs", "app.log"), Path.Combine(home, "gone.log"));
        // The data folder lookup is pointed at the temporary home, where only the legacy folder
        // exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // The migration copies the database, then fails on the log link; the runtime database
            // must not be left behind.
            File.Exists(DatabaseConfig.GetRuntimeDatabasePath()).ShouldBeFalse();
        }
        finally
        {
            // Restores the shared data home for the tests that follow.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ui.DataHome);
            Directory.Delete(home, recursive: true);
        }
    }
}
