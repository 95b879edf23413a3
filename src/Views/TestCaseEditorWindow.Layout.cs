/*
 * Builds the test case editor window's layout in code. A header holds the title and card, suite
 * and name inputs, a footer holds the action buttons, and a searchable field grid fills the rest.
 * Controls kept in fields are registered by name in a name scope, which is attached to the window
 * and completed only after the whole tree exists. Colours are bound to resource keys through
 * WithResource instead of being set once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using System;

// Window for editing a structured ISO8583 test case definition.

namespace GalmeVik.Views
{
    public partial class TestCaseEditorWindow : Window
    {
        /// <summary>
        /// These hold null! until InitializeComponent assigns them, so nothing may touch them
        /// before it runs.
        /// </summary>
        private TextBlock TxtEditorTitle = null!;
        private ComboBox CmbCardData = null!;
        private ComboBox CmbTestSuites = null!;
        private TextBox TxtTestCaseName = null!;
        private CheckBox ChkValidate = null!;
        private Button BtnExpected = null!;
        private Button BtnResponse = null!;
        private Button BtnReversal = null!;
        private Button BtnDelete = null!;
        private Button BtnDuplicate = null!;
        private Button BtnSave = null!;
        private TextBox TxtSearch = null!;
        private DataGrid FieldsDataGrid = null!;

        /// <summary>
        /// The DockPanel fills its remaining space with its last child, so fieldsCard must be added
        /// after header and footer.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GalmeVik/Assets/app.ico")));
            Title = "Test Case Editor";
            Width = 1400;
            Height = 700;
            WithResource(this, BackgroundProperty, "Bg");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = true;
            WindowState = WindowState.Maximized;

            var rowStyle = new Style(x => x.OfType<DataGridRow>());
            rowStyle.Setters.Add(new Setter(Visual.OpacityProperty, new Binding("RowOpacity")));
            Styles.Add(rowStyle);

            var root = new DockPanel();
            Content = root;

            // Header
            TxtEditorTitle = new TextBlock
            {
                Name = "TxtEditorTitle",
                Text = "ISO8583 Test Case Editor",
                FontSize = 20,
                FontWeight = FontWeight.SemiBold
            };
            nameScope.Register("TxtEditorTitle", TxtEditorTitle);
            WithResource(TxtEditorTitle, TextBlock.ForegroundProperty, "TextStrong");

            var subtitle = new TextBlock
            {
                Text = "Configure ISO8583 message fields and data elements (a field with subfields shows its calculated value - edit its parts with Subfields)",
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0)
            };
            WithResource(subtitle, TextBlock.ForegroundProperty, "Muted");

            var titlePanel = new StackPanel();
            titlePanel.Children.Add(TxtEditorTitle);
            titlePanel.Children.Add(subtitle);

            CmbCardData = new ComboBox
            {
                Name = "CmbCardData",
                PlaceholderText = "Select Card Data",
                Width = 200,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register("CmbCardData", CmbCardData);
            CmbCardData.SelectionChanged += OnCardDataSelectionChanged;
            WithResource(CmbCardData, BorderBrushProperty, "InputBorder");

            CmbTestSuites = new ComboBox
            {
                Name = "CmbTestSuites",
                PlaceholderText = "Select suite",
                Width = 200,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register("CmbTestSuites", CmbTestSuites);
            WithResource(CmbTestSuites, BorderBrushProperty, "InputBorder");

            TxtTestCaseName = new TextBox
            {
                Name = "TxtTestCaseName",
                Watermark = "Enter name",
                Width = 200,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register("TxtTestCaseName", TxtTestCaseName);
            WithResource(TxtTestCaseName, BorderBrushProperty, "InputBorder");

            var headerInputs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 16
            };
            headerInputs.Children.Add(CreateLabelled("Card Data:", CmbCardData));
            headerInputs.Children.Add(CreateLabelled("Test Case Suite:", CmbTestSuites));
            headerInputs.Children.Add(CreateLabelled("Test Case Name:", TxtTestCaseName));

            var headerGrid = new Grid();
            headerGrid.Children.Add(titlePanel);
            headerGrid.Children.Add(headerInputs);

            var header = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 16, 24, 16),
                Child = headerGrid
            };
            DockPanel.SetDock(header, Dock.Top);
            WithResource(header, Border.BackgroundProperty, "Surface");
            WithResource(header, Border.BorderBrushProperty, "Border");
            root.Children.Add(header);

            // Footer
            var btnClearAll = CreateSecondaryButton("Clear All", new Thickness(16, 10, 16, 10), 14);
            btnClearAll.Click += BtnClearAll_Click;
            var btnImportHex = CreateSecondaryButton("Import from Hex", new Thickness(16, 10, 16, 10), 14);
            btnImportHex.Click += BtnImportHex_Click;

            var leftActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            leftActions.Children.Add(btnClearAll);
            leftActions.Children.Add(btnImportHex);

            ChkValidate = new CheckBox
            {
                Name = "ChkValidate",
                Content = "Validate",
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ChkValidate", ChkValidate);
            ChkValidate.Classes.Add("tip-above");
            ChkValidate.IsCheckedChanged += ChkValidate_Changed;
            WithResource(ChkValidate, ForegroundProperty, "Slate");
            ToolTip.SetTip(ChkValidate, "Off: this test case still runs and still sends, but its reply is not judged in a suite run");

            BtnExpected = CreateSecondaryButton("Expected...", new Thickness(24, 10, 24, 10), 14);
            BtnExpected.Name = "BtnExpected";
            nameScope.Register("BtnExpected", BtnExpected);
            BtnExpected.Classes.Add("tip-above");
            BtnExpected.Click += BtnExpected_Click;
            BtnExpected.MinWidth = 100;
            ToolTip.SetTip(BtnExpected, "Rules the reply must satisfy for this test case to pass in a suite run");

            BtnResponse = CreateSecondaryButton("Response...", new Thickness(24, 10, 24, 10), 14);
            BtnResponse.Name = "BtnResponse";
            nameScope.Register("BtnResponse", BtnResponse);
            BtnResponse.Classes.Add("tip-above");
            BtnResponse.Click += BtnResponse_Click;
            BtnResponse.MinWidth = 100;
            ToolTip.SetTip(BtnResponse, "Define the reply this test case sends when it answers an incoming request");

            BtnReversal = CreateSecondaryButton("Reversal...", new Thickness(24, 10, 24, 10), 14);
            BtnReversal.Name = "BtnReversal";
            nameScope.Register("BtnReversal", BtnReversal);
            BtnReversal.Classes.Add("tip-above");
            BtnReversal.Click += BtnReversal_Click;
            BtnReversal.MinWidth = 100;
            ToolTip.SetTip(BtnReversal, "Define the reversal this test case sends once its request has been answered");

            BtnDelete = new Button
            {
                Name = "BtnDelete",
                Content = "Delete",
                IsVisible = false,
                Foreground = Brushes.White,
                Padding = new Thickness(24, 10, 24, 10),
                CornerRadius = new CornerRadius(6),
                FontSize = 14,
                MinWidth = 100
            };
            nameScope.Register("BtnDelete", BtnDelete);
            BtnDelete.Click += BtnDelete_Click;
            WithResource(BtnDelete, BackgroundProperty, "DangerFill");

            BtnDuplicate = CreateSecondaryButton("Duplicate", new Thickness(24, 10, 24, 10), 14);
            BtnDuplicate.Name = "BtnDuplicate";
            nameScope.Register("BtnDuplicate", BtnDuplicate);
            BtnDuplicate.Click += BtnDuplicate_Click;
            BtnDuplicate.IsVisible = false;
            BtnDuplicate.MinWidth = 110;

            var btnCancel = CreateSecondaryButton("Cancel", new Thickness(24, 10, 24, 10), 14);
            btnCancel.Click += BtnCancel_Click;
            btnCancel.MinWidth = 100;

            BtnSave = new Button
            {
                Name = "BtnSave",
                Content = "Save Test Case",
                Foreground = Brushes.White,
                Padding = new Thickness(24, 10, 24, 10),
                CornerRadius = new CornerRadius(6),
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                MinWidth = 140
            };
            nameScope.Register("BtnSave", BtnSave);
            BtnSave.Click += BtnSave_Click;
            WithResource(BtnSave, BackgroundProperty, "PrimaryFill");

            var rightActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 12
            };
            rightActions.Children.Add(ChkValidate);
            rightActions.Children.Add(BtnExpected);
            rightActions.Children.Add(BtnResponse);
            rightActions.Children.Add(BtnReversal);
            rightActions.Children.Add(BtnDelete);
            rightActions.Children.Add(BtnDuplicate);
            rightActions.Children.Add(btnCancel);
            rightActions.Children.Add(BtnSave);

            var footerGrid = new Grid();
            footerGrid.Children.Add(leftActions);
            footerGrid.Children.Add(rightActions);

            var footer = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 16, 24, 16),
                Child = footerGrid
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            WithResource(footer, Border.BackgroundProperty, "Surface");
            WithResource(footer, Border.BorderBrushProperty, "Border");
            root.Children.Add(footer);

            // Fields area
            TxtSearch = new TextBox
            {
                Name = "TxtSearch",
                PlaceholderText = "Search fields by ID or name...",
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register("TxtSearch", TxtSearch);
            Grid.SetColumn(TxtSearch, 0);
            WithResource(TxtSearch, BorderBrushProperty, "InputBorder");
            TxtSearch.TextChanged += TxtSearch_TextChanged;

            var btnSelectAll = CreateSecondaryButton("Select All", new Thickness(12, 8, 12, 8), 13);
            btnSelectAll.Click += BtnSelectAll_Click;
            var btnDeselectAll = CreateSecondaryButton("Deselect All", new Thickness(12, 8, 12, 8), 13);
            btnDeselectAll.Click += BtnDeselectAll_Click;

            var selectionActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(selectionActions, 1);
            selectionActions.Children.Add(btnSelectAll);
            selectionActions.Children.Add(btnDeselectAll);

            var searchGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            searchGrid.Children.Add(TxtSearch);
            searchGrid.Children.Add(selectionActions);

            var searchBar = new Border
            {
                Padding = new Thickness(16),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = searchGrid
            };
            DockPanel.SetDock(searchBar, Dock.Top);
            WithResource(searchBar, Border.BorderBrushProperty, "Border");

            FieldsDataGrid = new DataGrid
            {
                Name = "FieldsDataGrid",
                AutoGenerateColumns = false,
                IsReadOnly = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                BorderThickness = new Thickness(0),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeight = 40
            };
            nameScope.Register("FieldsDataGrid", FieldsDataGrid);
            WithResource(FieldsDataGrid, BackgroundProperty, "Surface");

            FieldsDataGrid.Columns.Add(CreateColumn("Enable", new DataGridLength(70), BuildAllowDeCell));
            FieldsDataGrid.Columns.Add(CreateColumn("ID", new DataGridLength(60), BuildFieldNumberCell));
            FieldsDataGrid.Columns.Add(CreateColumn("Field Name", new DataGridLength(280), BuildDisplayNameCell));
            FieldsDataGrid.Columns.Add(CreateColumn("Type", new DataGridLength(90), BuildDataTypeCell));
            FieldsDataGrid.Columns.Add(CreateColumn("Len", new DataGridLength(80), BuildMaxLengthCell));
            FieldsDataGrid.Columns.Add(CreateColumn("GenerateMethod", new DataGridLength(170), BuildGenerationCell));
            var valueColumn = CreateColumn("Value", new DataGridLength(1, DataGridLengthUnitType.Star), BuildValueCell);
            valueColumn.MinWidth = 120;
            FieldsDataGrid.Columns.Add(valueColumn);
            FieldsDataGrid.Columns.Add(CreateColumn("Subfields", new DataGridLength(120), BuildSubfieldsButton));
            FieldsDataGrid.Columns.Add(CreateColumn("Description", new DataGridLength(300), BuildDescriptionCell));

            var fieldsPanel = new DockPanel();
            fieldsPanel.Children.Add(searchBar);
            fieldsPanel.Children.Add(FieldsDataGrid);

            var fieldsCard = new Border
            {
                Margin = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = fieldsPanel
            };
            WithResource(fieldsCard, Border.BackgroundProperty, "Surface");
            WithResource(fieldsCard, Border.BorderBrushProperty, "Border");
            root.Children.Add(fieldsCard);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
        {
            // Binding to the resource observable lets the property follow later changes to the
            // resource under key.
            control.Bind(property, control.GetResourceObservable(key));
            return control;
        }

        private static StackPanel CreateLabelled(string label, Control input)
        {
            var text = new TextBlock
            {
                Text = label,
                FontSize = 12
            };
            WithResource(text, TextBlock.ForegroundProperty, "Muted");

            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(text);
            panel.Children.Add(input);
            return panel;
        }

        private static Button CreateSecondaryButton(string content, Thickness padding, double fontSize)
        {
            var button = new Button
            {
                Content = content,
                Padding = padding,
                CornerRadius = new CornerRadius(6),
                FontSize = fontSize
            };
            WithResource(button, BackgroundProperty, "BgMuted");
            WithResource(button, ForegroundProperty, "Slate");
            return button;
        }

        private static DataGridTemplateColumn CreateColumn(string header, DataGridLength width, Func<Control> buildCell)
        {
            // The template ignores the row item and calls buildCell for every cell it creates, so
            // each cell gets its own control.
            return new DataGridTemplateColumn
            {
                Header = header,
                Width = width,
                CellTemplate = new FuncDataTemplate<object>((_, _) => buildCell())
            };
        }
    }
}
