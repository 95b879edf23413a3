using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GalmeVik.Data;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Tools;

/// <summary>The start-up steps the Settings and Message Log windows rely on, and helpers to drive them.</summary>
internal static class ToolsTestKit
{
    private static bool _prepared;

    /// <summary>The database steps App.Start and App.CompleteStartup run before the toolbar can open these windows.</summary>
    public static void PrepareDatabase()
    {
        if (_prepared) return;
        DatabaseInitializer.Initialize();
        SettingsStore.EnsureSchema();
        MessageLogRepository.EnsureCreated();
        TestSuiteRepository.EnsureSchema();
        CardProfileRepository.EnsureSchema();
        KeyStore.Initialize();
        CryptoKeyRepository.EnsureSchema(KeyStore.Current);
        _prepared = true;
    }

    /// <summary>Waits for the dialog the window opened and clicks its button.</summary>
    public static async Task AnswerDialog(Window owner, string button)
    {
        await Until(() => owner.OwnedWindows.Count > 0, "a dialog");
        Click(ButtonWith(owner.OwnedWindows[^1], button));
        await Until(() => owner.OwnedWindows.Count == 0, "the dialog to close");
    }
}
