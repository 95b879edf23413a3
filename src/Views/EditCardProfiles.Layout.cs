/*
 * Builds the card-profile editor window in code. A header holds the New, Delete and Save buttons.
 * A searchable, read-only profile grid sits on the left, and a scrolling details pane on the right
 * holds the card data, security data and key selectors. InitializeComponent creates each control,
 * stores the ones the window works with in the fields, wires their events to the window's handlers
 * and registers them by name. Small static factories give inputs, labels, hints, buttons and cards
 * a shared look, and bind their colours to resource keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls.Selection;
using Avalonia.Input.Platform;

namespace GalmeVik.Views;

public partial class EditCardProfiles : Window
{

    /// <summary>
    /// These fields are assigned once, by InitializeComponent, so they are non-null only after it
    /// has run; the null! initialisers only silence nullable warnings.
    /// </summary>
    private TextBox TxtSearch = null!;
    private DataGrid ProfilesDataGrid = null!;
    private TextBox TxtName = null!;
    private TextBox TxtDescription = null!;
    private TextBox TxtPan = null!;
    private TextBox TxtExpiry = null!;
    private TextBox TxtServiceCode = null!;
    private TextBox TxtPanSeqNo = null!;
    private TextBox TxtPin = null!;
    private TextBox TxtPvki = null!;
    private TextBox TxtTrack2 = null!;
    private TextBlock TxtTrack2Hint = null!;
    private ComboBox CmbArpcMethod = null!;
    private StackPanel CsuPanel = null!;
    private TextBox TxtCsu = null!;
    private TextBlock TxtArpcHint = null!;
    private TextBox TxtCvv = null!;
    private TextBox TxtCvv2 = null!;
    private TextBox TxtICvv = null!;
    private TextBox TxtPinBlock = null!;
    private TextBox TxtPvv = null!;
    private TextBlock TxtPvvSource = null!;
    private ComboBox CmbZmkKey = null!;
    private ComboBox CmbZpkKey = null!;
    private ComboBox CmbAcKey = null!;
    private ComboBox CmbSmiKey = null!;
    private ComboBox CmbSmcKey = null!;
    private ComboBox CmbPvkKey = null!;
    private ComboBox CmbCvkKey = null!;


    /// <summary>
    /// Named sets each control's Name and registers it in one local name scope, which is attached
    /// to the window and completed only after the tree is set as Content. The body grid gives the
    /// list a fixed 420-pixel column and the details the rest. In the card grid, track 2 spans all
    /// of row 2, and the ARPC hint takes row 3, column 2, beside the method and CSU fields.
    /// keysHeader.Children[0] is the heading because SectionHeader adds it first.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GalmeVik/Assets/app.ico")));
        Title = "Card Profiles";
        Width = 1400;
        Height = 760;
        UseResource(this, BackgroundProperty, "Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        // Header with the title and the profile actions
        var titles = new StackPanel();
        titles.Children.Add(Heading("Card Profiles", 20));
        var subtitle = new TextBlock
        {
            Text = "Manage encrypted card values and key material",
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0)
        };
        UseResource(subtitle, TextBlock.ForegroundProperty, "Muted");
        titles.Children.Add(subtitle);

        var btnNew = MutedButton("New", new Thickness(16, 10), 14);
        btnNew.Click += BtnNew_Click;

        var btnDelete = new Button
        {
            Content = "Delete",
            Foreground = Brushes.White,
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(6),
            FontSize = 14
        };
        btnDelete.Click += BtnDelete_Click;
        UseResource(btnDelete, TemplatedControl.BackgroundProperty, "DangerFill");

        var btnSave = new Button
        {
            Content = "Save",
            Foreground = Brushes.White,
            Padding = new Thickness(24, 10),
            CornerRadius = new CornerRadius(6),
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        btnSave.Click += BtnSave_Click;
        UseResource(btnSave, TemplatedControl.BackgroundProperty, "PrimaryFill");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12
        };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(btnNew);
        actions.Children.Add(btnDelete);
        actions.Children.Add(btnSave);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(titles);
        headerGrid.Children.Add(actions);

        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 16),
            Child = headerGrid
        };
        UseResource(header, Border.BackgroundProperty, "Surface");
        UseResource(header, Border.BorderBrushProperty, "Border");
        DockPanel.SetDock(header, Dock.Top);

        // Profile list
        TxtSearch = Named(new TextBox
        {
            PlaceholderText = "Search profiles...",
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6)
        }, "TxtSearch");
        UseResource(TxtSearch, TemplatedControl.BorderBrushProperty, "InputBorder");
        TxtSearch.TextChanged += TxtSearch_TextChanged;

        var searchBorder = new Border
        {
            Padding = new Thickness(16),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = TxtSearch
        };
        UseResource(searchBorder, Border.BorderBrushProperty, "Border");
        DockPanel.SetDock(searchBorder, Dock.Top);

        ProfilesDataGrid = Named(new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 42
        }, "ProfilesDataGrid");
        UseResource(ProfilesDataGrid, TemplatedControl.BackgroundProperty, "Surface");
        ProfilesDataGrid.SelectionChanged += ProfilesDataGrid_SelectionChanged;
        ProfilesDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Name",
            Binding = new Avalonia.Data.Binding("Name"),
            Width = new DataGridLength(180)
        });
        ProfilesDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "PAN",
            Binding = new Avalonia.Data.Binding("PanMasked"),
            Width = new DataGridLength(150)
        });
        ProfilesDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Description",
            Binding = new Avalonia.Data.Binding("Description"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        var listDock = new DockPanel();
        listDock.Children.Add(searchBorder);
        listDock.Children.Add(ProfilesDataGrid);
        var listCard = Card(listDock, "Surface");
        Grid.SetColumn(listCard, 0);

        // Profile details
        TxtName = Named(Input(), "TxtName");
        TxtDescription = Named(Input(), "TxtDescription");

        var nameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        nameGrid.Children.Add(Field("Name", TxtName, 0, 0));
        nameGrid.Children.Add(Field("Description", TxtDescription, 0, 1));

        // Card data
        TxtPan = Named(Input(19), "TxtPan");
        TxtExpiry = Named(Input(4), "TxtExpiry");
        TxtServiceCode = Named(Input(3), "TxtServiceCode");
        TxtPanSeqNo = Named(Input(2), "TxtPanSeqNo");
        TxtPanSeqNo.Watermark = "00";
        TxtPin = Named(Input(12), "TxtPin");
        TxtPvki = Named(Input(1), "TxtPvki");
        TxtPvki.PlaceholderText = "1";
        ToolTip.SetTip(TxtPvki, "PIN Verification Key Index, 1-6. Feeds the PVV and is carried in track 2.");

        TxtTrack2 = Named(Input(80), "TxtTrack2");
        ToolTip.SetTip(TxtTrack2, "Rebuilt automatically from the card's values. Type here and it is left alone until the box is cleared or Compose... is applied.");
        TxtTrack2Hint = Named(Hint(), "TxtTrack2Hint");

        var trackField = new StackPanel { Spacing = 4 };
        trackField.Children.Add(FieldLabel("Track 2"));
        trackField.Children.Add(TxtTrack2);
        trackField.Children.Add(TxtTrack2Hint);

        var btnCompose = MutedButton("Compose...", new Thickness(14, 8), 13);
        btnCompose.Click += BtnComposeTrack2_Click;
        btnCompose.VerticalAlignment = VerticalAlignment.Bottom;
        ToolTip.SetTip(btnCompose, "Build track 2 from this card's values and choose the order of its parts");
        Grid.SetColumn(btnCompose, 1);

        var trackGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        Grid.SetRow(trackGrid, 2);
        Grid.SetColumn(trackGrid, 0);
        Grid.SetColumnSpan(trackGrid, 3);
        trackGrid.Children.Add(trackField);
        trackGrid.Children.Add(btnCompose);

        CmbArpcMethod = Named(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6)
        }, "CmbArpcMethod");
        UseResource(CmbArpcMethod, TemplatedControl.BorderBrushProperty, "InputBorder");
        CmbArpcMethod.SelectionChanged += CmbArpcMethod_Changed;
        ToolTip.SetTip(CmbArpcMethod, "How the issuer answers this card's cryptograms. Method 1 uses the response code; method 2 carries the answer in the CSU.");
        CmbArpcMethod.Items.Add(new ComboBoxItem { Content = "Method 1" });
        CmbArpcMethod.Items.Add(new ComboBoxItem { Content = "Method 2" });

        TxtCsu = Named(Input(8), "TxtCsu");
        TxtCsu.PlaceholderText = "0012010A";
        TxtCsu.FontFamily = new FontFamily("Consolas,Courier New,monospace");
        ToolTip.SetTip(TxtCsu, "4 bytes of hex. Method 2 only - it encodes the issuer's decision, so it cannot be derived from the response code.");
        CsuPanel = Named(Field("CSU (Card Status Update)", TxtCsu, 3, 1), "CsuPanel");

        TxtArpcHint = Named(Hint(), "TxtArpcHint");
        TxtArpcHint.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(TxtArpcHint, 3);
        Grid.SetColumn(TxtArpcHint, 2);

        var cardGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 12
        };
        cardGrid.Children.Add(Field("PAN", TxtPan, 0, 0));
        cardGrid.Children.Add(Field("Expiry (YYMM)", TxtExpiry, 0, 1));
        cardGrid.Children.Add(Field("Service Code", TxtServiceCode, 0, 2));
        cardGrid.Children.Add(Field("Card Sequence Number", TxtPanSeqNo, 1, 0));
        cardGrid.Children.Add(Field("PIN", TxtPin, 1, 1));
        cardGrid.Children.Add(Field("PVKI", TxtPvki, 1, 2));
        cardGrid.Children.Add(trackGrid);
        cardGrid.Children.Add(Field("ARPC Method", CmbArpcMethod, 3, 0));
        cardGrid.Children.Add(CsuPanel);
        cardGrid.Children.Add(TxtArpcHint);

        var cardData = new StackPanel { Spacing = 14 };
        cardData.Children.Add(SectionHeader("Card Data", null));
        cardData.Children.Add(cardGrid);

        // Security data
        TxtCvv = Named(Input(3), "TxtCvv");
        TxtCvv2 = Named(Input(3), "TxtCvv2");
        TxtICvv = Named(Input(3), "TxtICvv");
        TxtPinBlock = Named(Input(32), "TxtPinBlock");
        TxtPvv = Named(Input(4), "TxtPvv");
        ToolTip.SetTip(TxtPvv, "PIN Verification Value - calculated from the PVK, PAN, PVKI and PIN");

        TxtPvvSource = Named(Hint(), "TxtPvvSource");
        TxtPvvSource.VerticalAlignment = VerticalAlignment.Bottom;
        TxtPvvSource.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(TxtPvvSource, 1);
        Grid.SetColumn(TxtPvvSource, 1);
        Grid.SetColumnSpan(TxtPvvSource, 3);

        var securityGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 12
        };
        securityGrid.Children.Add(Field("CVV", TxtCvv, 0, 0));
        securityGrid.Children.Add(Field("CVV2", TxtCvv2, 0, 1));
        securityGrid.Children.Add(Field("iCVV", TxtICvv, 0, 2));
        securityGrid.Children.Add(Field("PIN Block", TxtPinBlock, 0, 3));
        securityGrid.Children.Add(Field("PVV", TxtPvv, 1, 0));
        securityGrid.Children.Add(TxtPvvSource);

        var btnAutoCalculate = MutedButton("Auto Calculate", new Thickness(14, 8), 13);
        btnAutoCalculate.Click += BtnAutoCalculate_Click;

        var securityData = new StackPanel { Spacing = 14 };
        securityData.Children.Add(SectionHeader("Security Data", btnAutoCalculate));
        securityData.Children.Add(securityGrid);

        // Keys
        CmbZmkKey = Named(KeyBox(), "CmbZmkKey");
        CmbZpkKey = Named(KeyBox(), "CmbZpkKey");
        CmbAcKey = Named(KeyBox(), "CmbAcKey");
        CmbSmiKey = Named(KeyBox(), "CmbSmiKey");
        CmbSmcKey = Named(KeyBox(), "CmbSmcKey");
        CmbPvkKey = Named(KeyBox(), "CmbPvkKey");
        CmbCvkKey = Named(KeyBox(), "CmbCvkKey");

        var keysGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        keysGrid.Children.Add(Field("ZMK", CmbZmkKey, 0, 0, 2));
        keysGrid.Children.Add(Field("ZPK", CmbZpkKey, 0, 1, 2));
        keysGrid.Children.Add(Field("AC", CmbAcKey, 0, 2, 2));
        keysGrid.Children.Add(Field("SMI", CmbSmiKey, 0, 3, 2));
        keysGrid.Children.Add(Field("SMC", CmbSmcKey, 1, 0, 2));
        keysGrid.Children.Add(Field("PVK", CmbPvkKey, 1, 1, 2));
        keysGrid.Children.Add(Field("CVK", CmbCvkKey, 1, 2, 2));

        var btnManageKeys = MutedButton("Manage Keys", new Thickness(14, 6), 13);
        btnManageKeys.Click += BtnManageKeys_Click;
        ToolTip.SetTip(btnManageKeys, "Add, edit and remove the shared keys these lists select from");

        var keysHeader = SectionHeader("Keys", btnManageKeys);
        keysHeader.Children[0].VerticalAlignment = VerticalAlignment.Center;

        var keysData = new StackPanel { Spacing = 10 };
        keysData.Children.Add(keysHeader);
        keysData.Children.Add(keysGrid);

        var details = new StackPanel { Margin = new Thickness(24), Spacing = 18 };
        details.Children.Add(Heading("Profile Details", 16));
        details.Children.Add(nameGrid);
        details.Children.Add(Card(cardData, "Bg", 16));
        details.Children.Add(Card(securityData, "Bg", 16));
        details.Children.Add(Card(keysData, "Bg", 16));

        var detailCard = Card(new ScrollViewer { Content = details }, "Surface");
        Grid.SetColumn(detailCard, 1);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("420,*"),
            Margin = new Thickness(16),
            ColumnSpacing = 16
        };
        body.Children.Add(listCard);
        body.Children.Add(detailCard);

        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(body);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binds rather than sets, so the property follows later changes to the resource found under
    /// key from this control's place in the tree.
    /// </summary>
    private static void UseResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    private static TextBlock Heading(string text, double fontSize)
    {
        var heading = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeight.SemiBold };
        UseResource(heading, TextBlock.ForegroundProperty, "TextStrong");
        return heading;
    }

    /// <summary>
    /// The heading fills the star column; an optional button goes in the Auto column at the right.
    /// </summary>
    private static Grid SectionHeader(string title, Button? button)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(Heading(title, 15));
        if (button != null)
        {
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
        }
        return grid;
    }

    private static TextBlock FieldLabel(string text)
    {
        var label = new TextBlock { Text = text, FontSize = 12 };
        UseResource(label, TextBlock.ForegroundProperty, "Muted");
        return label;
    }

    private static TextBlock Hint()
    {
        var hint = new TextBlock { Text = "", FontSize = 11, TextWrapping = TextWrapping.Wrap };
        UseResource(hint, TextBlock.ForegroundProperty, "Subtle");
        return hint;
    }

    /// <summary>
    /// A maxLength of 0, the default, leaves the box without a length limit.
    /// </summary>
    private static TextBox Input(int maxLength = 0)
    {
        var input = new TextBox
        {
            MaxLength = maxLength,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6)
        };
        UseResource(input, TemplatedControl.BorderBrushProperty, "InputBorder");
        return input;
    }

    private static ComboBox KeyBox()
    {
        var box = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "None",
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6)
        };
        UseResource(box, TemplatedControl.BorderBrushProperty, "InputBorder");
        return box;
    }

    private static Button MutedButton(string content, Thickness padding, double fontSize)
    {
        var button = new Button
        {
            Content = content,
            Padding = padding,
            CornerRadius = new CornerRadius(6),
            FontSize = fontSize
        };
        UseResource(button, TemplatedControl.BackgroundProperty, "BgMuted");
        UseResource(button, TemplatedControl.ForegroundProperty, "Slate");
        return button;
    }

    /// <summary>
    /// Sets only the grid row and column on the returned panel; the caller still has to add it to a
    /// grid.
    /// </summary>
    private static StackPanel Field(string label, Control input, int row, int column, double spacing = 4)
    {
        var field = new StackPanel { Spacing = spacing };
        Grid.SetRow(field, row);
        Grid.SetColumn(field, column);
        field.Children.Add(FieldLabel(label));
        field.Children.Add(input);
        return field;
    }

    private static Border Card(Control child, string background, double padding = 0)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(padding),
            Child = child
        };
        UseResource(card, Border.BackgroundProperty, background);
        UseResource(card, Border.BorderBrushProperty, "Border");
        return card;
    }
}
