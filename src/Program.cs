/*
 * Starts the Avalonia desktop app for App, with platform detection and trace logging, and runs it
 * until the main window closes.
 */
using System;
using Avalonia;

namespace GalmeVik;

public class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
