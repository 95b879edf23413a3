using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Logger;
using Main = GalmeVik.MainWindow;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The main window as the program opens it, with the connection row and suites it reads.</summary>
internal static class MainKit
{
    private static bool _appResources;

    /// <summary>Row 1 of Connections, as the Connection window saves it.</summary>
    public static void SetConnection(string mode, int port, int frame, bool useSsl = false, string? sslPath = null)
    {
        using var db = new AppDbContext();
        var row = db.Connections.Single(c => c.Id == 1);
        (row.Mode, row.Host, row.Port, row.Frame, row.UseSsl, row.SslPath, row.AutoConnect, row.Timeout) =
            (mode, "127.0.0.1", port, frame, useSsl, sslPath, false, 3000);
        db.SaveChanges();
    }

    private static readonly List<int> Seeded = new();

    public static async Task<int> SeedSuite(string name, int specId, params TestCase[] cases)
    {
        using var db = new AppDbContext();
        var suite = await new TestSuiteRepository(db).SaveAsync(new TestSuiteDto { Name = name, SpecId = specId });
        Seeded.Add(suite.Id);
        int order = 0;
        foreach (var testCase in cases)
        {
            testCase.TestSuiteId = suite.Id;
            testCase.SpecId ??= specId;
            testCase.SortOrder = order++;
            db.TestCases.Add(testCase);
        }
        await db.SaveChangesAsync();
        return suite.Id;
    }

    /// <summary>Deletes the suites a test seeded, so the next test sees the database as it was.</summary>
    public static async Task DropSeededSuites()
    {
        using var db = new AppDbContext();
        foreach (var id in Seeded)
            await new TestSuiteRepository(db).DeleteAsync(id);
        Seeded.Clear();
    }

    public static string Fields(params (int Field, string Method, string Value)[] fields) => JsonSerializer.Serialize(new
    {
        fields = fields.Select(f => new { fieldNumber = f.Field, allowDE = true, generateMethod = f.Method, value = f.Value })
    });

    /// <summary>The icons, brushes and styles of the program's App, which MainWindow.axaml needs.</summary>
    private static void UseAppResources()
    {
        if (_appResources) return;
        _appResources = true;
        var app = new GalmeVik.App();
        app.Initialize();
        var target = Application.Current!.Resources;
        foreach (var (key, value) in app.Resources)
            target[key] = value;
        foreach (var (variant, dictionary) in app.Resources.ThemeDictionaries)
        {
            var copy = new ResourceDictionary();
            foreach (var (key, value) in (ResourceDictionary)dictionary)
                copy[key] = value;
            target.ThemeDictionaries[variant] = copy;
        }
    }

    /// <summary>Opens the main window on the seed's spec and waits for its tree.</summary>
    public static async Task<Main> Open()
    {
        UseAppResources();
        var (spec, specId) = Loopback.SeedSpec();
        LogSink.Logs.Clear();
        var window = new Main(spec, specId, AppLogger.Factory);
        window.Show();
        int suites;
        using (var db = new AppDbContext())
            suites = (await new TestSuiteRepository(db).GetBySpecAsync(specId)).Count;
        await Loopback.WaitUntil(() => Loopback.Find<StackPanel>(window, "TreeContainer").Children.Count == suites);
        return window;
    }

    public static string Log(Main window) => Loopback.Find<SelectableTextBlock>(window, "LogTextBlock").Text ?? "";

    public static Task WaitForLog(Main window, string text, int timeoutMs = 10000) =>
        Loopback.WaitUntil(() => Log(window).Contains(text), timeoutMs);

    public static async Task Connect(Main window, string status)
    {
        Ui.Click(Loopback.Find<Button>(window, "BtnConnect"));
        await Loopback.WaitUntil(() => Loopback.Find<TextBlock>(window, "StatusText").Text == status);
    }

    /// <summary>Clicks a test case's row in the tree, as the user selects it.</summary>
    public static void Select(Main window, string caseName)
    {
        var row = window.GetLogicalDescendants().OfType<Button>()
            .First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith(caseName + ": "));
        Ui.Click(row);
    }

    public static async Task Send(Main window, int iterations = 1)
    {
        Loopback.Find<NumericUpDown>(window, "NumIterations").Value = iterations;
        await Loopback.WaitUntil(() => Loopback.Find<Button>(window, "BtnSend").IsEnabled);
        Ui.Click(Loopback.Find<Button>(window, "BtnSend"));
    }

    /// <summary>The right-click menu of a suite in the tree.</summary>
    public static ContextMenu SuiteMenu(Main window, string suiteName) =>
        window.GetLogicalDescendants().OfType<Button>()
            .First(b => b.ContextMenu != null && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == suiteName))
            .ContextMenu!;

    public static void Choose(ContextMenu menu, string header) =>
        menu.Items.OfType<MenuItem>().First(i => i.Header as string == header)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>The dialog the main window has open, once it is there.</summary>
    public static async Task<T> Dialog<T>(Main window) where T : Window
    {
        await Loopback.WaitUntil(() => window.OwnedWindows.OfType<T>().Any());
        return window.OwnedWindows.OfType<T>().First();
    }
}

/// <summary>Main-window tests drop the suites they seeded, whatever their outcome.</summary>
public abstract class SeededSuites : IAsyncLifetime
{
    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => MainKit.DropSeededSuites();
}
