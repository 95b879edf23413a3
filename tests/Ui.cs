using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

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
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None);

    public static Task Run(Func<Task> action) =>
        Session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None);
}

/// <summary>Fluent and DataGrid themes, as the program's App loads them.</summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://GalmeVik/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
    }
}
