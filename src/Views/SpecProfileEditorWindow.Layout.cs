/*
 * Builds the spec profile editor window in code: a toolbar across the top, a 300-pixel profile
 * list on the left, and three stacked expandable sections (basic information, headers, fields)
 * filling the rest. InitializeLayout creates each control, stores it in a field, registers it by
 * name in one NameScope, and wires its events to the class's click, selection and text-change
 * handlers. The scope is attached to the window and completed only after every registration.
 * Colours come from BindResource, which follows a resource key rather than a fixed brush. Data
 * grid cells are built from templates whose combos and buttons bind by path to properties of each
 * row item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Interactivity;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views
{
    public partial class SpecProfileEditorWindow : Window
    {
        /// <summary>
        /// These are set to null! only to satisfy nullable checks; each one is assigned inside
        /// InitializeLayout, so that method must run before any of these fields is read.
        /// </summary>
        private ListBox SpecListBox = null!;
        private Grid SectionsGrid = null!;
        private Expander ExpBasic = null!;
        private TextBox TxtName = null!;
        private TextBox TxtVersion = null!;
        private TextBox TxtDescription = null!;
        private ComboBox CmbBitmapFormat = null!;
        private ComboBox CmbMtiEncoding = null!;
        private Expander ExpHeaders = null!;
        private DataGrid HeadersGrid = null!;
        private Expander ExpFields = null!;
        private TextBlock TxtFieldCount = null!;
        private TextBox TxtFieldSearch = null!;
        private DataGrid FieldsGrid = null!;

        private void InitializeLayout()
        {
            // One scope collects every named control in the window; every Register call below must
            // happen before the Complete call at the end of this method.
            var nameScope = new NameScope();

            // This avares URI only resolves if the icon is built into the GalmeVik assembly as an
            // Avalonia resource. AssetLoader.Open throws when the asset is missing, which stops
            // the window from being constructed.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GalmeVik/Assets/app.ico")));
            Title = "ISO8583 Spec Profile Editor";
            Width = 1400;
            Height = 800;
            MinWidth = 1000;
            MinHeight = 620;
            // The window background follows the "Bg" resource rather than a fixed colour, as do
            // the other BindResource calls below.
            BindResource(this, BackgroundProperty, "Bg");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = true;
            // The window opens maximized, so the 1400 by 800 size and the minimums only matter
            // once it leaves the maximized state.
            WindowState = WindowState.Maximized;

            var root = new DockPanel();
            Content = root;

            // Toolbar
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // Buttons appear left to right in the order they are added, with the divider
            // separating the navigation actions from Save and Delete.
            toolbar.Children.Add(CreateToolbarButton("New Spec", BtnNew_Click));
            toolbar.Children.Add(CreateToolbarButton("Duplicate", BtnDuplicate_Click));
            toolbar.Children.Add(CreateToolbarButton("Refresh", BtnRefresh_Click));
            var divider = new Border();
            divider.Classes.Add("tbdivider");
            toolbar.Children.Add(divider);
            // Only Save gets a heavier weight; Delete passes null, so CreateFilledButton leaves
            // its font weight at the default.
            toolbar.Children.Add(CreateFilledButton("Save", "PrimaryFill", BtnSave_Click, FontWeight.Medium));
            toolbar.Children.Add(CreateFilledButton("Delete", "DangerFill", BtnDelete_Click, null));

            var toolbarBorder = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12, 16, 12),
                Child = toolbar
            };
            // Docking the toolbar to the top leaves the remaining space for mainGrid, which is
            // added last without a dock and so fills it.
            DockPanel.SetDock(toolbarBorder, Dock.Top);
            BindResource(toolbarBorder, Border.BackgroundProperty, "Surface");
            BindResource(toolbarBorder, Border.BorderBrushProperty, "Border");
            root.Children.Add(toolbarBorder);

            // The first column stays at 300 pixels for the profile list, and the star column gives
            // all remaining width to the sections.
            var mainGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(300, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            root.Children.Add(mainGrid);

            // Spec list
            var listPanel = new DockPanel();
            var listTitle = new TextBlock
            {
                Text = "Spec Profiles",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(16)
            };
            DockPanel.SetDock(listTitle, Dock.Top);
            BindResource(listTitle, TextBlock.ForegroundProperty, "TextStrong");
            BindResource(listTitle, TextBlock.BackgroundProperty, "Bg");
            listPanel.Children.Add(listTitle);

            // The item template renders each SpecProfile as name, version and description; picking
            // an item raises SpecListBox_SelectionChanged.
            SpecListBox = new ListBox { Name = "SpecListBox", ItemTemplate = CreateSpecListItemTemplate() };
            nameScope.Register("SpecListBox", SpecListBox);
            SpecListBox.SelectionChanged += SpecListBox_SelectionChanged;
            BindResource(SpecListBox, BackgroundProperty, "Surface");
            listPanel.Children.Add(SpecListBox);

            // Only the right edge gets a border, which draws the line between the list and the
            // sections.
            var listBorder = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = listPanel };
            Grid.SetColumn(listBorder, 0);
            BindResource(listBorder, Border.BackgroundProperty, "Surface");
            BindResource(listBorder, Border.BorderBrushProperty, "Border");
            mainGrid.Children.Add(listBorder);

            // Sections
            SectionsGrid = new Grid
            {
                Name = "SectionsGrid",
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                },
                RowSpacing = 12
            };
            Grid.SetColumn(SectionsGrid, 1);
            nameScope.Register("SectionsGrid", SectionsGrid);
            mainGrid.Children.Add(SectionsGrid);

            // Basic information
            ExpBasic = CreateSection("ExpBasic", nameScope);
            var basicHeader = new TextBlock { Text = "Basic Information", FontSize = 16, FontWeight = FontWeight.SemiBold };
            BindResource(basicHeader, TextBlock.ForegroundProperty, "TextStrong");
            ExpBasic.Header = basicHeader;

            var basicPanel = new StackPanel { Spacing = 16 };
            ExpBasic.Content = basicPanel;

            var nameVersionGrid = CreateTwoColumnGrid();
            TxtName = CreateInput("TxtName", "Spec name", nameScope);
            // The numbers 0 and 1 place name and version side by side in the two star columns of
            // nameVersionGrid.
            nameVersionGrid.Children.Add(CreateLabeledField("Name *", TxtName, 0));
            TxtVersion = CreateInput("TxtVersion", "e.g., ISO1987", nameScope);
            nameVersionGrid.Children.Add(CreateLabeledField("Version *", TxtVersion, 1));
            basicPanel.Children.Add(nameVersionGrid);

            TxtDescription = CreateInput("TxtDescription", "Description", nameScope);
            // Passing null sets no grid column, since this field sits directly in the stack panel
            // and takes its full width.
            basicPanel.Children.Add(CreateLabeledField("Description", TxtDescription, null));

            var formatGrid = CreateTwoColumnGrid();
            // Items are added in this order, so their indexes are 0 for HEX, 1 for BINARY and 2 for
            // ASCII. Anything that selects by index depends on this order.
            CmbBitmapFormat = CreateCombo("CmbBitmapFormat", nameScope, "HEX", "BINARY", "ASCII");
            formatGrid.Children.Add(CreateLabeledField("Bitmap Format", CmbBitmapFormat, 0));
            // With this order the indexes are 0 for ASCII, 1 for EBCDIC and 2 for BINARY.
            CmbMtiEncoding = CreateCombo("CmbMtiEncoding", nameScope, "ASCII", "EBCDIC", "BINARY");
            formatGrid.Children.Add(CreateLabeledField("MTI Encoding", CmbMtiEncoding, 1));
            basicPanel.Children.Add(formatGrid);

            // Row 0 of SectionsGrid is one of the Auto rows, so the basic section takes only the
            // height it needs.
            SectionsGrid.Children.Add(CreateSectionBorder(ExpBasic, 0));

            // Headers
            ExpHeaders = CreateSection("ExpHeaders", nameScope);
            var headersHeader = CreateSectionHeaderGrid();
            var headersTitle = new TextBlock
            {
                Text = "Headers",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(headersTitle, TextBlock.ForegroundProperty, "TextStrong");
            headersHeader.Children.Add(headersTitle);
            var btnAddHeader = CreateSectionButton("Add Header", BtnAddHeader_Click);
            // Column 1 of the header grid is the Auto column, so the button sits at the right
            // while the title takes the star column.
            Grid.SetColumn(btnAddHeader, 1);
            headersHeader.Children.Add(btnAddHeader);
            ExpHeaders.Header = headersHeader;

            // Rows are 42 pixels tall, and the 160-pixel cap lets only a few headers show before
            // the grid's vertical scroll bar appears.
            HeadersGrid = CreateDataGrid("HeadersGrid", 42, nameScope);
            HeadersGrid.MaxHeight = 160;
            // The text columns bind to each row's Name and Length; encoding and actions need
            // controls, so they use cell templates.
            HeadersGrid.Columns.Add(CreateTextColumn("Name", "Name", new DataGridLength(1, DataGridLengthUnitType.Star)));
            HeadersGrid.Columns.Add(CreateTemplateColumn("Encoding", 120, CreateHeaderEncodingTemplate()));
            HeadersGrid.Columns.Add(CreateTextColumn("Length", "Length", new DataGridLength(100)));
            HeadersGrid.Columns.Add(CreateTemplateColumn("Actions", 100, CreateHeaderActionsTemplate()));
            // A DockPanel with a single undocked child lets the grid fill the expander's content
            // area.
            var headersContent = new DockPanel();
            headersContent.Children.Add(HeadersGrid);
            ExpHeaders.Content = headersContent;

            SectionsGrid.Children.Add(CreateSectionBorder(ExpHeaders, 1));

            // Fields
            ExpFields = CreateSection("ExpFields", nameScope);
            var fieldsHeader = CreateSectionHeaderGrid();
            var fieldsTitlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            var fieldsTitle = new TextBlock
            {
                Text = "Fields",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(fieldsTitle, TextBlock.ForegroundProperty, "TextStrong");
            fieldsTitlePanel.Children.Add(fieldsTitle);
            // The count starts empty and is registered by name so it can be filled in once fields
            // are loaded.
            TxtFieldCount = new TextBlock
            {
                Name = "TxtFieldCount",
                Text = "",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("TxtFieldCount", TxtFieldCount);
            BindResource(TxtFieldCount, TextBlock.ForegroundProperty, "Muted");
            fieldsTitlePanel.Children.Add(TxtFieldCount);
            fieldsHeader.Children.Add(fieldsTitlePanel);

            var fieldsButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            Grid.SetColumn(fieldsButtons, 1);
            fieldsButtons.Children.Add(CreateSectionButton("Add Field", BtnAddField_Click));
            fieldsButtons.Children.Add(CreateSectionButton("Edit Subfields", BtnEditSubfields_Click));
            fieldsHeader.Children.Add(fieldsButtons);
            ExpFields.Header = fieldsHeader;

            var fieldsContent = new DockPanel();
            TxtFieldSearch = new TextBox
            {
                Name = "TxtFieldSearch",
                PlaceholderText = "Filter fields by number or name...",
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(6),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6)
            };
            nameScope.Register("TxtFieldSearch", TxtFieldSearch);
            // Docked to the top, the filter box stays above the fields grid, which then fills the
            // rest of the panel.
            DockPanel.SetDock(TxtFieldSearch, Dock.Top);
            BindResource(TxtFieldSearch, BorderBrushProperty, "InputBorder");
            // Every edit to the filter text raises TxtFieldSearch_TextChanged.
            TxtFieldSearch.TextChanged += TxtFieldSearch_TextChanged;
            fieldsContent.Children.Add(TxtFieldSearch);

            // Field rows are 48 pixels tall, taller than header rows, leaving room for the
            // composition cell's combo and the line beneath it.
            FieldsGrid = CreateDataGrid("FieldsGrid", 48, nameScope);
            FieldsGrid.Columns.Add(CreateTextColumn("Field #", "FieldNumber", new DataGridLength(70)));
            var nameColumn = CreateTextColumn("Name", "Name", new DataGridLength(1, DataGridLengthUnitType.Star));
            // The name column takes the leftover width as a star column but never shrinks below
            // 180 pixels.
            nameColumn.MinWidth = 180;
            FieldsGrid.Columns.Add(nameColumn);
            FieldsGrid.Columns.Add(CreateTemplateColumn("Type", 90, CreateFieldTypeTemplate()));
            FieldsGrid.Columns.Add(CreateTextColumn("Max Len", "MaxLength", new DataGridLength(75)));
            FieldsGrid.Columns.Add(CreateTemplateColumn("Encoding", 105, CreateFieldEncodingTemplate()));
            FieldsGrid.Columns.Add(CreateTemplateColumn("Len Enc", 105, CreateLengthEncodingTemplate()));
            FieldsGrid.Columns.Add(CreateTemplateColumn("Presence", 110, CreatePresenceTemplate()));
            var subsColumn = CreateTextColumn("Subs", "SubFieldsCount", new DataGridLength(60));
            // The subfield count is shown but cannot be edited in the grid.
            subsColumn.IsReadOnly = true;
            FieldsGrid.Columns.Add(subsColumn);
            var compositionHeader = new TextBlock { Text = "Composition" };
            ToolTip.SetTip(compositionHeader, "How a field's subfields are combined: Tlv for BER-TLV, Fixed for a positional layout, NestedTlv with a wrapper tag for tags inside tags, TokenBuffer for a counted buffer. Auto keeps the old guess from encoding and name - the line under each dropdown shows what that works out to.");
            // This column is built directly instead of through CreateTemplateColumn because its
            // header is a TextBlock carrying a tooltip, and the helper only accepts a string
            // header.
            FieldsGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = compositionHeader,
                Width = new DataGridLength(155),
                CellTemplate = CreateCompositionTemplate()
            });
            FieldsGrid.Columns.Add(CreateTextColumn("Wrapper", "WrapperTag", new DataGridLength(85)));
            FieldsGrid.Columns.Add(CreateTemplateColumn("Actions", 90, CreateFieldActionsTemplate()));
            fieldsContent.Children.Add(FieldsGrid);
            ExpFields.Content = fieldsContent;

            // The fields section goes in row 2, the star row, so it grows and shrinks with the
            // window.
            SectionsGrid.Children.Add(CreateSectionBorder(ExpFields, 2));

            // Attaching the scope to the window is what lets the registered names be looked up
            // from it; after Complete no more names can be registered.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable looks the key up from the target's place in the tree and emits
            // again whenever the resource changes, and binding to it keeps the property in step
            // with those changes.
            target.Bind(property, target.GetResourceObservable(key));
        }

        private static Button CreateToolbarButton(string text, EventHandler<RoutedEventArgs> handler)
        {
            // Toolbar buttons share one muted look, with background and text colour both taken
            // from resources.
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(16, 8, 16, 8),
                CornerRadius = new CornerRadius(6),
                FontSize = 14
            };
            button.Click += handler;
            BindResource(button, BackgroundProperty, "BgMuted");
            BindResource(button, ForegroundProperty, "Slate");
            return button;
        }

        /// <summary>
        /// fillKey names the background resource, for example "PrimaryFill" for Save or
        /// "DangerFill" for Delete, while the text stays white whatever that fill is.
        /// </summary>
        private static Button CreateFilledButton(string text, string fillKey, EventHandler<RoutedEventArgs> handler, FontWeight? weight)
        {
            var button = new Button
            {
                Content = text,
                Foreground = Brushes.White,
                Padding = new Thickness(16, 8, 16, 8),
                CornerRadius = new CornerRadius(6),
                FontSize = 14
            };
            // A null weight leaves the button's font weight as it is.
            if (weight.HasValue)
            {
                button.FontWeight = weight.Value;
            }
            button.Click += handler;
            BindResource(button, BackgroundProperty, fillKey);
            return button;
        }

        /// <summary>
        /// Section buttons use the same colours as toolbar buttons but are smaller, with 12-by-6
        /// padding and 13-point text.
        /// </summary>
        private static Button CreateSectionButton(string text, EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(6),
                FontSize = 13
            };
            button.Click += handler;
            BindResource(button, BackgroundProperty, "BgMuted");
            BindResource(button, ForegroundProperty, "Slate");
            return button;
        }

        /// <summary>
        /// Unlike most of these helpers it is not static, because it subscribes the instance
        /// handler Section_Toggled.
        /// </summary>
        private Expander CreateSection(string name, NameScope nameScope)
        {
            var expander = new Expander
            {
                Name = name,
                IsExpanded = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(20, 0, 20, 16)
            };
            nameScope.Register(name, expander);
            // Expanding and collapsing both raise the same handler, which therefore cannot tell
            // which way the section moved from the subscription alone.
            expander.Expanded += Section_Toggled;
            expander.Collapsed += Section_Toggled;
            return expander;
        }

        /// <summary>
        /// The row number places the section in SectionsGrid, where rows 0 and 1 size to content
        /// and row 2 takes the rest.
        /// </summary>
        private static Border CreateSectionBorder(Control child, int row)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = child
            };
            Grid.SetRow(border, row);
            BindResource(border, Border.BackgroundProperty, "Surface");
            BindResource(border, Border.BorderBrushProperty, "Border");
            return border;
        }

        /// <summary>
        /// The title goes in the star column and any buttons in the Auto column at the right; the
        /// 420-pixel minimum keeps the two from crowding together.
        /// </summary>
        private static Grid CreateSectionHeaderGrid()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                MinWidth = 420
            };
        }

        /// <summary>
        /// Two equal star columns split the width evenly, with 16 pixels between them.
        /// </summary>
        private static Grid CreateTwoColumnGrid()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = 16
            };
        }

        /// <summary>
        /// When column is null no grid column is set, so the panel can also be placed outside a
        /// grid.
        /// </summary>
        private static StackPanel CreateLabeledField(string label, Control input, int? column)
        {
            var panel = new StackPanel { Spacing = 6 };
            if (column.HasValue)
            {
                Grid.SetColumn(panel, column.Value);
            }
            var text = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Medium };
            BindResource(text, TextBlock.ForegroundProperty, "Slate");
            panel.Children.Add(text);
            panel.Children.Add(input);
            return panel;
        }

        /// <summary>
        /// The watermark shows only while the box is empty; the control is also registered by name
        /// in the window's scope.
        /// </summary>
        private static TextBox CreateInput(string name, string watermark, NameScope nameScope)
        {
            var textBox = new TextBox
            {
                Name = name,
                Watermark = watermark,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register(name, textBox);
            return textBox;
        }

        /// <summary>
        /// Items are added in the order given, so each string's position in the list is its index
        /// in the combo.
        /// </summary>
        private static ComboBox CreateCombo(string name, NameScope nameScope, params string[] items)
        {
            var comboBox = new ComboBox
            {
                Name = name,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6)
            };
            nameScope.Register(name, comboBox);
            foreach (var item in items)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = item });
            }
            return comboBox;
        }

        /// <summary>
        /// With AutoGenerateColumns off, the grid shows only the columns added explicitly after it
        /// is created.
        /// </summary>
        private static DataGrid CreateDataGrid(string name, double rowHeight, NameScope nameScope)
        {
            var grid = new DataGrid
            {
                Name = name,
                AutoGenerateColumns = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeight = rowHeight,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };
            nameScope.Register(name, grid);
            return grid;
        }

        /// <summary>
        /// The path names a property on each row item, for example "FieldNumber" or "MaxLength".
        /// </summary>
        private static DataGridTextColumn CreateTextColumn(string header, string path, DataGridLength width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = width
            };
        }

        /// <summary>
        /// The width is a fixed pixel size, unlike CreateTextColumn, which takes a full
        /// DataGridLength and so can also use star widths.
        /// </summary>
        private static DataGridTemplateColumn CreateTemplateColumn(string header, double width, IDataTemplate cellTemplate)
        {
            return new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(width),
                CellTemplate = cellTemplate
            };
        }

        /// <summary>
        /// Name over version and description, as each profile shows in the spec list.
        /// </summary>
        private static IDataTemplate CreateSpecListItemTemplate()
        {
            // Both lambda arguments are ignored; the bindings resolve against each SpecProfile
            // item set as the panel's data context.
            return new FuncDataTemplate<SpecProfile>((_, _) =>
            {
                var panel = new StackPanel { Spacing = 2, Margin = new Thickness(4, 2, 4, 2) };
                var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                BindResource(name, TextBlock.ForegroundProperty, "TextStrong");
                var version = new TextBlock { FontSize = 12 };
                version.Bind(TextBlock.TextProperty, new Binding("Version"));
                BindResource(version, TextBlock.ForegroundProperty, "Muted");
                // Long descriptions are cut with an ellipsis so each list entry keeps to one line
                // of description.
                var description = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                BindResource(description, TextBlock.ForegroundProperty, "Muted");
                panel.Children.Add(name);
                panel.Children.Add(version);
                panel.Children.Add(description);
                return panel;
            });
        }

        private static IDataTemplate CreateHeaderEncodingTemplate()
        {
            // Header rows get a combo listing the row's FieldEncodingOptions, with its selection
            // written to the row's Encoding.
            return new FuncDataTemplate<HeaderItem>((_, _) => CreateCellCombo("FieldEncodingOptions", "Encoding"));
        }

        /// <summary>
        /// It is not static because the button is wired to the instance handler
        /// BtnDeleteHeader_Click.
        /// </summary>
        private IDataTemplate CreateHeaderActionsTemplate()
        {
            return new FuncDataTemplate<HeaderItem>((_, _) => CreateDeleteButton(BtnDeleteHeader_Click));
        }

        private static IDataTemplate CreateFieldTypeTemplate()
        {
            // Each template pairs an options list with the row property it selects, such as
            // DataTypeOptions with DataType.
            return new FuncDataTemplate<FieldItem>((_, _) => CreateCellCombo("DataTypeOptions", "DataType"));
        }

        private static IDataTemplate CreateFieldEncodingTemplate()
        {
            return new FuncDataTemplate<FieldItem>((_, _) => CreateCellCombo("FieldEncodingOptions", "Encoding"));
        }

        private static IDataTemplate CreateLengthEncodingTemplate()
        {
            return new FuncDataTemplate<FieldItem>((_, _) => CreateCellCombo("LengthEncodingOptions", "LengthEncoding"));
        }

        private static IDataTemplate CreatePresenceTemplate()
        {
            return new FuncDataTemplate<FieldItem>((_, _) => CreateCellCombo("FieldPresenceOptions", "Presence"));
        }

        /// <summary>
        /// The composition combo, with a line under it saying what Auto resolves to; the line is
        /// hidden while CompositionResolved is empty.
        /// </summary>
        private static IDataTemplate CreateCompositionTemplate()
        {
            return new FuncDataTemplate<FieldItem>((_, _) =>
            {
                var panel = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(CreateCellCombo("CompositionOptions", "Composition"));
                var resolved = new TextBlock { FontSize = 10, Margin = new Thickness(4, 0, 0, 0) };
                // The format prefixes the resolved value, so a row whose CompositionResolved is
                // "Tlv" shows "resolves to Tlv".
                resolved.Bind(TextBlock.TextProperty, new Binding("CompositionResolved") { StringFormat = "resolves to {0}" });
                // IsNotNullOrEmpty turns a null or empty CompositionResolved into false, which
                // hides the line.
                resolved.Bind(IsVisibleProperty, new Binding("CompositionResolved") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
                BindResource(resolved, TextBlock.ForegroundProperty, "Muted");
                panel.Children.Add(resolved);
                return panel;
            });
        }

        /// <summary>
        /// It is not static because the button is wired to the instance handler
        /// BtnDeleteField_Click.
        /// </summary>
        private IDataTemplate CreateFieldActionsTemplate()
        {
            return new FuncDataTemplate<FieldItem>((_, _) => CreateDeleteButton(BtnDeleteField_Click));
        }

        /// <summary>
        /// A combo over the row's options list, with the selection written back to the row.
        /// </summary>
        private static ComboBox CreateCellCombo(string optionsPath, string selectedPath)
        {
            var comboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The options come from a property on the row item, so each row supplies its own list
            // to choose from.
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(optionsPath));
            // Two-way mode writes the user's choice back to the row property, and a change to that
            // property updates the combo.
            comboBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            return comboBox;
        }

        /// <summary>
        /// The button carries its row in Tag, which is how the delete handlers find what to remove.
        /// </summary>
        private static Button CreateDeleteButton(EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button
            {
                Content = "Delete",
                Foreground = Brushes.White,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The "." path binds Tag to the cell's data context itself, which is the row item, not
            // one of its properties.
            button.Bind(TagProperty, new Binding("."));
            button.Click += handler;
            // The delete button always uses the "DangerFill" background with white text, matching
            // the toolbar's Delete.
            BindResource(button, BackgroundProperty, "DangerFill");
            return button;
        }
    }
}
