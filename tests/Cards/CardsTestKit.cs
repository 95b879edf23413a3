using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GalmeVik.Data;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Cards;

/// <summary>
/// The start-up steps the card and key windows rely on, and small helpers to drive those windows.
/// </summary>
internal static class CardsTestKit
{
    public const string Cvk = "0123456789ABCDEFFEDCBA9876543210";

    private static bool _prepared;

    /// <summary>The database steps App.Start and App.CompleteStartup run before these windows open.</summary>
    public static void PrepareDatabase()
    {
        if (!_prepared)
        {
            DatabaseInitializer.Initialize();
            SettingsStore.EnsureSchema();
            CardProfileRepository.EnsureSchema();
            _prepared = true;
        }

        KeyStore.Initialize();
        CryptoKeyRepository.EnsureSchema(KeyStore.Current);
    }

    public static async Task<int> AddKeyAsync(string type, string description, string value)
    {
        using var db = new AppDbContext();
        var saved = await new CryptoKeyRepository(db, KeyStore.Current)
            .SaveAsync(new CryptoKeyDto { KeyType = type, Description = description, Value = value });
        return saved.Id;
    }

    public static async Task<CardProfileDto?> LoadProfileAsync(string name)
    {
        using var db = new AppDbContext();
        var repository = new CardProfileRepository(db, KeyStore.Current);
        var entity = (await repository.GetAllAsync()).FirstOrDefault(p => p.Name == name);
        return entity is null ? null : repository.Decrypt(entity);
    }

    public static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];

    public static T Named<T>(Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException($"No control {name}.");

    public static CheckBox CheckBoxWith(Control root, string label) =>
        root.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == label);

    /// <summary>Waits for the dialog the window opened and returns it.</summary>
    public static async Task<Window> DialogOf(Window owner)
    {
        await Until(() => owner.OwnedWindows.Count > 0, "a dialog");
        return owner.OwnedWindows[^1];
    }

    /// <summary>All the text a message dialog shows, its title first.</summary>
    public static string TextOf(Window dialog) =>
        dialog.Title + "\n" + string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Closes the message dialog the window opened and returns its text.</summary>
    public static async Task<string> DismissDialog(Window owner)
    {
        var dialog = await DialogOf(owner);
        var text = TextOf(dialog);
        dialog.Close();
        await Until(() => owner.OwnedWindows.Count == 0, "the dialog to close");
        return text;
    }
}
