using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GalmeVik.Data;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Views;
using Microsoft.Extensions.Logging;

namespace GalmeVik;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = Start();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Prepares the database, settings and key store in the order they depend on each other, then
    /// returns the first window: the unlock window while a master password guards the keys, else
    /// the profile picker.
    /// </summary>
    public static Window Start()
    {
        DatabaseInitializer.Initialize();
        SettingsStore.EnsureSchema();
        SettingsStore.Load();
        SettingsStore.ApplyTheme();
        SettingsStore.ApplyLogColors();
        SpecSync.Apply(AppLogger.Factory.CreateLogger("SpecSync"));
        // MessageLogs must exist before the suite schema backfill updates it.
        MessageLogRepository.EnsureCreated();
        TestSuiteRepository.EnsureSchema();
        CardProfileRepository.EnsureSchema();
        CounterStore.EnsureCreated();
        KeyStore.Initialize();

        return KeyStore.RequiresPassword ? new UnlockWindow() : CompleteStartup();
    }

    /// <summary>
    /// The steps that need the unlocked key store, then the first-launch profile picker.
    /// </summary>
    public static Window CompleteStartup()
    {
        CryptoKeyRepository.EnsureSchema(KeyStore.Current);
        return new SelectActiveProfileWindow(AppLogger.Factory);
    }
}
