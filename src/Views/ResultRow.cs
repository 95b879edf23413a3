using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalmeVik.Engine.Execution;

namespace GalmeVik.Views;

/// <summary>
/// A flattened, display-ready row for the run-progress / result grid.
/// </summary>
public sealed class ResultRow
{
    public int Index { get; init; }
    /// <summary>
    /// OutcomeBrush matches this exactly and case-sensitively; any other value gets the slate
    /// colour.
    /// </summary>
    public string Outcome { get; init; } = "";
    public string Name { get; init; } = "";
    public string Mti { get; init; } = "";
    public string ResponseCode { get; init; } = "";
    public string Duration { get; init; } = "";
    public string Summary { get; init; } = "";

    /// <summary>
    /// Foreground colour for the Outcome column. Resolved per row from the
    /// application's theme resources, so Pass / Fail / Sent keep their colour
    /// cue; a fixed colour is used when the theme does not define the resource.
    /// </summary>
    public IBrush OutcomeBrush => Outcome switch
    {
        "Pass" => ThemeBrush("SuccessFill", Color.FromRgb(22, 163, 74)),
        "Fail" => ThemeBrush("DangerFill", Color.FromRgb(220, 38, 38)),
        "Sent" => ThemeBrush("Muted", Color.FromRgb(148, 163, 184)),
        _ => ThemeBrush("Slate", Color.FromRgb(71, 85, 105))
    };

    /// <summary>
    /// Returns the theme resource for <paramref name="key"/> when one is
    /// registered on the current application and is a brush, otherwise a flat
    /// SolidColorBrush built from <paramref name="fallback"/>.
    /// </summary>
    private static IBrush ThemeBrush(string key, Color fallback)
    {
        // Application.Current can be null when no application is running, and a resource found
        // under the key may not be a brush; both cases fall through to the fixed colour.
        if (Application.Current is Application app
            && app.TryFindResource(key, out var found)
            && found is IBrush brush)
        {
            return brush;
        }
        // A new brush is built on every read of OutcomeBrush when the theme lacks the key.
        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Missing response or response time become empty strings; Duration rounds to whole
    /// milliseconds, so 12.6 ms shows "13 ms".
    /// </summary>
    public static ResultRow From(TestCaseResult result, int index) => new()
    {
        Index = index,
        Outcome = result.Outcome,
        Name = result.TestCase.Name,
        Mti = result.TestCase.Mti,
        ResponseCode = result.ParsedResponse?.GetField(39) ?? "",
        Duration = result.ResponseTime is { } t ? $"{t.TotalMilliseconds:0} ms" : "",
        Summary = result.Summary
    };
}
