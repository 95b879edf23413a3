using System.Runtime.CompilerServices;
using Avalonia;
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
}
