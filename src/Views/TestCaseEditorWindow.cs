/*
 * Edits one ISO 8583 test case as a grid of header and field rows that the user can search, tick
 * on or off, clear, or fill from an imported hex message. Response, reversal and expected-rule
 * dialogs each return JSON strings that are kept in fields until save. Save and duplicate first
 * validate the form, then write the MTI, a field JSON built from the rows and those stored strings
 * to a TestCase through a fresh AppDbContext. _valueBeforeCardData maps fields to the values they
 * held before card data replaced them: saving reads from it and closing writes them back. A single
 * flag stops a second protocol dialog opening while one is shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Cards;
using GalmeVik.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalmeVik.Views
{
    public partial class TestCaseEditorWindow : Window
    {
        /// <summary>
        /// The test card's fields hold the wire by the time this window opens, so the values it is
        /// editing are the card's, not this test case's. Restore what they held first.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Writes each recorded earlier value back onto its field object, so the field objects
            // no longer hold card data once the window has closed.
            foreach (var (field, value) in _valueBeforeCardData)
                field.Value = value;
            // Emptied after restoring so the same pairs are not applied again by a later close.
            _valueBeforeCardData.Clear();

            base.OnClosing(e);
        }

        // ============================================================
        // SUB-FIELD EDITOR
        // ============================================================

        private async void BtnSubfields_Click(object? sender, RoutedEventArgs e)
        {
            // One handler serves every row button: the row's FieldDefinition arrives through Tag,
            // and only a parent field with sub-fields opens the editor.
            if (sender is not Button button || button.Tag is not FieldDefinition field || !field.IsParentField)
                return;

            var editor = new SubFieldValuesWindow(field, null);
            await editor.ShowDialog(this);
            // The dialog edits the field's sub-fields in place, so the filtered list and grid are
            // rebuilt afterwards to show what changed.
            RefreshFilteredFields();
            RefreshDataGrid();
        }

        // ============================================================
        // FILTERING
        // ============================================================

        private void RefreshFilteredFields()
        {
            // Lower-cased once here, while MatchesSearch lower-cases names and descriptions, so
            // matching ignores case; null text becomes empty, which matches every row.
            var searchTerm = TxtSearch.Text?.ToLower() ?? "";
            _filteredRows.Clear();

            // Refills the bound collection in place, in _allRows order, so the grid keeps the same
            // source object.
            foreach (var row in _allRows.Where(r => MatchesSearch(r, searchTerm)))
                _filteredRows.Add(row);
        }

        /// <summary>
        /// A nested sub-field carries no parent link when a spec is decoded, so put the links model
        /// serialisation otherwise supplies and repair any blanks the way saved data might.
        /// </summary>
        private static void InitialiseSubField(IsoSubField sub, FieldDefinition field, IsoSubField? parent, int index)
        {
            sub.ParentField = field;
            sub.ParentSubField = parent;
            // An Order of 0 counts as unset and takes the sub-field's position: the third
            // sub-field with Order 0 gets 2, while a non-zero Order is kept.
            sub.Order = sub.Order == 0 ? index : sub.Order;
            sub.Format = string.IsNullOrWhiteSpace(sub.Format) ? "AN" : sub.Format;

            // Recursion passes this sub-field as the parent, so every nested level links to the
            // same top-level FieldDefinition and to its immediate parent sub-field.
            for (var i = 0; i < sub.SubFields.Count; i++)
                InitialiseSubField(sub.SubFields[i], field, sub, i);

            // Only leaf sub-fields are blanked; a parent's value is left as it was.
            if (!sub.IsParentField)
                sub.Value = "";
        }

        /// <summary>
        /// Walks the sub-field tree depth first, blanking leaf values only; parent sub-fields are
        /// descended into but their own values are kept.
        /// </summary>
        private static void ClearSubFieldValues(IEnumerable<IsoSubField> subFields)
        {
            foreach (var sub in subFields)
            {
                if (sub.IsParentField)
                    ClearSubFieldValues(sub.SubFields);
                else
                    sub.Value = "";
            }
        }

        /// <summary>
        /// A FieldDefinition with a non-zero Level is a nested row and does not count; every header
        /// counts.
        /// </summary>
        private static bool IsTopLevelRow(object row)
        {
            return row is HeaderDefinition || (row is FieldDefinition field && field.Level == 0);
        }

        private static bool MatchesSearch(object row, string searchTerm)
        {
            // A blank or whitespace-only term matches every row.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return true;

            // Field numbers match as substrings, so the term "4" finds fields 4, 14 and 41; rows
            // that are neither headers nor fields never match a term.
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

        private void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e)
        {
            RefreshFilteredFields();
        }

        private void BtnSelectAll_Click(object? sender, RoutedEventArgs e)
        {
            // Only select top-level fields
            foreach (var field in _allFields.Where(f => f.Level == 0))
                field.AllowDE = true;
            // The flags change on the row objects directly, so the grid is rebound to show the new
            // ticks.
            RefreshDataGrid();
        }

        private void BtnDeselectAll_Click(object? sender, RoutedEventArgs e)
        {
            // Only deselect top-level fields
            foreach (var field in _allFields.Where(f => f.Level == 0))
                field.AllowDE = false;
            RefreshDataGrid();
        }

        private void RefreshDataGrid()
        {
            // Force DataGrid refresh
            var items = FieldsDataGrid.ItemsSource;
            // Dropping the source and setting it back makes the grid re-read every row, so edits
            // made straight to row objects appear.
            FieldsDataGrid.ItemsSource = null;
            FieldsDataGrid.ItemsSource = items;
        }

        private void BtnClearAll_Click(object? sender, RoutedEventArgs e)
        {
            // Cleared values must not come back when a field is later switched off Card Data.
            _valueBeforeCardData.Clear();
            // Covers every field, nested and filtered-out rows included: value blanked, tick
            // removed, leaf sub-field values blanked, then the sub-field tree passed to
            // SubFieldEnabling.Prune.
            foreach (var field in _allFields)
            {
                field.Value = "";
                field.AllowDE = false;
                ClearSubFieldValues(field.SubFields);
                SubFieldEnabling.Prune(field.SubFields);
            }

            // Headers are cleared separately, taken from _allRows.
            foreach (var header in _allRows.OfType<HeaderDefinition>())
            {
                header.Value = "";
                header.AllowDE = false;
            }

            // Rebinds to _filteredRows itself rather than to whatever source the grid held.
            FieldsDataGrid.ItemsSource = null;
            FieldsDataGrid.ItemsSource = _filteredRows;
        }

        // ============================================================
        // IMPORT HEX MESSAGE
        // ============================================================

        private async void BtnImportHex_Click(object? sender, RoutedEventArgs e)
        {
            var window = new ImportHexMessageWindow(_spec);
            await window.ShowDialog(this);

            // Nothing is applied when the dialog closed without a validated parse.
            if (!window.IsValidated || window.ParsedMessage == null)
                return;

            var messages = ApplyParsedMessage(window.ParsedMessage);
            // Import notes are shown in one dialog, separated by blank lines; an import with no
            // notes shows nothing.
            if (messages.Count > 0)
                await Dialogs.MessageAsync(this, "Imported with notes", string.Join("\n\n", messages));
        }

        private List<string> ApplyParsedMessage(IsoMessage message)
        {
            // The import writes into the editor's own field and header objects, which is why the
            // list and grid are rebuilt straight after.
            var messages = ParsedMessageImport.Apply(
                message,
                _allFields,
                _allRows.OfType<HeaderDefinition>().ToList(),
                false);

            RefreshFilteredFields();
            RefreshDataGrid();

            return messages.ToList();
        }

        // ============================================================
        // SAVE / DELETE
        // ============================================================

        private async void BtnSave_Click(object? sender, RoutedEventArgs e)
        {
            // Validation shows its own messages; a false result leaves the window open with
            // nothing written.
            if (!await ValidateFormAsync())
                return;

            // This window opens over the page that launched it, so a save that throws
            // would take both down. Say what failed and leave this window open.
            try
            {
                // Overwrites the test case being edited, or inserts a new one when _editTestCaseId
                // is null.
                await PersistTestCaseAsync(_editTestCaseId, TestCaseName.Trim());
            }
            catch (Exception ex)
            {
                await ShowMessage("Save Error", $"Failed to save test case: {ex.Message}");
                return;
            }

            // Set only after the write succeeded; a failed save returns above with IsSaved
            // untouched.
            IsSaved = true;
            Close();
        }

        private async void BtnDuplicate_Click(object? sender, RoutedEventArgs e)
        {
            if (!await ValidateFormAsync())
                return;

            try
            {
                // A null id always inserts a new row and leaves the original untouched; "Auth " is
                // saved as "Auth (Copy)".
                await PersistTestCaseAsync(null, $"{TestCaseName.Trim()} (Copy)");
            }
            catch (Exception ex)
            {
                await ShowMessage("Duplicate Error", $"Failed to duplicate test case: {ex.Message}");
                return;
            }

            IsSaved = true;
            Close();
        }

        private async void BtnDelete_Click(object? sender, RoutedEventArgs e)
        {
            // A test case that was never saved has nothing to delete, so the click does nothing.
            if (!_editTestCaseId.HasValue)
                return;

            if (!await ShowConfirm("Delete Test Case", $"Delete test case \"{TestCaseName}\"? This cannot be undone."))
                return;

            try
            {
                // An unhandled throw in an async void handler takes the app down.
                using var db = new GalmeVik.Data.Context.AppDbContext();
                var testCase = await db.TestCases.FindAsync(_editTestCaseId.Value);
                // A row already gone is treated as deleted, with no error shown.
                if (testCase != null)
                {
                    db.TestCases.Remove(testCase);
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Delete Error", $"Failed to delete test case: {ex.Message}");
                return;
            }

            // IsSaved is set as well as IsDeleted after a successful delete.
            IsDeleted = true;
            IsSaved = true;
            Close();
        }

        private async Task<bool> ValidateFormAsync()
        {
            // Checks run in order and stop at the first failure: name, MTI present, MTI exactly
            // four characters, at least one ticked data element, then the empty Static
            // confirmation.
            if (string.IsNullOrWhiteSpace(TxtTestCaseName.Text))
            {
                await ShowMessage("Validation Error", "Please enter a test case name.");
                return false;
            }

            var mtiValue = GetMtiValue();
            if (string.IsNullOrWhiteSpace(mtiValue))
            {
                await ShowMessage("Validation Error", "Please enter MTI.");
                return false;
            }

            // Length is counted after GetMtiValue trims, so " 0200 " passes as "0200".
            if (mtiValue.Length != 4)
            {
                await ShowMessage("Validation Error", "MTI must be exactly 4 characters.");
                return false;
            }

            // Field number 0 is the MTI row that GetMtiValue reads, so ticking only the MTI does
            // not count; nested rows do not count either.
            var enabledFields = _allFields.Count(f => f.AllowDE && f.Level == 0 && f.FieldNumber > 0);
            if (enabledFields == 0)
            {
                await ShowMessage("Validation Error", "Please enable at least one field.");
                return false;
            }

            return await ConfirmEmptyStaticFieldsAsync();
        }

        /// <summary>
        /// A switched-on Static field with nothing typed goes on the wire as nothing - an empty
        /// variable value, a fixed-length field as padding - with no warning either taking form or
        /// reaching a terminal. Name them and let the user keep or abandon the test case.
        /// </summary>
        private async Task<bool> ConfirmEmptyStaticFieldsAsync()
        {
            var empty = EmptyStaticFields();
            if (empty.Count == 0)
                return true;

            // At most 12 fields are named: with 15 empty the list ends in "...and 3 more".
            var names = string.Join("\n", empty
                .Take(12)
                .Select(field => $"  •  DE-{field.FieldNumber}  {field.Name}"));
            var more = empty.Count > 12 ? $"\n  •  ...and {empty.Count - 12} more" : string.Empty;
            var count = empty.Count == 1
                ? "1 field is switched on and set to Static with no value:"
                : $"{empty.Count} fields are switched on and set to Static with no value:";

            // Whatever the warning dialog returns decides whether validation passes.
            return await Dialogs.WarnAsync(
                this,
                "Empty Static Fields",
                $"{count}\n\n{names}{more}\n\n" +
                "Static takes the value typed here, so these go on the wire empty - a fixed-length field as its full width in padding. Give them a value, or switch them to Auto or Card Data, if that is not what the test means.",
                "Save anyway");
        }

        private List<FieldDefinition> EmptyStaticFields()
        {
            // Values are read through GetFieldValue, so a field now holding card data is judged by
            // the value it held before.
            return _allFields
                .Where(field => field.AllowDE
                                && field.Level == 0
                                && field.FieldNumber > 0
                                && field.GenerateMethod == GenerationMethod.Static
                                && string.IsNullOrWhiteSpace(GetFieldValue(field.FieldNumber))
                                && !FilledFromSubFields(field))
                .OrderBy(field => field.FieldNumber)
                .ToList();
        }

        /// <summary>
        /// A Static parent is not reported when AnyGenerated finds a ticked descendant that is
        /// generated rather than Static.
        /// </summary>
        private static bool FilledFromSubFields(FieldDefinition field)
        {
            // A parent builds its value from its sub-fields, so the value here stays blank for a
            // subfield field whose sub-fields carry the data.
            return field.IsParentField && AnyGenerated(field.SubFields);
        }

        private static bool AnyGenerated(IEnumerable<IsoSubField> subFields)
        {
            // A sub-field counts when it is ticked and is either a leaf whose method is not Static
            // or a parent with such a descendant, so a parent whose ticked leaves are all Static
            // is still reported empty.
            return subFields.Any(sub => sub.AllowDE
                && (sub.IsParentField ? AnyGenerated(sub.SubFields) : sub.GenerateMethod != GenerationMethod.Static));
        }

        private async Task PersistTestCaseAsync(int? id, string name)
        {
            // With no suite selected this throws before the database is touched, and the caller's
            // catch shows the message.
            var suiteId = SelectedTestSuiteId
                ?? throw new InvalidOperationException("Please select a test case suite.");

            using var db = new GalmeVik.Data.Context.AppDbContext();

            GalmeVik.Data.Models.TestCase testCase;
            if (id.HasValue)
            {
                // An edit target deleted meanwhile throws instead of quietly inserting a new row.
                testCase = await db.TestCases.FindAsync(id.Value)
                    ?? throw new InvalidOperationException("The test case no longer exists.");
            }
            else
            {
                // CreatedAt is set only on insert; UpdatedAt is set on every save.
                testCase = new GalmeVik.Data.Models.TestCase { CreatedAt = DateTime.UtcNow };
                db.TestCases.Add(testCase);
            }

            testCase.TestSuiteId = suiteId;
            testCase.Name = name;
            testCase.SpecId = _specId;
            testCase.Mti = GetMtiValue();
            // Built from the rows as they are now, so unsaved grid edits are included.
            testCase.FieldValuesJson = BuildFieldValuesJson();
            testCase.LinkedCardProfileId = SelectedTestCardId;

            testCase.ResponseEnabled = _responseEnabled;
            testCase.ResponseMti = _responseMti;
            testCase.ResponseFieldValuesJson = _responseFieldValuesJson;

            testCase.ReversalEnabled = _reversalEnabled;
            testCase.ReversalMti = _reversalMti;
            testCase.ReversalFieldValuesJson = _reversalFieldValuesJson;
            testCase.ReversalDelaySeconds = _reversalDelaySeconds;

            testCase.ValidationRulesJson = _validationRulesJson;
            // An undetermined toggle leaves validation on.
            testCase.ValidationEnabled = ChkValidate.IsChecked ?? true;

            testCase.UpdatedAt = DateTime.UtcNow;
            // One SaveChangesAsync writes every assignment above together.
            await db.SaveChangesAsync();
        }

        // ============================================================
        // PROTOCOL EDITORS
        // ============================================================

        /// <summary>
        /// Opens a protocol dialog, refusing a second one while another is open. Returns null when
        /// the dialog would not open.
        /// </summary>
        private async Task<T?> OpenEditorAsync<T>(Func<T> create, string what) where T : Window
        {
            // A call made while another dialog is open returns null at once without creating
            // anything.
            if (_editorOpen)
                return null;
            _editorOpen = true;

            try
            {
                var editor = create();
                await editor.ShowDialog(this);
                return editor;
            }
            catch (Exception ex)
            {
                // A failure in the factory or the dialog is shown and reported as null, which
                // callers treat like a dialog that was not applied.
                await ShowMessage($"Could not open {what}", ex.Message);
                return null;
            }
            finally
            {
                // Reset in finally so a throw cannot leave every later click blocked.
                _editorOpen = false;
            }
        }

        private async void BtnExpected_Click(object? sender, RoutedEventArgs e)
        {
            var editor = await OpenEditorAsync(
                () => new ValidationRulesWindow(_validationRulesJson), "the expected-response rules");

            // A null editor and one closed without applying both fall through here, leaving the
            // stored rules unchanged.
            if (editor is not { IsApplied: true })
                return;

            _validationRulesJson = editor.ValidationRulesJson;
            RefreshExpectedButton();
        }

        private void RefreshExpectedButton()
        {
            // Three parsed rules show "Expected: 3"; rules JSON that parses to none shows
            // "Expected...".
            var count = GalmeVik.Engine.Execution.TestCaseExecutor.ParseRules(_validationRulesJson).Count;

            BtnExpected.Content = count == 0 ? "Expected..." : $"Expected: {count}";
            // Disabled while validation is unticked; an indeterminate toggle counts as ticked, as
            // it does on save.
            BtnExpected.IsEnabled = ChkValidate.IsChecked ?? true;
        }

        private void ChkValidate_Changed(object? sender, RoutedEventArgs e)
        {
            RefreshExpectedButton();
        }

        private async void BtnResponse_Click(object? sender, RoutedEventArgs e)
        {
            var editor = await OpenEditorAsync(
                () => new ResponseEditorWindow(_spec, _responseEnabled, _responseMti, _responseFieldValuesJson),
                "the response editor");

            if (editor is not { IsApplied: true })
                return;

            _responseEnabled = editor.ResponseEnabled;
            _responseMti = editor.ResponseMti;
            _responseFieldValuesJson = editor.ResponseFieldValuesJson;
            RefreshResponseButton();
        }

        private void RefreshResponseButton()
        {
            // Only the enabled flag changes the label; the MTI and field values do not show.
            BtnResponse.Content = _responseEnabled ? "Response: active" : "Response...";
        }

        private async void BtnReversal_Click(object? sender, RoutedEventArgs e)
        {
            var editor = await OpenEditorAsync(
                () => new ReversalEditorWindow(
                    _spec,
                    SelectedTestCardId,
                    _reversalEnabled,
                    _reversalMti,
                    _reversalFieldValuesJson,
                    _reversalDelaySeconds,
                    BuildFieldValuesJson()),
                "the reversal editor");

            if (editor is not { IsApplied: true })
                return;

            _reversalEnabled = editor.ReversalEnabled;
            _reversalMti = editor.ReversalMti;
            _reversalFieldValuesJson = editor.ReversalFieldValuesJson;
            _reversalDelaySeconds = editor.ReversalDelaySeconds;
            RefreshReversalButton();
        }

        private void RefreshReversalButton()
        {
            // Enabled with a 5-second delay reads "Reversal: active (5s)"; a delay of 0 or less
            // shows no time.
            BtnReversal.Content = !_reversalEnabled
                ? "Reversal..."
                : _reversalDelaySeconds > 0 ? $"Reversal: active ({_reversalDelaySeconds}s)" : "Reversal: active";
        }

        private string BuildFieldValuesJson()
        {
            // Headers are written in descending FieldNumber order, with their own name, length,
            // encoding, value and tick.
            var headers = _allRows.OfType<HeaderDefinition>()
                .OrderByDescending(header => header.FieldNumber)
                .Select(header => new
                {
                    name = header.Name,
                    length = header.Length,
                    encoding = header.Encoding,
                    value = header.Value,
                    allowDE = header.AllowDE,
                });

            // Rows are the editor's own copies, which carry every tick, method and card item the
            // user set. The MTI row is left out: the MTI is stored in its own column.
            var rows = _allFields.Where(field => field.FieldNumber > 0)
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
                    cardDataItem = field.CardDataItem,
                    composition = field.Composition,
                    wrapperTag = field.WrapperTag,
                    subFields = field.SubFields.OrderBy(subField => subField.Order).Select(SerializeSubField),
                    value = GetFieldValue(field.FieldNumber),
                });

            // Produces one object with "headers" and "fields" arrays; the anonymous property names
            // become the JSON keys as written, and sub-fields nest recursively, sorted by Order.
            return JsonSerializer.Serialize(new
            {
                headers,
                fields = rows
            });
        }

        private static object SerializeSubField(IsoSubField subField)
        {
            return new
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
                subFields = subField.SubFields.OrderBy(nested => nested.Order).Select(SerializeSubField),
            };
        }

        private string GetFieldValue(int fieldNumber)
        {
            // A field filled from card data keeps the value it held before, so save that one.
            var field = _allFields.FirstOrDefault(f => f.FieldNumber == fieldNumber);
            // An unknown field number yields an empty string; with duplicate numbers the first
            // match is used.
            if (field == null)
                return "";
            return _valueBeforeCardData.TryGetValue(field, out var clean) ? clean : field.Value;
        }

        private string GetMtiValue()
        {
            // A missing MTI row gives an empty string, which validation then rejects.
            return _allFields.FirstOrDefault(f => f.FieldNumber == 0)?.Value.Trim() ?? "";
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            // Closes without writing; OnClosing still restores the card-data fields.
            IsSaved = false;
            Close();
        }
    }
}
