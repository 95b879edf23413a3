/*
 * Edits the message a test case sends after the reply to its own request, and turns the edits into
 * JSON plus a few properties that the caller reads. The constructor builds one grid row per spec
 * header and per data element from DE 2 upward. It then either restores a stored reversal or
 * enables every mandatory field as Echo, filters the rows into the grid, and starts loading the
 * linked card profile without waiting for it. The field rows are shared by the generation menu,
 * the bulk buttons, the status line and BuildJson. _valueBeforeCardData lets a field that leaves
 * Card Data get its earlier value back, and it also makes the saved JSON keep that earlier value
 * instead of the card value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Execution;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalmeVik.Views;

/// <summary>
/// Defines what a test case sends after it has received the response to its own request.
///
/// It is laid out like the request editor - the same headers, the same data elements, the
/// same Static / Card Data / Echo from request / Copy from request field generation - except that
/// Echo and Copy take their values from the request this test case sent.
/// </summary>
public partial class ReversalEditorWindow : Window
{
    /// <summary>The methods a reversal field can use.</summary>
    private static readonly IReadOnlyList<GenerationMethod> ReversalMethods = new[]
    {
        GenerationMethod.Auto,
        GenerationMethod.Static,
        GenerationMethod.CardData,
        GenerationMethod.Echo,
        GenerationMethod.Copy
    };

    /// <summary>
    /// Set to true only by Apply. Cancel or closing the window leaves it false, and the other
    /// public properties then still hold their initial defaults, not the constructor arguments, so
    /// the caller should read them only when this is true.
    /// </summary>
    public bool IsApplied { get; private set; }

    /// <summary>The reversal MTI. Blank means it is derived from the request.</summary>
    public string ReversalMti { get; private set; } = string.Empty;
    /// <summary>
    /// Copied from the checkbox on Apply.
    /// </summary>
    public bool ReversalEnabled { get; private set; }

    /// <summary>The reversal's headers and fields, serialised as JSON.</summary>
    public string ReversalFieldValuesJson { get; private set; } = "{}";

    /// <summary>Seconds to wait after the reply to the original request arrives. 0 sends it straight away.</summary>
    public int ReversalDelaySeconds { get; private set; }

    /// <summary>
    /// The data element rows only; these are the same instances that _allRows holds. The bulk
    /// buttons, the status counts and BuildJson all walk this list.
    /// </summary>
    private protected readonly ObservableCollection<FieldDefinition> _allFields = new();
    /// <summary>
    /// Header rows, numbered -1, -2 and so on, followed by the field rows; RefreshFilteredFields
    /// filters from this full set.
    /// </summary>
    private readonly ObservableCollection<object> _allRows = new();
    /// <summary>
    /// The grid's item source. It is cleared and refilled on every search change rather than
    /// replaced.
    /// </summary>
    private readonly ObservableCollection<object> _filteredRows = new();
    private readonly SpecProfile _spec;
    private readonly int? _cardProfileId;
    /// <summary>
    /// Null until LoadLinkedCardAsync finishes, and also null when no card profile is found.
    /// </summary>
    private CardProfileDto? _linkedCardValues;
    /// <summary>
    /// Keyed by field instance. It holds the value a field had before card data overwrote it, and
    /// the entry is written only once, so switching between card items still restores the first
    /// value.
    /// </summary>
    private readonly Dictionary<FieldDefinition, string> _valueBeforeCardData = new();
    /// <summary>
    /// Request fields as (number, name) pairs. They feed the Copy submenu and are passed on to the
    /// subfield dialog.
    /// </summary>
    private readonly List<(int FieldNumber, string Name)> _requestFields = new();

    /// <summary>An empty reversal over an empty spec; the XAML compiler needs a parameterless constructor.</summary>
    public ReversalEditorWindow() : this(new SpecProfile(), null, false, string.Empty, "{}", 0, "{}") { }

    /// <summary>
    /// Order matters here: the named controls exist only after InitializeComponent, and the stored
    /// values can only be applied once LoadFromSpec has created the rows they are matched to.
    /// </summary>
    public ReversalEditorWindow(
        SpecProfile spec,
        int? cardProfileId,
        bool enabled,
        string mti,
        string fieldValuesJson,
        int delaySeconds,
        string requestFieldValuesJson)
    {
        InitializeComponent();
        _spec = spec;
        _cardProfileId = cardProfileId;

        // Loaded before any menu or dialog reads _requestFields.
        LoadRequestFields(requestFieldValuesJson);

        FieldsDataGrid.ItemsSource = _filteredRows;

        // Registered under these keys so that resource lookups by these names resolve in this
        // window.
        Resources["ParentFieldBackgroundConverter"] = new TestCaseEditorWindow.ParentFieldBackgroundConverter();
        Resources["ParentFieldWatermarkConverter"] = new TestCaseEditorWindow.ParentFieldWatermarkConverter();

        // Setting these controls can fire the change handlers and so run UpdateStatus before the
        // rows exist. UpdateStatus runs again below, once the rows are built.
        ChkReversalEnabled.IsChecked = enabled;
        TxtReversalMti.Text = mti;
        NumReversalDelay.Value = delaySeconds;

        LoadFromSpec(spec);

        // Stored JSON whose "fields" array is missing or empty counts as nothing stored, so echo
        // defaults apply and any headers in it are ignored; for example, "{}" gives echo defaults.
        if (HasStoredFields(fieldValuesJson))
            ApplyFieldValuesJson(fieldValuesJson);
        else
            ApplyEchoDefaults();

        RefreshFilteredFields();
        UpdateStatus();

        // Not awaited, so the window shows before the card profile arrives. Card Data values
        // appear when the load completes and refreshes the grid.
        _ = LoadLinkedCardAsync();
    }

    /// <summary>
    /// The enabled fields the request sends, from DE 2 onwards, offered as sources for Copy.
    /// </summary>
    private void LoadRequestFields(string requestFieldValuesJson)
    {
        // Keeps only enabled entries numbered 2 or above, in ascending order. For example, a
        // request with DE 2 and DE 4 enabled and DE 3 disabled gives the list [2, 4].
        foreach (var field in StoredFieldReader.Read(requestFieldValuesJson)
            .Where(f => f.Enabled && f.FieldNumber > 1)
            .OrderBy(f => f.FieldNumber))
        {
            _requestFields.Add((field.FieldNumber, field.Name));
        }
    }

    /// <summary>
    /// Every field row starts disabled, blank, Static, with an automatic card item and no copy
    /// source; stored values or echo defaults are applied afterwards.
    /// </summary>
    private void LoadFromSpec(SpecProfile spec)
    {
        // Headers first, with negative numbers so they sort ahead of the data elements in the grid.
        var headerOrder = -1;
        foreach (var header in SpecRowClone.Headers(spec.Headers))
        {
            // With three headers the numbers are -1, -2 and -3. BuildJson sorts by descending
            // number, which puts the headers back in spec order.
            header.FieldNumber = headerOrder--;
            header.Value = string.Empty;
            header.AllowDE = false;
            _allRows.Add(header);
        }

        // Every data element of the specification from DE 2 onwards.
        foreach (var f in spec.Fields.Where(f => f.FieldNumber > 1).OrderBy(f => f.FieldNumber))
        {
            var c = SpecRowClone.Field(f);
            c.Level = 0;
            c.Value = string.Empty;
            c.AllowDE = false;
            c.GenerateMethod = GenerationMethod.Static;
            c.CardDataItem = CardDataItem.Automatic;
            c.CopyFromField = 0;

            // The index is passed so that a subfield with Order 0 takes its position in the list
            // as its order.
            foreach (var (sub, i) in c.SubFields.Select((s, i) => (s, i)))
                InitialiseSubField(sub, c, null, i);

            SubFieldEnabling.Prune(c.SubFields);

            _allFields.Add(c);
            _allRows.Add(c);
        }
    }

    /// <summary>
    /// Walks the subfield tree recursively. Each node is linked to its top-level field and to its
    /// direct parent, a blank format becomes "AN", and a zero Order becomes the node's index, so
    /// the third child with Order 0 gets 2. Only leaf values are cleared.
    /// </summary>
    private static void InitialiseSubField(IsoSubField sub, FieldDefinition field, IsoSubField? parent, int index)
    {
        sub.ParentField = field;
        sub.ParentSubField = parent;
        sub.Order = sub.Order == 0 ? index : sub.Order;
        sub.Format = string.IsNullOrWhiteSpace(sub.Format) ? "AN" : sub.Format;

        foreach (var (inner, i) in sub.SubFields.Select((s, i) => (s, i)))
            InitialiseSubField(inner, field, sub, i);

        if (!sub.IsParentField)
            sub.Value = string.Empty;
    }

    /// <summary>
    /// With nothing stored, every mandatory field is enabled and echoed from the request.
    /// </summary>
    private void ApplyEchoDefaults()
    {
        // Non-mandatory fields stay disabled and Static, as LoadFromSpec left them.
        foreach (var field in _allFields.Where(f => f.Presence == FieldPresence.Mandatory))
        {
            field.AllowDE = true;
            field.GenerateMethod = GenerationMethod.Echo;
        }
    }

    /// <summary>
    /// Returns false for null, blank or unparsable text, for a root that is not an object, and for
    /// a missing or empty "fields" array; "{\"fields\":[]}" is therefore false.
    /// </summary>
    private static bool HasStoredFields(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("fields", out var fields)
                   && fields.ValueKind == JsonValueKind.Array
                   && fields.GetArrayLength() > 0;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Unparsable JSON or a non-object root returns without changing anything, so the rows keep the
    /// blank Static state from LoadFromSpec. Headers are matched by name and fields by number, and
    /// entries with no matching row are skipped.
    /// </summary>
    private void ApplyFieldValuesJson(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return; }

        // The document is disposed at the end; no JsonElement from it is kept past this block.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            if (root.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Array)
            {
                foreach (var h in headers.EnumerateArray())
                {
                    var name = h.TryGetProperty("name", out var n) ? n.GetString() : null;
                    var header = _allRows.OfType<HeaderDefinition>().FirstOrDefault(x => x.Name == name);
                    if (header == null) continue;

                    var value = h.TryGetProperty("value", out var v) ? v.GetString() : "";
                    header.Value = value ?? "";
                    // A boolean "allowDE" wins. Without one, the header is enabled only when its
                    // value is non-blank.
                    header.AllowDE = h.TryGetProperty("allowDE", out var a)
                                     && a.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? a.GetBoolean()
                        : !string.IsNullOrWhiteSpace(value);
                }
            }

            // Without a fields array, only the headers are restored.
            if (!root.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Array) return;

            foreach (var f in fields.EnumerateArray())
            {
                // Entries without an integer fieldNumber are skipped.
                if (!f.TryGetProperty("fieldNumber", out var no) || !no.TryGetInt32(out var fieldNumber)) continue;

                var field = _allFields.FirstOrDefault(x => x.FieldNumber == fieldNumber);
                if (field == null) continue;

                var value = f.TryGetProperty("value", out var v) ? v.GetString() : "";
                field.Value = value ?? "";
                field.AllowDE = f.TryGetProperty("allowDE", out var a)
                                && a.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? a.GetBoolean()
                    : !string.IsNullOrWhiteSpace(value);

                // An 'echo': true flag takes precedence over the stored method.
                if (f.TryGetProperty("echo", out var echo) && echo.ValueKind == JsonValueKind.True)
                {
                    field.GenerateMethod = GenerationMethod.Echo;
                }
                else if (f.TryGetProperty("generateMethod", out var gm)
                         && gm.ValueKind == JsonValueKind.String
                         && Enum.TryParse<GenerationMethod>(gm.GetString(), out var method))
                {
                    // When there is neither an echo flag nor a parsable method, the field keeps
                    // Static from LoadFromSpec.
                    field.GenerateMethod = method;
                }

                // An unknown or missing card item name falls back to Automatic.
                field.CardDataItem = f.TryGetProperty("cardDataItem", out var item)
                                     && item.ValueKind == JsonValueKind.String
                                     && Enum.TryParse<CardDataItem>(item.GetString(), out var cardDataItem)
                    ? cardDataItem
                    : CardDataItem.Automatic;

                // The copy source is read only for Copy fields; every other method gets 0.
                field.CopyFromField = field.GenerateMethod == GenerationMethod.Copy
                                      && f.TryGetProperty("copyFromField", out var from)
                                      && from.TryGetInt32(out var copyFrom)
                    ? copyFrom
                    : 0;

                if (f.TryGetProperty("subFields", out var subs) && subs.ValueKind == JsonValueKind.Array)
                {
                    ApplySubFieldValues(subs, field.SubFields);
                    SubFieldEnabling.Prune(field.SubFields);
                }
            }
        }
    }

    /// <summary>
    /// Recursive, and matches by name within one level of the tree. Unlike the top-level fields, a
    /// missing "allowDE" leaves AllowDE as it was, parent subfields never receive a value, and
    /// there is no echo flag.
    /// </summary>
    private static void ApplySubFieldValues(JsonElement saved, List<IsoSubField> targets)
    {
        foreach (var s in saved.EnumerateArray())
        {
            var name = s.TryGetProperty("name", out var n) ? n.GetString() : null;
            var target = targets.FirstOrDefault(x => x.Name == name);
            if (target == null) continue;

            if (!target.IsParentField && s.TryGetProperty("value", out var v))
                target.Value = v.GetString() ?? "";

            if (s.TryGetProperty("allowDE", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False)
                target.AllowDE = a.GetBoolean();

            if (s.TryGetProperty("generateMethod", out var gm)
                && gm.ValueKind == JsonValueKind.String
                && Enum.TryParse<GenerationMethod>(gm.GetString(), out var method))
            {
                target.GenerateMethod = method;
            }

            target.CopyFromField = target.GenerateMethod == GenerationMethod.Copy
                                   && s.TryGetProperty("copyFromField", out var from)
                                   && from.TryGetInt32(out var copyFrom)
                ? copyFrom
                : 0;

            if (s.TryGetProperty("subFields", out var subs) && subs.ValueKind == JsonValueKind.Array)
                ApplySubFieldValues(subs, target.SubFields);
        }
    }

    /// <summary>
    /// The resolver gets a null logger. When nothing is loaded, the label shows "(no card data)"
    /// and every Card Data field goes back to the value it had before card data.
    /// </summary>
    private async Task LoadLinkedCardAsync()
    {
        var resolver = new TestCaseValueResolver(NullLogger.Instance);
        _linkedCardValues = await resolver.LoadLinkedCardAsync(_cardProfileId);

        TxtLinkedCard.Text = _linkedCardValues?.Name ?? "(no card data)";

        // Only top-level fields using Card Data are updated here.
        foreach (var field in _allFields.Where(f => f.GenerateMethod == GenerationMethod.CardData))
        {
            if (_linkedCardValues == null)
                RestoreValueBeforeCardData(field);
            else
                ApplyCardDataValue(field);
        }

        RefreshDataGrid();
    }

    /// <summary>
    /// Parent fields are left alone. When there is no resolved value, a specifically chosen item
    /// reverts the field, while Automatic keeps the current value.
    /// </summary>
    private void ApplyCardDataValue(FieldDefinition field)
    {
        if (field.IsParentField) return;

        var value = CardFieldMap.Resolve(field.CardDataItem, field.FieldNumber, _linkedCardValues, field.MaxLength);
        if (value == null)
        {
            if (field.CardDataItem != CardDataItem.Automatic)
                RestoreValueBeforeCardData(field);

            return;
        }

        // Only the first overwrite is remembered, so a later Card Data change restores the user's
        // own value and not an earlier card value.
        if (!_valueBeforeCardData.ContainsKey(field))
            _valueBeforeCardData[field] = field.Value;

        field.Value = value;
    }

    private void RestoreValueBeforeCardData(FieldDefinition field)
    {
        // Remove both returns the saved value and drops the entry; a field with no entry is
        // unchanged.
        if (_valueBeforeCardData.Remove(field, out var value))
            field.Value = value;
    }

    /// <summary>
    /// A new flyout is built on each click, so its check marks always reflect the field's current
    /// method and card item.
    /// </summary>
    private void OnGenerateMethodMenu_Click(object? sender, RoutedEventArgs e)
    {
        // Only rows whose data context is a field get the menu; header rows return here.
        if (sender is not Button { DataContext: FieldDefinition field }) return;

        var menu = new MenuFlyout();
        foreach (var method in ReversalMethods)
        {
            var item = new MenuItem { Header = MethodHeader(method) };

            if (method == GenerationMethod.Copy)
            {
                item.ItemsSource = CopyChoices(field);
            }
            else if (method == GenerationMethod.CardData)
            {
                var cardItems = new List<object>();
                foreach (var cardItem in CardDataCatalog.Items)
                {
                    // A separator ahead of the first key item in the catalogue.
                    if (CardDataCatalog.IsKey(cardItem) && !cardItems.OfType<Separator>().Any())
                        cardItems.Add(new Separator());

                    var cardMenuItem = new MenuItem
                    {
                        Header = CardDataCatalog.Label(cardItem),
                        Icon = field.GenerateMethod == GenerationMethod.CardData
                               && field.CardDataItem == cardItem
                            ? CheckIcon()
                            : null
                    };
                    // The foreach variable is a new one on each pass, so each lambda applies its
                    // own card item.
                    cardMenuItem.Click += (_, _) => ApplyGenerationChoice(field, GenerationMethod.CardData, cardItem);
                    cardItems.Add(cardMenuItem);
                }

                item.ItemsSource = cardItems;
            }
            else
            {
                // Auto, Static and Echo apply on click; Copy and Card Data act only through their
                // submenus.
                item.Click += (_, _) => ApplyGenerationChoice(field, method, CardDataItem.Automatic);
            }

            // The top-level entry for the current method is checked too, so Copy and Card Data
            // show a check at both menu levels.
            if (field.GenerateMethod == method)
                item.Icon = CheckIcon();

            menu.Items.Add(item);
        }

        menu.ShowAt((Control)sender);
    }

    /// <summary>
    /// The Copy source menu: one entry per field the request sends.
    /// </summary>
    private List<object> CopyChoices(FieldDefinition field)
    {
        // A disabled placeholder keeps the submenu from being empty.
        if (_requestFields.Count == 0)
        {
            return new List<object>
            {
                new MenuItem { Header = "(the request sends no fields)", IsEnabled = false }
            };
        }

        var choices = new List<object>();
        foreach (var (fieldNumber, name) in _requestFields)
        {
            // Shows "DE-4 - Name" when the request field has a name and "DE-4" when it does not.
            var choice = new MenuItem
            {
                Header = string.IsNullOrWhiteSpace(name)
                    ? $"DE-{fieldNumber}"
                    : $"DE-{fieldNumber} - {name}",
                Icon = field.GenerateMethod == GenerationMethod.Copy && field.CopyFromField == fieldNumber
                    ? CheckIcon()
                    : null
            };
            choice.Click += (_, _) => ApplyCopyChoice(field, fieldNumber);
            choices.Add(choice);
        }

        return choices;
    }

    /// <summary>
    /// Uses the application's "IconCheck" geometry resource. When there is no application, no such
    /// resource, or the resource is not a Geometry, it returns null and the entry shows no icon.
    /// </summary>
    private static PathIcon? CheckIcon()
    {
        if (Application.Current?.TryGetResource("IconCheck", null, out var resource) == true
            && resource is Avalonia.Media.Geometry geometry)
        {
            return new PathIcon { Data = geometry, Width = 12, Height = 12 };
        }

        return null;
    }

    /// <summary>
    /// Auto and Static use their enum names.
    /// </summary>
    private static string MethodHeader(GenerationMethod method) => method switch
    {
        GenerationMethod.CardData => "Card Data",
        GenerationMethod.Echo => "Echo from request",
        GenerationMethod.Copy => "Copy from request field",
        _ => method.ToString()
    };

    /// <summary>
    /// The copy source is cleared for every method except Copy. Card Data is applied on entry and
    /// reverted on exit. Methods other than Echo and Copy leave AllowDE as it was.
    /// </summary>
    private void ApplyGenerationChoice(FieldDefinition field, GenerationMethod method, CardDataItem item)
    {
        var previousMethod = field.GenerateMethod;
        field.GenerateMethod = method;
        field.CardDataItem = item;
        if (method != GenerationMethod.Copy) field.CopyFromField = 0;

        // Moving from one card item to another calls ApplyCardDataValue again while the original
        // saved value stays in place.
        if (method == GenerationMethod.CardData)
            ApplyCardDataValue(field);
        else if (previousMethod == GenerationMethod.CardData)
            RestoreValueBeforeCardData(field);

        // Choosing Echo or Copy also enables the field.
        if (method is GenerationMethod.Echo or GenerationMethod.Copy) field.AllowDE = true;

        UpdateStatus();
    }

    /// <summary>
    /// For example, choosing source 4 while Copy already points at 7 first keeps 7 and then sets 4.
    /// </summary>
    private void ApplyCopyChoice(FieldDefinition field, int sourceFieldNumber)
    {
        ApplyGenerationChoice(field, GenerationMethod.Copy, CardDataItem.Automatic);
        // Set after ApplyGenerationChoice, which would otherwise leave the source as it was when
        // Copy was already the method; the status is then worked out again with the source set.
        field.CopyFromField = sourceFieldNumber;
        UpdateStatus();
    }

    //  Filtering 

    private void RefreshFilteredFields()
    {
        // The term is lower-cased here and MatchesSearch lower-cases names and descriptions, so
        // matching ignores case.
        var searchTerm = TxtSearch.Text?.ToLower() ?? "";

        _filteredRows.Clear();

        // LoadFromSpec sets Level 0 on every field, so all headers and fields can pass; only the
        // search term narrows the list.
        foreach (var row in _allRows.Where(row => IsTopLevelRow(row) && MatchesSearch(row, searchTerm)))
            _filteredRows.Add(row);
    }

    private static bool IsTopLevelRow(object row)
        => row is HeaderDefinition || (row is FieldDefinition { Level: 0 });

    private static bool MatchesSearch(object row, string searchTerm)
    {
        // A blank term matches every row.
        if (string.IsNullOrWhiteSpace(searchTerm)) return true;

        // Numbers are matched as substrings: "12" matches DE 12, 112 and 120. Header numbers are
        // negative, so "-1" finds the first header.
        return row switch
        {
            HeaderDefinition header =>
                header.FieldNumber.ToString().Contains(searchTerm) ||
                header.Name.ToLower().Contains(searchTerm) ||
                header.Description.ToLower().Contains(searchTerm),
            FieldDefinition field =>
                field.FieldNumber.ToString().Contains(searchTerm) ||
                field.Name.ToLower().Contains(searchTerm) ||
                field.Description.ToLower().Contains(searchTerm),
            _ => false
        };
    }

    //  Grid refresh 

    /// <summary>
    /// Rebinds the grid to the same rows so it re-reads their values.
    /// </summary>
    private void RefreshDataGrid()
    {
        // Setting null and then the same source back makes the grid read every row again without
        // replacing the collection.
        var current = FieldsDataGrid.ItemsSource;
        FieldsDataGrid.ItemsSource = null;
        FieldsDataGrid.ItemsSource = current;
    }

    //  Event handlers 

    private void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e)
        => RefreshFilteredFields();

    private void ChkReversalEnabled_Changed(object? sender, RoutedEventArgs e)
        => UpdateStatus();

    private void ReversalDelay_Changed(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
        => UpdateStatus();

    /// <summary>
    /// Only buttons tagged with a parent field open the dialog. Afterwards the filter, the grid and
    /// the status are all refreshed, because the dialog edits the field's subfields directly.
    /// </summary>
    private async void BtnSubfields_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FieldDefinition { IsParentField: true } field }) return;

        var window = new SubFieldValuesWindow(field, _requestFields);
        await window.ShowDialog(this);

        RefreshFilteredFields();
        RefreshDataGrid();
        UpdateStatus();
    }

    private async void BtnImportHex_Click(object? sender, RoutedEventArgs e)
    {
        // The result is used only when the dialog reports it as validated and a parsed message is
        // present.
        var window = new ImportHexMessageWindow(_spec);
        await window.ShowDialog(this);

        if (!window.IsValidated || window.ParsedMessage is not { } parsed) return;

        // Every imported field is set to Static.
        _valueBeforeCardData.Clear();
        // The clear just before this drops every remembered pre-card value, so BuildJson then
        // saves the imported values and leaving Card Data no longer restores anything.
        var notes = ParsedMessageImport.Apply(parsed, _allFields, _allRows.OfType<HeaderDefinition>().ToList(), true);
        // The MTI is replaced only when the imported message carries one.
        if (!string.IsNullOrWhiteSpace(parsed.Mti)) TxtReversalMti.Text = parsed.Mti;

        RefreshFilteredFields();
        RefreshDataGrid();
        UpdateStatus();

        var summary = $"{parsed.Fields.Count} data element(s) filled from the message and set to Static."
                      + (string.IsNullOrWhiteSpace(parsed.Mti) ? "" : $" The {TxtMtiLabel.Text} is now {parsed.Mti}.");

        // The title and body change depending on whether the import returned any notes.
        await Dialogs.MessageAsync(
            this,
            notes.Count == 0 ? "Imported" : "Imported with notes",
            notes.Count == 0 ? summary : summary + "\n\n" + string.Join("\n\n", notes));
    }

    /// <summary>
    /// Affects top-level fields only; headers and subfields keep their AllowDE.
    /// </summary>
    private void BtnSelectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var field in _allFields) field.AllowDE = true;
        UpdateStatus();
        RefreshDataGrid();
    }

    private void BtnDeselectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var field in _allFields) field.AllowDE = false;
        UpdateStatus();
        RefreshDataGrid();
    }

    /// <summary>
    /// Only enabled fields switch to Echo. Card Data values are reverted first, and disabled fields
    /// are left untouched.
    /// </summary>
    private void BtnEchoAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var field in _allFields.Where(field => field.AllowDE))
        {
            if (field.GenerateMethod == GenerationMethod.CardData)
                RestoreValueBeforeCardData(field);

            field.GenerateMethod = GenerationMethod.Echo;
            field.CardDataItem = CardDataItem.Automatic;
            field.CopyFromField = 0;
        }

        UpdateStatus();
        RefreshDataGrid();
    }

    private void BtnClearAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var field in _allFields)
        {
            // Restoring drops the remembered entry; without this, StoredValue would still return
            // the old value and BuildJson would save it even though the field is cleared.
            RestoreValueBeforeCardData(field);

            field.Value = "";
            field.AllowDE = false;
            field.GenerateMethod = GenerationMethod.Static;
            field.CardDataItem = CardDataItem.Automatic;
            field.CopyFromField = 0;
            ClearSubFieldValues(field.SubFields);
            SubFieldEnabling.Prune(field.SubFields);
        }

        foreach (var header in _allRows.OfType<HeaderDefinition>())
        {
            header.Value = "";
            header.AllowDE = false;
        }

        UpdateStatus();
        RefreshDataGrid();
    }

    /// <summary>
    /// Recursive. Parent subfields keep their own value and only leaves are blanked.
    /// </summary>
    private static void ClearSubFieldValues(IEnumerable<IsoSubField> subFields)
    {
        foreach (var subField in subFields)
        {
            if (subField.IsParentField)
                ClearSubFieldValues(subField.SubFields);
            else
                subField.Value = "";
        }
    }

    //  Apply / cancel 

    protected virtual void UpdateStatus()
    {
        // Skips the update while TxtStatus is not yet assigned.
        if (TxtStatus == null) return;

        // Counts top-level fields only. For example, 5 enabled fields with 2 Echo, 1 Copy from DE
        // 4 and 1 Copy with no source give 5 in the reversal, 2 echoed, 1 copied and a note about
        // 1 unresolved field.
        var inReversal = _allFields.Count(f => f.AllowDE);
        var echoed = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Echo);
        var copied = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Copy && f.CopyFromField > 0);
        var unresolved = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Copy && f.CopyFromField == 0);
        // Counts headers with a non-blank value, whatever their AllowDE.
        var headersSet = _allRows.OfType<HeaderDefinition>().Count(h => !string.IsNullOrWhiteSpace(h.Value));
        var delay = DelaySeconds();
        var delayText = delay == 0 ? "sent as soon as the reply arrives" : $"sent {delay} second(s) after the reply arrives";

        var headerText = headersSet == 0 ? "headers copied from the request" : $"{headersSet} header(s) overridden";
        var copiedText = copied == 0 ? "" : $", {copied} copied from another field";
        var unresolvedText = unresolved == 0
            ? ""
            : $" {unresolved} field(s) are set to copy but have no source field chosen - they will be left out.";

        TxtStatus.Text = ChkReversalEnabled.IsChecked == true
            ? $"Active. {inReversal} field(s) in the reversal, {echoed} echoed from the original request{copiedText}, {headerText}, {delayText}.{unresolvedText}"
            : "Inactive - this test case sends its request and stops there.";
    }

    /// <summary>
    /// A null value counts as 0, and the decimal is truncated by the cast, so 2.7 becomes 2.
    /// </summary>
    private int DelaySeconds() => (int)(NumReversalDelay?.Value ?? 0);

    /// <summary>
    /// Every output is set before IsApplied and Close, so a caller reacting to the close sees
    /// complete values. A blank trimmed MTI means the MTI is derived from the request.
    /// </summary>
    private void BtnApply_Click(object? sender, RoutedEventArgs e)
    {
        ReversalEnabled = ChkReversalEnabled.IsChecked == true;
        ReversalMti = TxtReversalMti.Text?.Trim() ?? string.Empty;
        ReversalDelaySeconds = DelaySeconds();
        ReversalFieldValuesJson = BuildJson();
        IsApplied = true;
        Close();
    }

    /// <summary>
    /// Leaves IsApplied false and every output property at its initial default.
    /// </summary>
    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Every header is written, in spec order. A field is written when it is enabled or has a
    /// stored value; a disabled blank field is left out. The echo flag is written next to
    /// generateMethod, and on reload it wins.
    /// </summary>
    private string BuildJson()
    {
        var headers = _allRows.OfType<HeaderDefinition>()
            .OrderByDescending(header => header.FieldNumber)
            .Select(header => new
            {
                name = header.Name,
                length = header.Length,
                encoding = header.Encoding,
                value = header.Value,
                allowDE = header.AllowDE
            });

        // Fields that are enabled or hold a value are written.
        var fields = _allFields
            .Where(field => field.AllowDE || !string.IsNullOrEmpty(StoredValue(field)))
            .OrderBy(field => field.FieldNumber)
            .Select(field => new
            {
                fieldNumber = field.FieldNumber,
                name = field.Name,
                description = field.Description,
                dataType = field.DataType,
                maxLength = field.MaxLength,
                encoding = field.Encoding,
                lengthEncoding = field.LengthEncoding,
                presence = field.Presence,
                isPrimary = field.IsPrimary,
                allowDE = field.AllowDE,
                generateMethod = field.GenerateMethod,
                echo = field.GenerateMethod == GenerationMethod.Echo,
                cardDataItem = field.CardDataItem,
                copyFromField = field.GenerateMethod == GenerationMethod.Copy ? field.CopyFromField : 0,
                composition = field.Composition,
                wrapperTag = field.WrapperTag,
                subFields = field.SubFields.OrderBy(subField => subField.Order).Select(SerializeSubField),
                value = field.GenerateMethod is GenerationMethod.Echo or GenerationMethod.Copy
                    // Echo and Copy are resolved when the reversal is sent, so no value is stored.
                    ? ""
                    : StoredValue(field)
            });

        return JsonSerializer.Serialize(new
        {
            headers,
            fields
        });
    }

    private string StoredValue(FieldDefinition field)
        => _valueBeforeCardData.TryGetValue(field, out var value) ? value : field.Value;

    /// <summary>
    /// Recursive, with children ordered by Order. Unlike top-level Echo fields, a subfield's value
    /// is written whatever its method, and parent subfields also write their own value.
    /// </summary>
    private static object SerializeSubField(IsoSubField subField)
        => new
        {
            name = subField.Name,
            length = subField.Length,
            mandatory = subField.Mandatory,
            order = subField.Order,
            format = subField.Format,
            value = subField.Value,
            allowDE = subField.AllowDE,
            generateMethod = subField.GenerateMethod,
            copyFromField = subField.GenerateMethod == GenerationMethod.Copy ? subField.CopyFromField : 0,
            role = subField.Role,
            composition = subField.Composition,
            wrapperTag = subField.WrapperTag,
            subFields = subField.SubFields.OrderBy(nested => nested.Order).Select(SerializeSubField)
        };
}
