using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.TestCases;

/// <summary>
/// The seeded database with one suite, and the steps a user takes on the windows: click a button,
/// wait for a dialog, find a grid row.
/// </summary>
public static class Harness
{
    private static bool _ready;

    public static SpecProfile Profile { get; private set; } = null!;
    public static int SpecId { get; private set; }
    public static int SuiteId { get; private set; }

    /// <summary>Menu items as they appear on screen, newest last (a flyout keeps no other handle).</summary>
    public static List<MenuItem> ShownMenuItems { get; } = new();

    /// <summary>Prepares the database as the program's start does, once.</summary>
    public static void EnsureDatabase()
    {
        if (_ready) return;
        Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => ShownMenuItems.Add(item));
        DatabaseInitializer.Initialize();
        MessageLogRepository.EnsureCreated();
        TestSuiteRepository.EnsureSchema();
        CardProfileRepository.EnsureSchema();
        CounterStore.EnsureCreated();
        KeyStore.Initialize();
        CryptoKeyRepository.EnsureSchema(KeyStore.Current);

        var loader = new SpecProfileLoader(NullLogger<SpecProfileLoader>.Instance);
        loader.LoadAll();
        // The seed profile: other tests add profiles of their own.
        Profile = loader.GetAll().Single(p => p.Name == "ISO 8583:1987 ASCII");
        SpecId = loader.GetProfileId(Profile.Name)!.Value;

        using var db = new AppDbContext();
        var suite = new TestSuites { Name = "Suite A", Spec = Profile.Name, SpecId = SpecId, CreatedAt = DateTime.UtcNow.ToString("o") };
        db.TestSuites.Add(suite);
        db.SaveChanges();
        SuiteId = suite.Id;
        _ready = true;
    }

    public static TestCase StoredCase(int id)
    {
        using var db = new AppDbContext();
        return db.TestCases.Single(tc => tc.Id == id);
    }

    /// <summary>Stores a case as the editor would have saved it, for the edit-mode tests.</summary>
    public static int SeedCase(string name, string fieldValuesJson, string mti = "0200")
    {
        using var db = new AppDbContext();
        var tc = new TestCase { TestSuiteId = SuiteId, SpecId = SpecId, Name = name, Mti = mti, FieldValuesJson = fieldValuesJson };
        db.TestCases.Add(tc);
        db.SaveChanges();
        return tc.Id;
    }

    /// <summary>Lets the dispatcher and the database work run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
        condition().ShouldBeTrue(what);
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>The button the user sees with this caption.</summary>
    public static Button Button(Control root, string content)
        => root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    public static void Click(Control root, string content) => Click(Button(root, content));

    /// <summary>The dialog a click opened over its owner.</summary>
    public static async Task<T> Dialog<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any(w => w.IsVisible), typeof(T).Name + " opens");
        return owner.OwnedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    /// <summary>The plain dialog (Views/Dialogs) a click opened, answered with the given button.</summary>
    public static async Task Answer(Window owner, string button)
    {
        var dialog = await Dialog<Window>(owner);
        Click(dialog, button);
    }

    /// <summary>A grid row by its field number (headers have negative numbers).</summary>
    public static FieldDefinition Row(Window window, int fieldNumber)
        => window.FindControl<DataGrid>("FieldsDataGrid")!.ItemsSource!.OfType<FieldDefinition>().Single(f => f.FieldNumber == fieldNumber);

    /// <summary>
    /// Picks a generation method from the row's method button: the method, then for Card Data or
    /// Copy the entry of its submenu.
    /// </summary>
    public static async Task ChooseMethod(Window window, FieldDefinition field, string method, string? entry = null)
    {
        var grid = window.FindControl<DataGrid>("FieldsDataGrid")!;
        grid.ScrollIntoView(field, null);
        Button? MethodButton() => grid.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.DataContext == field && b.IsVisible && b.Content is string text && text != "Edit...");
        await Until(() => MethodButton() != null, $"DE-{field.FieldNumber} shown");

        ShownMenuItems.Clear();
        Click(MethodButton()!);
        await Until(() => ShownMenuItems.Any(m => Equals(m.Header, method)), method + " offered");
        var item = ShownMenuItems.Last(m => Equals(m.Header, method));
        if (entry != null)
            item = item.ItemsSource!.OfType<MenuItem>().First(m => Equals(m.Header, entry));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static List<object> Rows(Window window)
        => window.FindControl<DataGrid>("FieldsDataGrid")!.ItemsSource!.Cast<object>().ToList();
}
