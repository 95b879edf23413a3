using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Core.Cards;

namespace GalmeVik.Views;

/// <summary>
/// Lays out one card's Track 2: the order of its components, the separator, which components are
/// on and the Other Data text. Each component shows the value it takes from the card, and the
/// composed result is shown as it would be sent.
/// </summary>
public partial class Track2ComposerWindow : Window
{
    /// <summary>The card's own values, which the components are taken from.</summary>
    public sealed record CardValues(string Pan, string Expiry, string ServiceCode, string Pvki, string Pvv, string Cvv);

    private readonly Track2Values _values;
    private readonly List<string> _order = new();
    private readonly HashSet<string> _off = new();

    /// <summary>True only when the window was closed with Apply.</summary>
    public bool IsApplied { get; private set; }

    /// <summary>The layout as Track2Layout JSON. Until Apply it is the layout the window opened with.</summary>
    public string Layout { get; private set; }

    public Track2ComposerWindow(CardValues values, string layout)
    {
        InitializeComponent();

        _values = new Track2Values(values.Pan, values.Expiry, values.ServiceCode, values.Pvki, values.Pvv, values.Cvv);
        Layout = layout;

        var parsed = Track2Layout.Parse(layout);
        _order.AddRange(parsed.Order);
        _off.UnionWith(parsed.Off);
        TxtSeparator.Text = parsed.Separator;
        TxtOther.Text = parsed.OtherData;

        // Wired after the boxes are filled, and synchronous, so the preview always matches the boxes.
        TxtSeparator.TextChanging += (_, _) => Refresh();
        TxtOther.TextChanging += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>The layout as the window currently shows it.</summary>
    private Track2Layout CurrentLayout() => new()
    {
        Order = _order.ToList(),
        Separator = TxtSeparator.Text ?? string.Empty,
        Off = _off.ToHashSet(),
        OtherData = TxtOther.Text ?? string.Empty,
    };

    /// <summary>Rebuilds the component rows and the composed result.</summary>
    private void Refresh()
    {
        var layout = CurrentLayout();

        ComponentsPanel.Children.Clear();
        for (var index = 0; index < _order.Count; index++)
        {
            var key = _order[index];
            ComponentsPanel.Children.Add(ComponentRow(index, key, Label(key), layout.ValueFor(key, _values) ?? string.Empty, !_off.Contains(key)));
        }

        var composed = layout.Compose(_values);
        TxtResult.Text = composed;
        // A longer result is still allowed; the operator is only warned.
        TxtLength.Text = $"{composed.Length} of {Track2Layout.MaxDataLength} characters.";
        TxtWarning.Text = $"{composed.Length} characters is over the {Track2Layout.MaxDataLength} that track 2 (ISO/IEC 7813) allows.";
        TxtWarning.IsVisible = composed.Length > Track2Layout.MaxDataLength;
    }

    private static string Label(string key) => key switch
    {
        Track2Layout.PanKey => "PAN",
        Track2Layout.SeparatorKey => "Separator",
        Track2Layout.ExpiryKey => "Expiry",
        Track2Layout.ServiceKey => "Service code",
        Track2Layout.PvkiKey => "PVKI",
        Track2Layout.PvvKey => "PVV",
        Track2Layout.CvvKey => "CVV",
        Track2Layout.OtherKey => "Other data",
        _ => key,
    };

    private void Component_Toggled(string key, bool on)
    {
        if (on) _off.Remove(key);
        else _off.Add(key);
        Refresh();
    }

    /// <summary>Swaps the component at <paramref name="index"/> with its neighbour; a move past either end does nothing.</summary>
    private void Component_Move(int index, int step)
    {
        var target = index + step;
        if (target < 0 || target >= _order.Count) return;

        (_order[index], _order[target]) = (_order[target], _order[index]);
        Refresh();
    }

    private void BtnDefault_Click(object? sender, RoutedEventArgs e)
    {
        // Back to the default sequence with every component on; the separator and other data stay.
        _order.Clear();
        _order.AddRange(Track2Layout.DefaultOrder);
        _off.Clear();
        Refresh();
    }

    private void BtnApply_Click(object? sender, RoutedEventArgs e)
    {
        Layout = CurrentLayout().ToJson();
        IsApplied = true;
        Close();
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();
}
