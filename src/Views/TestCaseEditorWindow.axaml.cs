/*
 * Edits one ISO 8583 test case in a window. The constructor copies the spec's headers and data
 * elements into editable rows. Then, without waiting, it loads the suite and card lists from the
 * database, restores a stored case when an id is given, and applies the linked card. Saved field
 * state is read back from a JSON document of headers and fields, matched to rows by name or field
 * number and recursing into subfields. Fields whose generation method is card data take their
 * values from the selected card profile, while the value held before is kept in a side table keyed
 * by the field object and put back when the card or method goes away.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Execution;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Avalonia.Data.Converters;
using System.Text;

namespace GalmeVik.Views;

public partial class TestCaseEditorWindow : Window
{
    /// <summary>
    /// Label of the first card choice, whose Id is null, so selecting it means no linked card;
    /// SelectedCardData then returns this label rather than an empty string.
    /// </summary>
    private const string NoCardData = "(no card data)";

    public bool IsSaved { get; private set; }
    public string TestCaseName => TxtTestCaseName.Text ?? "Unnamed Test Case";
    /// <summary>
    /// Empty when nothing is selected, as when no suites exist or loading them failed; unlike the
    /// card list, the suite list has no blank entry.
    /// </summary>
    public string SelectedSuite => SelectedChoice(CmbTestSuites)?.Name ?? "";
    public string SelectedCardData => SelectedChoice(CmbCardData)?.Name ?? "";

    /// <summary>
    /// Only ticked top-level data elements, the MTI at field 0 included; headers live only in
    /// _allRows and never appear here.
    /// </summary>
    public List<FieldDefinition> EnabledFields => _allFields.Where(f => f.AllowDE && f.Level == 0).ToList();

    private readonly GalmeVik.Core.Iso8583.Models.SpecProfile _spec;
    private readonly int? _specId;
    private readonly int? _editTestCaseId;
    private readonly List<Choice> _testSuites = new();
    private readonly List<Choice> _cardData = new();
    private CardProfileDto? _linkedCardValues;
    /// <summary>
    /// The value each field held before card data first overwrote it, keyed by the field object; an
    /// entry lives only while the field shows card data.
    /// </summary>
    private readonly Dictionary<FieldDefinition, string> _valueBeforeCardData = new();
    private readonly ObservableCollection<FieldDefinition> _allFields = new();
    /// <summary>
    /// Headers and data elements in display order; _filteredRows is the subset the grid binds to.
    /// </summary>
    private readonly ObservableCollection<object> _allRows = new();
    private readonly ObservableCollection<object> _filteredRows = new();

    private string _responseMti = string.Empty;
    /// <summary>
    /// Response, reversal and validation settings are kept as raw JSON, with blank stored values
    /// turned into "{}" or "[]" on load.
    /// </summary>
    private string _responseFieldValuesJson = "{}";
    private bool _responseEnabled;

    private string _reversalMti = string.Empty;
    private string _reversalFieldValuesJson = "{}";
    private bool _reversalEnabled;
    private int _reversalDelaySeconds;

    private string _validationRulesJson = "[]";
    public bool IsDeleted { get; private set; }
    private bool _editorOpen;

    public TestCaseEditorWindow(GalmeVik.Core.Iso8583.Models.SpecProfile spec, int? specId, int? editTestCaseId = null)
    {
        InitializeComponent();
        _spec = spec;
        _specId = specId;
        _editTestCaseId = editTestCaseId;

        // Bound before LoadFromSpec so the rows it filters in show at once.
        FieldsDataGrid.ItemsSource = _filteredRows;
        Resources["ParentFieldBackgroundConverter"] = new ParentFieldBackgroundConverter();
        Resources["ParentFieldWatermarkConverter"] = new ParentFieldWatermarkConverter();

        LoadFromSpec();
        // Not awaited, so the window shows the spec's rows while suites, cards and any stored case
        // load; the suite, card and case loaders each report their own errors in a message box.
        _ = InitializeDataAsync();
    }

    /// <summary>
    /// Headers first, numbered negatively so they sort ahead of the data elements, then the MTI
    /// (field 0) and every data element from DE 2 onwards, each a detached copy of the spec's row
    /// so the user's ticks and methods never reach the spec itself.
    /// </summary>
    private void LoadFromSpec()
    {
        var headerOrder = -1;
        foreach (var header in SpecRowClone.Headers(_spec.Headers))
        {
            // The first header gets -1, the second -2, and so on.
            header.FieldNumber = headerOrder--;
            _allRows.Add(header);
        }

        // DE 1 is the bitmap, which the message builds itself.
        foreach (var f in _spec.Fields.Where(f => f.FieldNumber != 1).OrderBy(f => f.FieldNumber))
        {
            var c = SpecRowClone.Field(f);
            // Marks the copy as top level, which EnabledFields filters on, and takes the spec
            // row's generation method.
            c.Level = 0;
            c.GenerateMethod = f.GenerateMethod;

            // Each subfield is initialised with this field as its parent and its index among
            // siblings, before pruning runs over the whole list.
            for (var i = 0; i < c.SubFields.Count; i++)
                InitialiseSubField(c.SubFields[i], c, null, i);

            SubFieldEnabling.Prune(c.SubFields);

            _allFields.Add(c);
            _allRows.Add(c);
        }

        RefreshFilteredFields();
    }

    /// <summary>
    /// A stored case gets its own title and the Delete and Duplicate buttons; a new one keeps the
    /// default title and hides both, as there is nothing stored to delete or copy.
    /// </summary>
    private void ConfigureModeUi()
    {
        // A new case keeps the default title and the hidden buttons.
        if (_editTestCaseId == null)
            return;

        // Runs after loading, so the title shows the stored name rather than the "Unnamed Test
        // Case" fallback.
        TxtEditorTitle.Text = $"Edit Test Case: {TestCaseName}";
        Title = "Edit Test Case";
        BtnDelete.IsVisible = true;
        BtnDuplicate.IsVisible = true;
    }

    private Task ShowMessage(string title, string message) => Dialogs.MessageAsync(this, title, message);

    private Task<bool> ShowConfirm(string title, string message) => Dialogs.ConfirmAsync(this, title, message);

    private async Task InitializeDataAsync()
    {
        // Suites and cards must be listed before a stored case loads, as its suite and card are
        // looked up among those choices; the card reload comes after so restored card-data fields
        // get the card's values.
        await LoadTestSuites();
        await LoadCardData();

        if (_editTestCaseId is { } editTestCaseId)
            await LoadExistingTestCaseAsync(editTestCaseId);

        await ReloadLinkedCardAsync();
        ConfigureModeUi();
    }

    private async Task LoadTestSuites()
    {
        try
        {
            var suites = await GetTestSuitesFromDatabase();

            _testSuites.Clear();
            _testSuites.AddRange(suites.Select(suite => new Choice(suite.Id, suite.Name)));
            CmbTestSuites.ItemsSource = _testSuites.ToList();

            // With no suites nothing is selected and SelectedTestSuiteId stays null.
            if (_testSuites.Count > 0)
                CmbTestSuites.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            await ShowMessage("Error", "Failed to load test case suites: " + ex.Message);
        }
    }

    private async Task LoadCardData()
    {
        try
        {
            var cards = await GetCardDataFromDatabase();

            _cardData.Clear();
            // The sentinel goes first so index 0 always means no card.
            _cardData.Add(new Choice(null, NoCardData));
            _cardData.AddRange(cards.Select(card => new Choice(card.Id, card.Name)));
            CmbCardData.ItemsSource = _cardData.ToList();
            CmbCardData.SelectedIndex = 0;  // Default to no card data
        }
        catch (Exception ex)
        {
            await ShowMessage("Error", "Failed to load Card Data: " + ex.Message);
        }
    }

    private async Task LoadExistingTestCaseAsync(int id)
    {
        try
        {
            // Each database read uses its own short-lived context, disposed when the method ends.
            using var db = new AppDbContext();

            var tc = await db.TestCases.FindAsync(id);
            // Null when the row was removed after the list that offered it was shown.
            if (tc == null)
            {
                await ShowMessage("Error", "The selected test case no longer exists.");
                return;
            }

            TxtTestCaseName.Text = tc.Name;
            // If the stored suite is not among the listed choices, for example one tied to another
            // spec, the current selection stays.
            CmbTestSuites.SelectedItem = _testSuites.FirstOrDefault(choice => choice.Id == tc.TestSuiteId) ?? CmbTestSuites.SelectedItem;

            // The card's values are applied afterwards by ReloadLinkedCardAsync in
            // InitializeDataAsync.
            if (tc.LinkedCardProfileId is { } cardId)
                CmbCardData.SelectedItem = _cardData.FirstOrDefault(choice => choice.Id == cardId) ?? CmbCardData.SelectedItem;


            var mtiField = _allFields.FirstOrDefault(f => f.FieldNumber == 0);
            // A blank stored MTI leaves field 0 as the spec gave it; a non-blank one is set and
            // ticked.
            if (mtiField != null && !string.IsNullOrWhiteSpace(tc.Mti))
            {
                mtiField.Value = tc.Mti;
                mtiField.AllowDE = true;
            }

            _validationRulesJson = string.IsNullOrWhiteSpace(tc.ValidationRulesJson) ? "[]" : tc.ValidationRulesJson;

            ChkValidate.IsChecked = tc.ValidationEnabled;

            _responseEnabled = tc.ResponseEnabled;
            _responseMti = tc.ResponseMti ?? string.Empty;
            _responseFieldValuesJson = string.IsNullOrWhiteSpace(tc.ResponseFieldValuesJson) ? "{}" : tc.ResponseFieldValuesJson;
            _reversalEnabled = tc.ReversalEnabled;
            _reversalMti     = tc.ReversalMti ?? string.Empty;
            _reversalFieldValuesJson = string.IsNullOrWhiteSpace(tc.ReversalFieldValuesJson) ? "{}" : tc.ReversalFieldValuesJson;
            _reversalDelaySeconds = tc.ReversalDelaySeconds;
            RefreshResponseButton();
            RefreshReversalButton();
            RefreshExpectedButton();

            // Applied last; malformed JSON makes Parse throw into the catch below, leaving the
            // settings above in place, and fields not named in the JSON keep the spec's values.
            ApplyFieldValuesJson(tc.FieldValuesJson);
            RefreshFilteredFields();
            RefreshDataGrid();
        }
        catch (Exception ex)
        {
            await ShowMessage("Load Error", "Failed to open test case: " + ex.Message);
        }
    }

    /// <summary>
    /// Matches saved subfields to targets by name at one level and recurses through nested
    /// "subFields" arrays; saved entries with no matching name are skipped, and targets absent from
    /// the JSON keep their current state.
    /// </summary>
    private static void ApplySubFieldValues(JsonElement saved, List<IsoSubField> targets)
    {
        foreach (var subNode in saved.EnumerateArray())
        {
            string? subName = subNode.TryGetProperty("name", out var subNameElement) ? subNameElement.GetString() : null;
            var match = targets.FirstOrDefault(s => s.Name == subName);
            if (match == null)
                continue;

            // Parent fields never carry a value; only leaves are restored.
            if (!match.IsParentField && subNode.TryGetProperty("value", out var subValueElement))
                match.Value = subValueElement.GetString() ?? "";
            // Only a JSON boolean sets the tick; any other kind leaves it alone.
            if (subNode.TryGetProperty("allowDE", out var subAllowElement)
                && subAllowElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                match.AllowDE = subAllowElement.GetBoolean();
            // An unknown method name fails TryParse and leaves the current method.
            if (subNode.TryGetProperty("generateMethod", out var subGenerateElement)
                && subGenerateElement.ValueKind == JsonValueKind.String
                && Enum.TryParse<GenerationMethod>(subGenerateElement.GetString(), out var subGenerate))
                match.GenerateMethod = subGenerate;

            if (subNode.TryGetProperty("subFields", out var deeperElement) && deeperElement.ValueKind == JsonValueKind.Array)
                ApplySubFieldValues(deeperElement, match.SubFields);
        }
    }
    /// <summary>
    /// Expected shape:
    /// {"headers":[{"name","value"}],"fields":[{"fieldNumber","value","allowDE","generateMethod","cardDataItem","subFields"}]};
    /// either array may be missing.
    /// </summary>
    private void ApplyFieldValuesJson(string fieldValuesJson)
    {
        if (string.IsNullOrWhiteSpace(fieldValuesJson))
            return;

        using var document = JsonDocument.Parse(fieldValuesJson);
        var root = document.RootElement;

        if (root.TryGetProperty("headers", out var headersElement) && headersElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var headerNode in headersElement.EnumerateArray())
            {
                string? name = headerNode.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                string value = headerNode.TryGetProperty("value", out var valueElement)
                    ? valueElement.GetString() ?? ""
                    : "";
                var match = _allRows.OfType<HeaderDefinition>().FirstOrDefault(h => h.Name == name);
                if (match == null)
                    continue;

                match.Value = value;
                // Headers store no tick: a header is enabled exactly when it has a non-blank
                // value, so "" or "  " unticks it.
                match.AllowDE = !string.IsNullOrWhiteSpace(value);
            }
        }

        if (root.TryGetProperty("fields", out var fieldsElement) && fieldsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var fieldNode in fieldsElement.EnumerateArray())
            {
                // Entries without an integer fieldNumber are skipped, as are numbers not among the
                // rows, such as 1.
                if (!fieldNode.TryGetProperty("fieldNumber", out var numberElement) || !numberElement.TryGetInt32(out var fieldNumber))
                    continue;

                var match = _allFields.FirstOrDefault(f => f.FieldNumber == fieldNumber);
                if (match == null)
                    continue;

                string value = fieldNode.TryGetProperty("value", out var valueElement)
                    ? valueElement.GetString() ?? ""
                    : "";
                match.Value = value;
                // Example: an entry {"fieldNumber":4,"value":""} with no allowDE ticks field 4
                // only if the spec marks it mandatory, while value "100" ticks it either way.
                match.AllowDE = fieldNode.TryGetProperty("allowDE", out var allowElement)
                                && allowElement.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? allowElement.GetBoolean()
                    // Older entries carry no form state; a mandatory field with no
                    // value alongside it is the padding the old form was sending.
                    : !string.IsNullOrWhiteSpace(value) || match.Presence == FieldPresence.Mandatory;
                if (fieldNode.TryGetProperty("generateMethod", out var generateElement)
                    && generateElement.ValueKind == JsonValueKind.String
                    && Enum.TryParse<GenerationMethod>(generateElement.GetString(), out var generate))
                    match.GenerateMethod = generate;
                // Unlike generateMethod, a missing or unknown cardDataItem resets to Automatic
                // rather than keeping the current item.
                match.CardDataItem = fieldNode.TryGetProperty("cardDataItem", out var itemElement)
                    && itemElement.ValueKind == JsonValueKind.String
                    && Enum.TryParse<CardDataItem>(itemElement.GetString(), out var item)
                    ? item
                    : CardDataItem.Automatic;
                if (fieldNode.TryGetProperty("subFields", out var subFieldsElement) && subFieldsElement.ValueKind == JsonValueKind.Array)
                {
                    ApplySubFieldValues(subFieldsElement, match.SubFields);
                    // Pruned again once the restored subfield state is in place, as after loading
                    // from the spec.
                    SubFieldEnabling.Prune(match.SubFields);
                }
            }
        }
    }

    private async Task<List<TestSuites>> GetTestSuitesFromDatabase()
    {
        using var db = new AppDbContext();
        // Children of the active spec, plus shared (SpecId == null) groups.
        var specId = _specId;
        // With no spec id every suite is listed; otherwise the spec's own suites plus the shared
        // ones. Only Id and Name are read, as the combo needs nothing else.
        return await db.TestSuites
            .Where(suite => specId == null || suite.SpecId == specId || suite.SpecId == null)
            .OrderBy(suite => suite.Name)
            .Select(suite => new TestSuites { Id = suite.Id, Name = suite.Name })
            .ToListAsync();
    }

    private async Task<List<CardProfile>> GetCardDataFromDatabase()
    {
        using var db = new AppDbContext();
        return await db.CardProfiles
            .OrderBy(cards => cards.Name)
            .Select(cards => new CardProfile
            {
                Id = cards.Id,
                Name = cards.Name
            })
            .ToListAsync();
    }

    private static Choice? SelectedChoice(ComboBox combo) => combo.SelectedItem as Choice;
    private int? SelectedTestSuiteId => SelectedChoice(CmbTestSuites)?.Id;
    private int? SelectedTestCardId => SelectedChoice(CmbCardData)?.Id;


    private void OnGenerateMethodMenu_Click(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose data context is a data element open the menu.
        if (sender is not Button { DataContext: FieldDefinition field })
            return;

        // Rebuilt on each click so the check marks follow the field's current method and card
        // item.
        var menu = new MenuFlyout();

        foreach (var method in field.GenerateMethods)
        {
            var row = new MenuItem
            {
                Header = MethodHeader(method)
            };

            if (method == GenerationMethod.CardData)
            {
                // For Card Data the row itself gets no Click handler; only choosing one of these
                // items applies the method.
                var items = new List<object>();
                foreach (var item in CardDataCatalog.Items)
                {
                    // A single separator goes before the first key item; later key items find one
                    // present and add none.
                    if (CardDataCatalog.IsKey(item) && !items.OfType<Separator>().Any())
                        items.Add(new Separator());

                    var subMenu = new MenuItem
                    {
                        Header = CardDataCatalog.Label(item),
                        Icon = field.GenerateMethod == GenerationMethod.CardData && field.CardDataItem == item
                            ? CheckIcon()
                            : null
                    };
                    // Each lambda captures its own item, as a foreach variable is fresh on each
                    // iteration.
                    subMenu.Click += (_, _) => ApplyGenerationChoice(field, GenerationMethod.CardData, item);
                    items.Add(subMenu);
                }

                row.ItemsSource = items;
            }
            else
            {
                row.Click += (_, _) => ApplyGenerationChoice(field, method, CardDataItem.Automatic);
            }

            // Marks the field's current method; for Card Data the chosen item is also marked
            // inside the submenu.
            if (field.GenerateMethod == method)
                row.Icon = CheckIcon();

            menu.Items.Add(row);
        }

        menu.ShowAt(sender as Button);
    }

    private static PathIcon? CheckIcon()
    {
        // Null when the application has no "IconCheck" resource or it is not a Geometry, and the
        // menu item then shows no icon.
        if (Avalonia.Application.Current is { } app
            && app.TryGetResource("IconCheck", null, out var resource)
            && resource is Geometry geometry)
        {
            return new PathIcon { Data = geometry, Width = 12, Height = 12 };
        }

        return null;
    }

    private static string MethodHeader(GenerationMethod method) =>
        method == GenerationMethod.CardData ? "Card Data" : method.ToString();

    /// <summary>
    /// Example: a field holding "1234" set to a card item saves "1234" and shows the card's value;
    /// switching to another method then puts "1234" back and drops the saved entry.
    /// </summary>
    private void ApplyGenerationChoice(FieldDefinition field, GenerationMethod method, CardDataItem item)
    {
        // Read before overwriting so a move away from card data can be detected.
        var prior = field.GenerateMethod;

        field.GenerateMethod = method;
        field.CardDataItem = item;

        if (method == GenerationMethod.CardData)
        {
            // Choosing another card item re-resolves the value, and the snapshot from the first
            // fill stays.
            ApplyCardDataValue(field);
            return;
        }

        // Method no longer uses the card — put back whatever the user had typed.
        if (prior == GenerationMethod.CardData)
            RestoreValueBeforeCardData(field);
    }

    private async Task ReloadLinkedCardAsync()
    {
        _linkedCardValues = await new TestCaseValueResolver(NullLogger.Instance)
            .LoadLinkedCardAsync(SelectedTestCardId);

        // When the resolver returns null, each card-data field gets its earlier value back;
        // otherwise it is refilled from the newly loaded card.
        foreach (var field in _allFields.Where(f => f.GenerateMethod == GenerationMethod.CardData))
        {
            if (_linkedCardValues == null)
                RestoreValueBeforeCardData(field);
            else
                ApplyCardDataValue(field);
        }
    }

    private async void OnCardDataSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        await ReloadLinkedCardAsync();
    }

    private void ApplyCardDataValue(FieldDefinition field)
    {
        // Parent fields are left untouched and never snapshotted.
        if (field.IsParentField)
            return;

        var value = CardFieldMap.Resolve(field.CardDataItem, field.FieldNumber, _linkedCardValues, field.MaxLength);
        // A null result means the card has nothing for this item and field.
        if (value == null)
        {
            // No stored value for this item — keep the typed one.
            if (field.CardDataItem != CardDataItem.Automatic)
                RestoreValueBeforeCardData(field);
            return;
        }

        // Snapshot only on the first fill: moving from card A to card B keeps the value held
        // before A, not A's value.
        if (!_valueBeforeCardData.ContainsKey(field))
            _valueBeforeCardData[field] = field.Value;

        field.Value = value;
    }


    private void RestoreValueBeforeCardData(FieldDefinition field)
    {
        // Removing the entry makes the next card fill take a fresh snapshot; with no entry the
        // field is unchanged.
        if (_valueBeforeCardData.Remove(field, out var previous))
            field.Value = previous;
    }

}
