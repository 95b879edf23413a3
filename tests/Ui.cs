using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Headless;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalmeVik.Tests;

/// <summary>
/// Runs test code on one shared headless Avalonia session, with the program's data folder in a
/// temporary directory so no test touches a real one.
/// </summary>
public static class Ui
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "galmevik-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataAtTempFolder()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(Ui)));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None);

    public static Task Run(Func<Task> action) =>
        Session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None);

    /// <summary>The button the user sees with this caption.</summary>
    public static Button ButtonWith(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI thread run until the condition holds, or fails after a few seconds.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 300; i++)
        {
            if (condition()) return;
            await Task.Delay(20);
        }
        throw new TimeoutException("Timed out waiting for " + what);
    }
}
