/*
 * Window that lists spec profiles from a SpecProfileLoader and edits one profile at a time.
 * Selecting a profile copies its settings, headers and fields into bindable row collections, and
 * edits stay in those rows. Save validates the rows, writes them back into the selected profile
 * object and passes that object with its stored id to the loader, then reloads the list. The field
 * grid is bound to a filtered second collection, so every change to the full field list must be
 * followed by ApplyFieldFilter to keep the grid and the count in step. New and Duplicate only add
 * profiles to the list; they reach the loader only through Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using System.Collections.ObjectModel;

namespace GalmeVik.Views
{
    public partial class SpecProfileEditorWindow : Window
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly SpecProfileLoader _loader;
        /// <summary>
        /// Profiles from the loader plus any added by New or Duplicate; the next LoadAllSpecs
        /// clears it, so those additions are dropped unless they were saved.
        /// </summary>
        private ObservableCollection<SpecProfile> _specs = new();
        private ObservableCollection<HeaderItem> _headers = new();
        /// <summary>
        /// Full set of field rows for the selected profile, ordered by field number when loaded; no
        /// grid binds to it directly.
        /// </summary>
        private ObservableCollection<FieldItem> _fields = new();
        /// <summary>
        /// Rows of _fields that match the search box, in the same order; bound to FieldsGrid and
        /// rebuilt from scratch by ApplyFieldFilter.
        /// </summary>
        private readonly ObservableCollection<FieldItem> _visibleFields = new();

        /// <summary>
        /// Profile object being edited; Save writes the form values back into this same instance.
        /// </summary>
        private SpecProfile? _currentSpec;
        /// <summary>
        /// Loader id of the current profile, or null when it has no stored counterpart; Save passes
        /// it to the loader, and Delete calls the loader only when it has a value.
        /// </summary>
        private int? _currentSpecId;

        public SpecProfileEditorWindow(ILoggerFactory loggerFactory)
        {
            // Runs first so the named controls exist before their ItemsSource properties are set
            // below.
            InitializeLayout();
            _loggerFactory = loggerFactory;
            _loader = new SpecProfileLoader(_loggerFactory.CreateLogger<SpecProfileLoader>());

            // Set ItemsSource
            SpecListBox.ItemsSource = _specs;
            HeadersGrid.ItemsSource = _headers;
            FieldsGrid.ItemsSource = _visibleFields;

            // Selects the first profile when any were loaded, then the section rows are sized for
            // the initial expander states.
            LoadAllSpecs();
            UpdateSectionRows();
        }

        /// <summary>
        /// Row 0 is always auto-sized. Row 1 (headers) takes the remaining space only when headers
        /// are expanded and fields are collapsed, and row 2 (fields) takes it whenever fields are
        /// expanded. For example, with both expanded, headers are auto-sized with a 140 cap and
        /// fields get the star row.
        /// </summary>
        private void UpdateSectionRows()
        {
            // Returns early while the grid is not yet available.
            if (SectionsGrid == null)
                return;

            var starHeight = new GridLength(1, GridUnitType.Star);
            SectionsGrid.RowDefinitions[0].Height = GridLength.Auto;

            var fieldsExpanded = ExpFields.IsExpanded;
            var headersExpanded = ExpHeaders.IsExpanded;

            SectionsGrid.RowDefinitions[1].Height = headersExpanded && !fieldsExpanded ? starHeight : GridLength.Auto;
            SectionsGrid.RowDefinitions[2].Height = fieldsExpanded ? starHeight : GridLength.Auto;

            // The cap stops a long header list from taking the height meant for the fields grid;
            // without expanded fields, headers may grow without limit.
            HeadersGrid.MaxHeight = fieldsExpanded ? 140 : double.PositiveInfinity;
        }

        private void Section_Toggled(object? sender, RoutedEventArgs e)
        {
            UpdateSectionRows();
        }

        private void UpdateFieldCount()
        {
            if (TxtFieldCount == null)
                return;

            // Empty when there are no fields, "(n)" when the filter hides nothing, and "(v of n)"
            // otherwise. For example, 12 fields with 3 matching show "(3 of 12)".
            TxtFieldCount.Text = _fields.Count == 0
                ? ""
                : _visibleFields.Count == _fields.Count
                    ? $"({_fields.Count})"
                    : $"({_visibleFields.Count} of {_fields.Count})";
        }

        /// <summary>
        /// Keeps each row whose field number text, name or description contains the trimmed search
        /// text, ignoring case. A null name or description counts as empty, and an empty filter
        /// keeps every row. For example, "4" matches fields 4, 14 and 41, as well as any name
        /// containing "4".
        /// </summary>
        private void ApplyFieldFilter()
        {
            var filter = TxtFieldSearch?.Text?.Trim() ?? string.Empty;

            _visibleFields.Clear();

            foreach (var field in _fields)
            {
                if (filter.Length == 0 ||
                    field.FieldNumber.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (field.Name ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (field.Description ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    _visibleFields.Add(field);
                }
            }

            UpdateFieldCount();
        }

        private void TxtFieldSearch_TextChanged(object? sender, TextChangedEventArgs e)
        {
            ApplyFieldFilter();
        }

        private void LoadAllSpecs()
        {
            try
            {
                // Reloads from the loader, then replaces the list contents with the result.
                _loader.LoadAll();
                var specs = _loader.GetAll();
                _specs.Clear();
                foreach (var spec in specs)
                {
                    _specs.Add(spec);
                }

                if (_specs.Count > 0)
                {
                    // With an empty result the selection is left as the cleared list leaves it,
                    // and the editor keeps its last contents.
                    SpecListBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                ShowMessage("Error", $"Failed to load specs: {ex.Message}");
            }
        }

        private void SpecListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A cleared or non-profile selection is ignored, so the editor keeps showing the
            // previous profile.
            if (SpecListBox.SelectedItem is SpecProfile spec)
            {
                LoadSpecToEditor(spec);
            }
        }

        private void LoadSpecToEditor(SpecProfile spec)
        {
            _currentSpec = spec;
            // Only the loader's saved object gets the id stored under its name, so a spec that has
            // never been saved gets no id, and Save then creates it instead of overwriting.
            _currentSpecId = ReferenceEquals(_loader.GetProfile(spec.Name), spec) ? _loader.GetProfileId(spec.Name) : null;

            // Basic info
            TxtName.Text = spec.Name;
            TxtVersion.Text = spec.Version.ToString();
            TxtDescription.Text = spec.Description;
            // Bitmap indexes map Hex to 0, Binary to 1, ASCII to 2; MTI encoding maps ASCII to 0, EBCDIC to
            // 1 and BINARY to 2. Save uses the same mapping in reverse, so both must change
            // together.
            CmbBitmapFormat.SelectedIndex = spec.BitmapFormat == BitmapFormat.Hex ? 0 : spec.BitmapFormat == BitmapFormat.ASCII ? 2 : 1;
            CmbMtiEncoding.SelectedIndex = spec.MtiEncoding == FieldEncoding.EBCDIC ? 1 :
                                         spec.MtiEncoding == FieldEncoding.BINARY ? 2 : 0;

            // Headers
            _headers.Clear();
            // A null header list is treated as empty; Fields, by contrast, is enumerated directly.
            if (spec.Headers != null)
            {
                foreach (var header in spec.Headers)
                {
                    _headers.Add(new HeaderItem
                    {
                        Name = header.Name,
                        Encoding = header.Encoding,
                        Length = header.Length
                    });
                }
            }

            // Fields
            _fields.Clear();
            // Sorted by field number so the grid order, and the positions Add Field inserts at,
            // follow numeric order.
            foreach (var field in spec.Fields.OrderBy(f => f.FieldNumber))
            {
                // OriginalField keeps the source definition so that its GenerateMethod and
                // subfields, which have no row columns, survive into ToFieldDefinition on Save.
                _fields.Add(new FieldItem
                {
                    FieldNumber = field.FieldNumber,
                    Name = field.Name,
                    DataType = field.DataType,
                    MaxLength = field.MaxLength,
                    Encoding = field.Encoding,
                    LengthEncoding = field.LengthEncoding,
                    Presence = field.Presence,
                    Description = field.Description,
                    SubFieldsCount = field.SubFields?.Count ?? 0,
                    Composition = field.Composition,
                    WrapperTag = field.WrapperTag,
                    OriginalField = field
                });
            }

            ApplyFieldFilter();
        }

        private void BtnNew_Click(object? sender, RoutedEventArgs e)
        {
            // Exists only in the list until saved. The loader has no id for this object, so Save
            // creates it, or rejects it if a stored profile already has the same name.
            var newSpec = new SpecProfile
            {
                Name = "New Spec",
                Version = IsoVersion.ISO1987,
                Description = "New specification",
                BitmapFormat = BitmapFormat.Hex,
                MtiEncoding = FieldEncoding.ASCII,
                Headers = new List<HeaderDefinition>(),
                Fields = new List<FieldDefinition>()
            };
            _specs.Add(newSpec);
            SpecListBox.SelectedItem = newSpec;
        }

        private void BtnDuplicate_Click(object? sender, RoutedEventArgs e)
        {
            if (_currentSpec == null)
            {
                ShowMessage("Error", "Please select a spec to duplicate.");
                return;
            }

            // Copies from the current profile object, not from the rows, so unsaved row edits are
            // not carried over. Headers, fields and nested subfields become new objects, so
            // editing the copy leaves the source untouched.
            var duplicate = new SpecProfile
            {
                Name = _currentSpec.Name + " (Copy)",
                Version = _currentSpec.Version,
                Description = _currentSpec.Description,
                BitmapFormat = _currentSpec.BitmapFormat,
                MtiEncoding = _currentSpec.MtiEncoding,
                Headers = _currentSpec.Headers?.Select(h => new HeaderDefinition
                {
                    Name = h.Name,
                    Encoding = h.Encoding,
                    Length = h.Length
                }).ToList() ?? new List<HeaderDefinition>(),
                Fields = _currentSpec.Fields.Select(f => new FieldDefinition
                {
                    FieldNumber = f.FieldNumber,
                    Name = f.Name,
                    DataType = f.DataType,
                    MaxLength = f.MaxLength,
                    Encoding = f.Encoding,
                    LengthEncoding = f.LengthEncoding,
                    Presence = f.Presence,
                    Description = f.Description,
                    GenerateMethod = f.GenerateMethod,
                    Composition = f.Composition,
                    WrapperTag = f.WrapperTag,
                    SubFields = f.SubFields?.Select(CopySubField).ToList() ?? new List<IsoSubField>()
                }).ToList()
            };

            _specs.Add(duplicate);
            SpecListBox.SelectedItem = duplicate;
        }

        /// <summary>
        /// Checks run in this order: a profile is selected, the name is not blank, no field number
        /// repeats, and no other stored profile has the trimmed name. The model changes only once
        /// all checks pass.
        /// </summary>
        private async void BtnSave_Click(object? sender, RoutedEventArgs e)
        {
            if (_currentSpec == null)
            {
                await ShowMessage("Error", "No spec selected.");
                return;
            }

            // Validate inputs
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                await ShowMessage("Validation Error", "Please enter a spec name.");
                return;
            }

            var duplicatedFieldNumbers = GetDuplicatedFieldNumbers();
            if (duplicatedFieldNumbers.Count > 0)
            {
                await ShowMessage("Validation Error", $"Field number(s) already exist: {string.Join(", ", duplicatedFieldNumbers)}.");
                return;
            }

            var specName = TxtName.Text.Trim();
            var existingSpecId = _loader.GetProfileId(specName);
            // Rejects only a name stored under a different id. For example, editing id 3 and
            // naming it after id 5 fails, while keeping id 3's own name or choosing an unused name
            // passes.
            if (existingSpecId.HasValue && existingSpecId != _currentSpecId)
            {
                await ShowMessage("Validation Error", $"Another spec profile is already called '{specName}'.");
                return;
            }

            try
            {
                // Update model from UI
                _currentSpec.Name = specName;
                // Accepts only text that Enum.TryParse reads as an IsoVersion; anything else
                // silently becomes ISO1987.
                _currentSpec.Version = Enum.TryParse<IsoVersion>(TxtVersion.Text, out var version) ? version : IsoVersion.ISO1987;
                _currentSpec.Description = TxtDescription.Text ?? "";
                _currentSpec.BitmapFormat = CmbBitmapFormat.SelectedIndex == 0 ? BitmapFormat.Hex : CmbBitmapFormat.SelectedIndex == 2 ? BitmapFormat.ASCII : BitmapFormat.Binary;
                _currentSpec.MtiEncoding = CmbMtiEncoding.SelectedIndex == 1 ? FieldEncoding.EBCDIC :
                                          CmbMtiEncoding.SelectedIndex == 2 ? FieldEncoding.BINARY :
                                          FieldEncoding.ASCII;

                // Update headers
                _currentSpec.Headers = _headers.Select(h => new HeaderDefinition
                {
                    Name = h.Name,
                    Encoding = h.Encoding,
                    Length = h.Length
                }).ToList();

                // Update fields
                _currentSpec.Fields = _fields.Select(ToFieldDefinition).ToList();

                _loader.SaveProfile(_currentSpec, _currentSpecId);
                await ShowMessage("Success", "Spec profile saved successfully!");
                // The reload may hold different objects, so the profile is reselected by its saved
                // name; if no profile has that name, the current selection is kept.
                LoadAllSpecs(); // Refresh list
                SpecListBox.SelectedItem = _specs.FirstOrDefault(spec => spec.Name == specName) ?? SpecListBox.SelectedItem;
            }
            catch (Exception ex)
            {
                await ShowMessage("Error", $"Failed to save: {ex.Message}");
            }
        }

        private static IsoSubField CopySubField(IsoSubField source)
        {
            // Recurses through SubFields, so nested subfield lists at every depth become new
            // objects.
            return new IsoSubField
            {
                Name = source.Name,
                Length = source.Length,
                Mandatory = source.Mandatory,
                Order = source.Order,
                Format = source.Format,
                GenerateMethod = source.GenerateMethod,
                Role = source.Role,
                Composition = source.Composition,
                WrapperTag = source.WrapperTag,
                SubFields = source.SubFields.Select(CopySubField).ToList()
            };
        }

        private async void BtnDelete_Click(object? sender, RoutedEventArgs e)
        {
            if (_currentSpec == null)
            {
                await ShowMessage("Error", "No spec selected.");
                return;
            }

            // Proceeds only if ShowConfirmation returns true.
            var confirmed = await ShowConfirmation("Delete Spec", $"Are you sure you want to delete '{_currentSpec.Name}'?");
            if (!confirmed)
                return;

            try
            {
                // A profile that was never saved has no id, so it is only removed from the list.
                if (_currentSpecId.HasValue)
                {
                    _loader.Delete(_currentSpecId.Value);
                }
                _specs.Remove(_currentSpec);
                _currentSpec = null;
                _currentSpecId = null;

                await ShowMessage("Success", "Spec deleted successfully!");
            }
            catch (Exception ex)
            {
                await ShowMessage("Error", $"Failed to delete: {ex.Message}");
            }
        }

        private void BtnRefresh_Click(object? sender, RoutedEventArgs e)
        {
            LoadAllSpecs();
        }

        private void BtnAddHeader_Click(object? sender, RoutedEventArgs e)
        {
            // Appended with default values; it is stored only when the profile is saved.
            _headers.Add(new HeaderItem
            {
                Name = "New Header",
                Encoding = FieldEncoding.ASCII,
                Length = 0
            });
        }

        private void BtnDeleteHeader_Click(object? sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // The row to remove comes from the clicked button's Tag; clicks without a
                // HeaderItem there do nothing.
                var header = button.Tag as HeaderItem;
                if (header != null)
                {
                    _headers.Remove(header);
                }
            }
        }

        private async void BtnAddField_Click(object? sender, RoutedEventArgs e)
        {
            var selectedField = FieldsGrid.SelectedItem as FieldItem;
            // With a row selected, the new field goes right after it and takes the selected number
            // plus 1. Otherwise it is appended with the highest number plus 1, or 0 in an empty
            // list. For example, fields 2 and 7 with no selection give 8, while selecting 3 when 4
            // already exists is rejected below.
            var insertIndex = selectedField == null ? _fields.Count : _fields.IndexOf(selectedField) + 1;
            var nextFieldNumber = selectedField == null
                ? (_fields.Count == 0 ? 0 : _fields.Max(field => field.FieldNumber) + 1)
                : selectedField.FieldNumber + 1;

            if (_fields.Any(field => field.FieldNumber == nextFieldNumber))
            {
                await ShowMessage("Duplicate Field", $"Field number {nextFieldNumber} already exists. Please change the selected field number or choose another insertion point.");
                return;
            }

            var newField = new FieldItem
            {
                FieldNumber = nextFieldNumber,
                Name = "New Field",
                DataType = DataType.AN,
                MaxLength = 0,
                Encoding = FieldEncoding.ASCII,
                LengthEncoding = LengthEncoding.ASCII,
                Presence = FieldPresence.Optional,
                Description = string.Empty,
                SubFieldsCount = 0,
                OriginalField = new FieldDefinition
                {
                    FieldNumber = nextFieldNumber,
                    Name = "New Field",
                    DataType = DataType.AN,
                    MaxLength = 0,
                    Encoding = FieldEncoding.ASCII,
                    LengthEncoding = LengthEncoding.ASCII,
                    Presence = FieldPresence.Optional,
                    Description = string.Empty,
                    GenerateMethod = GenerationMethod.Static
                }
            };

            _fields.Insert(insertIndex, newField);

            // Clearing a non-empty search leaves refiltering to the text-changed handler; with the
            // box already empty, the filter is rerun here. Either way, the new row must be in
            // _visibleFields before the grid can select it.
            if (!string.IsNullOrEmpty(TxtFieldSearch.Text))
            {
                TxtFieldSearch.Text = string.Empty;
            }
            else
            {
                ApplyFieldFilter();
            }

            FieldsGrid.SelectedItem = newField;
            FieldsGrid.ScrollIntoView(newField, null);
        }

        private void BtnDeleteField_Click(object? sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var field = button.Tag as FieldItem;
                if (field != null)
                {
                    // The row is removed from the full list, then refiltered so that both the grid
                    // and the count update.
                    _fields.Remove(field);
                    ApplyFieldFilter();
                }
            }
        }

        private async void BtnEditSubfields_Click(object? sender, RoutedEventArgs e)
        {
            var field = FieldsGrid.SelectedItem as FieldItem;
            if (field != null)
            {
                // The dialog receives the row, so the row is first given a definition and a
                // non-null subfield list for the dialog to edit.
                if (field.OriginalField == null)
                {
                    field.OriginalField = ToFieldDefinition(field);
                }

                if (field.OriginalField.SubFields == null)
                {
                    field.OriginalField.SubFields = new List<IsoSubField>();
                }

                var editor = new SubFieldEditorWindow(field);
                await editor.ShowDialog(this);

                if (editor.IsSaved)
                {
                    // Only the displayed count is refreshed here. Refiltering rebuilds the visible
                    // rows, so the field is selected again afterwards.
                    field.SubFieldsCount = field.OriginalField.SubFields?.Count ?? 0;
                    ApplyFieldFilter();
                    FieldsGrid.SelectedItem = field;
                }
            }
            else
            {
                await ShowMessage("Info", "Please select a field to edit subfields.");
            }
        }

        /// <summary>
        /// Row values supply the visible columns, while GenerateMethod and SubFields come from the
        /// original definition, defaulting to Static and an empty list. The subfield list is the
        /// same list object, not a copy.
        /// </summary>
        private static FieldDefinition ToFieldDefinition(FieldItem field)
        {
            var original = field.OriginalField;
            return new FieldDefinition
            {
                FieldNumber = field.FieldNumber,
                Name = field.Name,
                DataType = field.DataType,
                MaxLength = field.MaxLength,
                Encoding = field.Encoding,
                LengthEncoding = field.LengthEncoding,
                Presence = field.Presence,
                Description = field.Description,
                GenerateMethod = original?.GenerateMethod ?? GenerationMethod.Static,
                Composition = field.Composition,
                WrapperTag = field.WrapperTag,
                SubFields = original?.SubFields ?? new List<IsoSubField>()
            };
        }

        private List<int> GetDuplicatedFieldNumbers()
        {
            // Returns each field number that appears more than once, sorted ascending. For
            // example, 3, 7, 3, 9, 7 gives [3, 7].
            return _fields
                .GroupBy(field => field.FieldNumber)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .OrderBy(fieldNumber => fieldNumber)
                .ToList();
        }

        /// <summary>
        /// Delete confirmation; true only when the user confirms.
        /// </summary>
        private System.Threading.Tasks.Task<bool> ShowConfirmation(string title, string message)
        {
            return Dialogs.ConfirmAsync(this, title, message);
        }

        private async System.Threading.Tasks.Task ShowMessage(string title, string message)
        {
            // Builds a modal dialog owned by this window and completes when the dialog closes. The
            // OK button is both default and cancel, so Enter and Escape both close the dialog.
            var dialog = new Window
            {
                Title = title,
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 20
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 14
            });

            var okButton = new Button
            {
                Content = "OK",
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Padding = new Avalonia.Thickness(20, 8),
                Background = Avalonia.Media.Brushes.DodgerBlue,
                Foreground = Avalonia.Media.Brushes.White
            };
            okButton.Click += (s, e) => dialog.Close();

            panel.Children.Add(okButton);

            dialog.Content = panel;

            await dialog.ShowDialog(this);
        }
    }
}
