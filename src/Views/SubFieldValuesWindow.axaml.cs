using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views;

/// <summary>
/// Editor for a field's subfields - its BER-TLV tags or its positional pieces -
/// with the field's assembled value composed alongside, so you see what the
/// tags or the pieces add up to.
///
/// Nested subfields are listed flat, each under its parents; a search box
/// narrows the list to the subfields matching the name at hand.
/// </summary>
public partial class SubFieldValuesWindow : Window
{
    private readonly FieldDefinition _field;
    private readonly IReadOnlyList<(int Number, string Description)> _requestFields;
    private readonly ObservableCollection<IsoSubField> _rows = new();
    /// <summary>
    /// The snapshot holds parents as well as leaves, so their enable boxes and methods come back on
    /// Cancel.
    /// </summary>
    private readonly List<Snapshot> _snapshot = new();
    private readonly List<IsoSubField> _watched = new();
    private bool _restoring;

    /// <summary>
    /// True once the window was closed with Done.
    /// </summary>
    public bool IsApplied { get; private set; }

    public SubFieldValuesWindow(FieldDefinition field, IReadOnlyList<(int Number, string Description)>? requestFields = null)
    {
        InitializeComponent();
        _field = field;
        // With no request fields given, the list is empty and the Copy submenu never appears.
        _requestFields = requestFields ?? Array.Empty<(int, string)>();

        // The bindings look these up by these exact keys.
        Resources["ParentFieldBackgroundConverter"] = new TestCaseEditorWindow.ParentFieldBackgroundConverter();
        Resources["ParentFieldWatermarkConverter"] = new TestCaseEditorWindow.ParentFieldWatermarkConverter();

        Title = $"Subfields - DE {field.FieldNumber}";

        TxtTitle.Text = $"DE {field.FieldNumber}: {field.Name}";
        TxtComposedLabel.Text = field.EffectiveComposition is SubFieldComposition.Tlv or SubFieldComposition.NestedTlv
            ? "Field value (BER-TLV, assembled from the enabled tags)"
            : "Field value (the subfields joined in order)";

        // The snapshot is taken before any handler is attached, so it holds the state as it stood
        // when the window opened.
        TakeSnapshot(field.SubFields);
        WatchLeaves(field.SubFields);

        SubFieldsGrid.ItemsSource = _rows;
        ApplyFilter();
        Refresh();

        // Catches the composed value appearing when the last subfield is filled.
        _field.PropertyChanged += FieldPropertyChanged;
    }

    // Subfield edits are leaf-level, so hooking every leaf keeps a parent's
    // enable box in step too.
    private void WatchLeaves(IEnumerable<IsoSubField> subFields)
    {
        foreach (var subField in subFields)
        {
            if (subField.IsParentField)
                WatchLeaves(subField.SubFields);
            else
            {
                _watched.Add(subField);
                subField.PropertyChanged += LeafPropertyChanged;
            }
        }
    }

    private void LeafPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only value edits drive enabling, and none while Cancel is restoring.
        if (_restoring || e.PropertyName != nameof(IsoSubField.Value)) return;
        if (sender is IsoSubField leaf) SubFieldEnabling.ValueChanged(leaf);
    }

    // Cancel must be able to undo value edits and a generation change.
    // AllowDE is snapshotted too: "Clear values" prunes, and cancel has to
    // give back every box it unticked.
    private void TakeSnapshot(IEnumerable<IsoSubField> subFields)
    {
        foreach (var subField in subFields)
        {
            _snapshot.Add(new Snapshot(subField, subField.Value, subField.AllowDE,
                subField.GenerateMethod, subField.CopyFromField));
            TakeSnapshot(subField.SubFields);
        }
    }

    private void OnGenerateMethodMenu_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: IsoSubField subField } button) return;

        var flyout = new MenuFlyout();

        foreach (var method in subField.GenerateMethods)
        {
            var item = new MenuItem { Header = MethodHeader(method) };
            // The source field only matters for Copy and is cleared to zero otherwise, so plain
            // methods pass zero.
            item.Click += (_, _) => ApplyGenerationChoice(subField, method, 0);
            if (subField.GenerateMethod == method)
                item.Icon = CheckIcon();
            flyout.Items.Add(item);
        }

        // The Copy submenu needs request fields to list. Parents never get it; only a leaf's value
        // is copied.
        if (_requestFields.Count > 0 && !subField.IsParentField)
        {
            // Copy's own submenu, listing the request's fields.
            var copyMenu = new MenuItem { Header = MethodHeader(GenerationMethod.Copy) };
            copyMenu.ItemsSource = CopyChoices(subField);
            if (subField.GenerateMethod == GenerationMethod.Copy)
                copyMenu.Icon = CheckIcon();
            flyout.Items.Add(copyMenu);
        }

        flyout.ShowAt(button);
    }

    private List<object> CopyChoices(IsoSubField subField)
    {
        var items = new List<object>();
        foreach (var (source, description) in _requestFields)
        {
            var item = new MenuItem
            {
                Header = string.IsNullOrWhiteSpace(description) ? $"DE-{source}" : $"DE-{source} - {description}",
                Icon = subField.GenerateMethod == GenerationMethod.Copy && subField.CopyFromField == source
                    ? CheckIcon() : null
            };
            item.Click += (_, _) => ApplyGenerationChoice(subField, GenerationMethod.Copy, source);
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// The chosen way of producing the subfield's value; a copy also records
    /// the request field it copies from.
    /// </summary>
    private void ApplyGenerationChoice(IsoSubField subField, GenerationMethod method, int sourceField)
    {
        subField.GenerateMethod = method;
        // Zero means no source field. Refresh counts a Copy subfield left at zero as unresolved.
        subField.CopyFromField = method == GenerationMethod.Copy ? sourceField : 0;
        SubFieldEnabling.ValueChanged(subField);
        Refresh();
    }

    private static string MethodHeader(GenerationMethod method) => method switch
    {
        GenerationMethod.CardData => "Card Data",
        GenerationMethod.Echo => "Echo from request",
        GenerationMethod.Copy => "Copy from request field",
        _ => method.ToString()
    };

    /// <summary>
    /// Without the IconCheck geometry this returns null, and the chosen item shows no check mark.
    /// </summary>
    private static PathIcon? CheckIcon() =>
        Application.Current?.TryGetResource("IconCheck", null, out var iconResource) == true && iconResource is Avalonia.Media.Geometry geometry
            ? new PathIcon { Data = geometry, Width = 12, Height = 12 }
            : null;

    // ------------------------------------------------------------------
    //  List (filtered leaves)
    // ------------------------------------------------------------------

    /// <summary>
    /// Rebuilds the list from a filter: leaves whose name matches, each shown
    /// with its parents above it (so a matching leaf cannot sit under a parent
    /// that is hidden by the very filter that found it). An empty filter shows
    /// the whole tree.
    /// </summary>
    private void ApplyFilter()
    {
        var term = TxtSearch.Text?.Trim() ?? string.Empty;
        // The grid stays bound to this same collection, so clearing and refilling it redraws the
        // list in place.
        _rows.Clear();
        AddMatching(_field.SubFields, term, ancestorMatches: false);
    }

    /// <summary>
    /// Parents are added only when something inside them matches, so a filter
    /// shows the matches and the route down to them - not every name that merely
    /// contains the term.
    /// </summary>
    private void AddMatching(IEnumerable<IsoSubField> subFields, string term, bool ancestorMatches)
    {
        // Rank first, then Order inside each rank. For example, an empty enabled tag with Order 1
        // comes after a filled tag with Order 5.
        foreach (var subField in subFields.OrderBy(SubFieldRank).ThenBy(s => s.Order))
        {
            // Once a parent matches, every subfield below it is shown, matching or not, since
            // ancestorMatches is passed down.
            var matches = ancestorMatches || Matches(subField, term);
            if (!matches && !DescendantMatches(subField, term))
                continue;
            _rows.Add(subField);
            AddMatching(subField.SubFields, term, matches);
        }
    }

    private static bool DescendantMatches(IsoSubField subField, string term) =>
        subField.SubFields.Any(child => Matches(child, term) || DescendantMatches(child, term));

    // Non-empty subfields first, enabled-but-empty after, disabled last: when a
    // field carries several tags, the value is in one of them and opening the
    // window should put that one at the top.
    private static int SubFieldRank(IsoSubField subField)
    {
        if (!string.IsNullOrWhiteSpace(subField.Value)) return 0;
        if (subField.AllowDE) return 1;
        return 2;
    }

    /// <summary>
    /// An empty term matches everything, which is how an empty filter shows the whole tree.
    /// </summary>
    private static bool Matches(IsoSubField subField, string term) =>
        term.Length == 0 || subField.Name.Contains(term, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    //  Composed value + status
    // ------------------------------------------------------------------

    private void FieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FieldDefinition.Value)) Refresh();
    }

    private void Refresh()
    {
        var value = _field.Value ?? string.Empty;
        TxtComposed.Text = value;

        // Only leaves are counted, so parents never add to the totals.
        var leaves = Flatten(_field.SubFields).Where(s => !s.IsParentField).ToList();
        var contributing = leaves.Count(s => s.AllowDE && !string.IsNullOrWhiteSpace(s.Value));
        // A Static subfield with no value is neither contributing nor pending; nothing will fill
        // it when the message is built.
        var pending = leaves.Count(s => s.AllowDE && string.IsNullOrWhiteSpace(s.Value)
                                       && s.GenerateMethod != GenerationMethod.Static);
        // An unresolved subfield also counts as pending when its value is empty.
        var unresolved = leaves.Count(s => s.AllowDE && s.GenerateMethod == GenerationMethod.Copy
                                           && s.CopyFromField == 0);

        // With 5 leaves, 3 filled and 1 left to Auto, the status reads "3 of 5 subfield(s)
        // contributing, 1 filled when the message is built - field value is N character(s)."
        var built = pending == 0 ? "" : $", {pending} filled when the message is built";
        var problem = unresolved == 0 ? ""
            : $" {unresolved} subfield(s) are set to copy but have no source field chosen - "
              + "they will resolve to nothing.";

        TxtStatus.Text = $"{contributing} of {leaves.Count} subfield(s) contributing{built} - " +
                         $"field value is {value.Length} character(s).{problem}";
    }

    private static IEnumerable<IsoSubField> Flatten(IEnumerable<IsoSubField> subFields)
    {
        foreach (var subField in subFields)
        {
            yield return subField;
            foreach (var child in Flatten(subField.SubFields))
                yield return child;
        }
    }

    // ------------------------------------------------------------------
    //  Handlers
    // ------------------------------------------------------------------

    private void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e) => ApplyFilter();

    private void BtnClearValues_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var leaf in Flatten(_field.SubFields).Where(s => !s.IsParentField))
            leaf.Value = string.Empty;

        // Emptying a tag's value takes the tag with it - the emptied
        // subfields are disabled as well.
        SubFieldEnabling.Prune(_field.SubFields);

        // Emptied values change each row's rank, so the list is rebuilt to re-sort it.
        ApplyFilter();
        Refresh();
    }

    private void BtnDone_Click(object? sender, RoutedEventArgs e)
    {
        IsApplied = true;
        Close();
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        // Leaf handlers stay quiet while the flag is set, so restoring a value cannot make
        // SubFieldEnabling tick or untick boxes behind the snapshot's back.
        _restoring = true;
        foreach (var snapshot in _snapshot)
        {
            // Only leaves get their value written back; in the grid a parent's value box is
            // read-only.
            if (!snapshot.SubField.IsParentField)
                snapshot.SubField.Value = snapshot.Value;
            // AllowDE is set after the value, so the snapshot's box state is the one that stands,
            // whatever the value write did.
            snapshot.SubField.AllowDE = snapshot.AllowDE;
            snapshot.SubField.GenerateMethod = snapshot.GenerateMethod;
            snapshot.SubField.CopyFromField = snapshot.CopyFromField;
        }
        _restoring = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The field and its leaves can be in use after this window closes, so the handlers are
        // removed to stop them refreshing a closed window.
        _field.PropertyChanged -= FieldPropertyChanged;
        foreach (var leaf in _watched)
            leaf.PropertyChanged -= LeafPropertyChanged;
        base.OnClosed(e);
    }

    private sealed record Snapshot(
        IsoSubField SubField, string Value, bool AllowDE,
        GenerationMethod GenerateMethod, int CopyFromField);
}
