/*
 * Shared helpers for the spec window tests. They drain the UI dispatcher, find controls by name
 * and buttons by caption, click with a routed event, answer the dialog a window opened last, and
 * read profiles back from the store.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.Specs;

/// <summary>Finding and clicking controls of the spec windows, and reading the Specs table.</summary>
internal static class SpecUi
{
    public static void UseSeed() => DatabaseInitializer.Initialize();

    public static void Settle(Window window)
    {
        // Jobs, then layout, then jobs again, because layout can queue more dispatcher work.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    public static Button Button(Control root, string content, object? tag = null) =>
        root.GetVisualDescendants().Concat(root.GetLogicalDescendants()).OfType<Button>()
            .First(b => b.Content as string == content && (tag == null || ReferenceEquals(b.Tag ?? b.DataContext, tag)));

    public static void Click(Control root, string content, object? tag = null) =>
        Button(root, content, tag).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>The window's open dialog (message, confirmation or child editor).</summary>
    public static Window Dialog(Window owner)
    {
        Dispatcher.UIThread.RunJobs();
        // The last owned window is the one opened most recently.
        return owner.OwnedWindows.Last();
    }

    /// <summary>Reads the open message or confirmation, then closes it with the named button.</summary>
    public static string Answer(Window owner, string button)
    {
        var dialog = Dialog(owner);
        // The text is read before the click, because the click closes the dialog.
        var text = string.Join(" ", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        Click(dialog, button);
        Dispatcher.UIThread.RunJobs();
        return text;
    }

    public static SpecProfileLoader Loader()
    {
        // A new loader on each call loads all profiles, so each read sees what is stored now.
        var loader = new SpecProfileLoader(NullLogger<SpecProfileLoader>.Instance);
        loader.LoadAll();
        return loader;
    }

    public static SpecProfile? Stored(string name) => Loader().GetProfile(name);

    /// <summary>
    /// Six hex characters of a new GUID keep names apart between runs.
    /// </summary>
    public static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..6];
}
