/*
 * Builds the whole tools window in code: a themed header docked on top and a four-tab TabControl
 * filling the rest, each tab made by its own Build method. Each Build method creates its inputs
 * and results through small factory helpers, stores them in the fields below, and hooks every
 * input's TextChanged (or button Click) to a handler named at the call. Colours are bound to theme
 * resources by key through Themed rather than set as fixed brushes. InitializeComponent must run
 * before any field is read, because the fields are only assigned while the tabs are built.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace GalmeVik.Views;

// Reference and utility tablet for the things that otherwise mean leaving the app.
// Deliberately self-contained: it holds no database context and writes nothing, so
// opening it on top of an editor cannot lose anyone's work.
public partial class ToolsWindow : Window
{
    /// <summary>
    /// One shared font for every input, result and hex grid column; the comma list is tried in
    /// order, ending on the generic monospace family.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas,Courier New,monospace");

    /// <summary>
    /// Assigned in BuildCardValuesTab; the null! only silences the nullable warning until
    /// InitializeComponent has run.
    /// </summary>
    private TextBox TxtCvPan = null!;
    private TextBox TxtCvExpiry = null!;
    private TextBox TxtCvService = null!;
    private TextBox TxtCvPin = null!;
    private TextBox TxtCvPvki = null!;
    private TextBox TxtCvCvk = null!;
    private TextBox TxtCvPvk = null!;
    private TextBox TxtCvPinKey = null!;
    private SelectableTextBlock TxtCvCvv = null!;
    private SelectableTextBlock TxtCvCvv2 = null!;
    private SelectableTextBlock TxtCvIcvv = null!;
    private SelectableTextBlock TxtCvPvv = null!;
    private SelectableTextBlock TxtCvPinBlock = null!;
    private TextBlock TxtCvPvvSource = null!;
    /// <summary>
    /// Assigned in BuildConverterTab.
    /// </summary>
    private TextBox TxtConvertInput = null!;
    private SelectableTextBlock TxtConvertOutput = null!;
    /// <summary>
    /// Assigned in BuildKeysTab.
    /// </summary>
    private TextBox TxtKcvKey = null!;
    private TextBlock TxtKcvResult = null!;
    private TextBox TxtComponents = null!;
    private TextBlock TxtComponentResult = null!;
    private SelectableTextBlock TxtGenerated = null!;
    private TextBox TxtKek = null!;
    private TextBox TxtWrapKey = null!;
    private TextBlock TxtWrapResult = null!;
    private TextBox TxtBdk = null!;
    private TextBox TxtKsn = null!;
    private SelectableTextBlock TxtDukptResult = null!;
    /// <summary>
    /// Assigned in BuildTlvTab.
    /// </summary>
    private TextBox TxtTlvInput = null!;
    private TextBlock TxtTlvStatus = null!;
    private DataGrid TlvGrid = null!;

    // ---- Layout -------------------------------------------------------------

    private void InitializeComponent()
    {
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GalmeVik/Assets/app.ico")));
        Title = "Reference & Tools";
        Width = 1000;
        Height = 700;
        MinWidth = 780;
        MinHeight = 500;
        Themed(this, BackgroundProperty, "Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 14),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    Themed(new TextBlock { Text = "Reference & Tools", FontSize = 17, FontWeight = FontWeight.SemiBold },
                        TextBlock.ForegroundProperty, "TextStrong"),
                    Themed(new TextBlock { Text = "Lookups and converters that would otherwise mean leaving the app.", FontSize = 12 },
                        TextBlock.ForegroundProperty, "Muted"),
                },
            },
        };
        Themed(header, Border.BackgroundProperty, "Surface");
        Themed(header, Border.BorderBrushProperty, "Border");
        DockPanel.SetDock(header, Dock.Top);

        var tabs = new TabControl { Margin = new Thickness(12) };
        tabs.Items.Add(new TabItem { Header = "Card values", Content = BuildCardValuesTab() });
        tabs.Items.Add(new TabItem { Header = "Converter", Content = BuildConverterTab() });
        tabs.Items.Add(new TabItem { Header = "Keys", Content = BuildKeysTab() });
        tabs.Items.Add(new TabItem { Header = "TLV decoder", Content = BuildTlvTab() });

        Content = new DockPanel { Children = { header, tabs } };
    }

    /// <summary>
    /// Lays out three cards (card data, keys, calculated values), each one a Grid of label and
    /// control pairs. Every input here shares CardValue_Changed, so an edit to any of them reaches
    /// the same handler.
    /// </summary>
    private Control BuildCardValuesTab()
    {
        // maxLength 0 is the Input default and leaves the box unlimited. The PAN length is
        // enforced by the digit count in CardValue_Changed instead.
        TxtCvPan = Input("TxtCvPan", "16 or 19 digits", CardValue_Changed, 8);
        // MaxLength stops typing at four characters for the YYMM expiry and at three for the
        // service code below.
        TxtCvExpiry = Input("TxtCvExpiry", "2512", CardValue_Changed, 8, maxLength: 4);
        TxtCvService = Input("TxtCvService", "201", CardValue_Changed, 8, maxLength: 3);
        // The PIN box has no MaxLength, so any length reaches CardValue_Changed.
        TxtCvPin = Input("TxtCvPin", "1234", CardValue_Changed, 8);
        // The PVKI starts at "1", the lowest value CardValue_Changed accepts.
        TxtCvPvki = Input("TxtCvPvki", null, CardValue_Changed, 8, text: "1", maxLength: 1);
        // Spans columns 1 to 3 of the four-column grid, so the PAN gets the whole row width, while
        // rows 1 and 2 hold two label and value pairs each.
        Grid.SetColumnSpan(TxtCvPan, 3);

        // Columns alternate a fixed 120-pixel label and a star value column, so both value columns
        // share the remaining width equally.
        var cardGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*,120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10,
            Children =
            {
                FieldLabel("PAN", 0, 0, true),
                Place(TxtCvPan, 0, 1),
                FieldLabel("Expiry (YYMM)", 1, 0, true),
                Place(TxtCvExpiry, 1, 1),
                FieldLabel("Service code", 1, 2, true),
                Place(TxtCvService, 1, 3),
                FieldLabel("PIN", 2, 0, true),
                Place(TxtCvPin, 2, 1),
                FieldLabel("PVKI (1-6)", 2, 2, true),
                Place(TxtCvPvki, 2, 3),
            },
        };

        // The three key boxes also use CardValue_Changed, so changing a key updates the results
        // just as editing card data does.
        TxtCvCvk = Input("TxtCvCvk", "32 hex characters - CVV, CVV2 and iCVV", CardValue_Changed, 8);
        TxtCvPvk = Input("TxtCvPvk", "32 hex characters - PVV", CardValue_Changed, 8);
        TxtCvPinKey = Input("TxtCvPinKey", "32 hex characters - leave empty for a clear PIN block", CardValue_Changed, 8);

        var keyGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10,
            Children =
            {
                FieldLabel("CVK", 0, 0, true),
                Place(TxtCvCvk, 0, 1),
                FieldLabel("PVK", 1, 0, true),
                Place(TxtCvPvk, 1, 1),
                FieldLabel("PIN key (ZPK)", 2, 0, true),
                Place(TxtCvPinKey, 2, 1),
            },
        };

        // Result blocks start with empty text and are filled from the handlers;
        // SelectableTextBlock lets the user copy a value out.
        TxtCvCvv = Result<SelectableTextBlock>("TxtCvCvv");
        TxtCvCvv2 = Result<SelectableTextBlock>("TxtCvCvv2");
        TxtCvIcvv = Result<SelectableTextBlock>("TxtCvIcvv");
        TxtCvPvv = Result<SelectableTextBlock>("TxtCvPvv");
        TxtCvPinBlock = Result<SelectableTextBlock>("TxtCvPinBlock");

        // Labels pass false for centring, because these rows hold text blocks rather than taller
        // text boxes.
        var calculatedGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            Children =
            {
                FieldLabel("CVV", 0, 0, false),
                Place(TxtCvCvv, 0, 1),
                FieldLabel("CVV2", 1, 0, false),
                Place(TxtCvCvv2, 1, 1),
                FieldLabel("iCVV", 2, 0, false),
                Place(TxtCvIcvv, 2, 1),
                FieldLabel("PVV", 3, 0, false),
                Place(TxtCvPvv, 3, 1),
                FieldLabel("PIN block", 4, 0, false),
                Place(TxtCvPinBlock, 4, 1),
            },
        };

        // Starts empty and sits under the calculated grid inside the same card, for text set later
        // from code.
        TxtCvPvvSource = Note("");
        TxtCvPvvSource.Name = "TxtCvPvvSource";

        var page = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children =
            {
                Note("Everything the Card Data screen calculates, without a saved card. Keys are typed in here rather than picked from the key store, so this stays a lookup - nothing on this window reads or writes the database."),
                Card(10, Heading("Card"), cardGrid),
                Card(10, Heading("Keys"), keyGrid),
                Card(10, Heading("Calculated"), calculatedGrid, TxtCvPvvSource),
                Note("CVV, CVV2 and iCVV differ only by the service code fed into the same 3DES calculation: the card's own code for CVV, 000 for CVV2, 999 for iCVV. PVV takes no service code or expiry at all - a second PVV comes from a different PVKI, not from a chip variant."),
            },
        };
        // Wrapped in a ScrollViewer because the stacked cards can be taller than the window's
        // 500-pixel minimum height.
        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// A single multi-line input on top, with the output filling the rest of the tab.
    /// </summary>
    private Control BuildConverterTab()
    {
        // Padding 10 here and on the Keys and TLV tabs, against 8 on the card values tab.
        TxtConvertInput = Input("TxtConvertInput", "F0F0F2F0 or 0200 or 30 32 30 30", Convert_Changed, 10);
        // AcceptsReturn with a fixed height of 110 allows multi-line pastes; text wraps instead of
        // scrolling sideways.
        TxtConvertInput.AcceptsReturn = true;
        TxtConvertInput.Height = 110;
        TxtConvertInput.TextWrapping = TextWrapping.Wrap;
        // Uses the "Slate" brush key in place of the default "TextStrong" in Result.
        TxtConvertOutput = Result<SelectableTextBlock>("TxtConvertOutput", "Slate");

        var top = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                Caption("Paste hex, ASCII text, or EBCDIC hex - every reading is shown at once."),
                TxtConvertInput,
            },
        };
        // The output scrolls inside its tile, so a long result never pushes the input off screen.
        var output = Tile(new ScrollViewer { Content = TxtConvertOutput });
        Grid.SetRow(output, 1);

        // Row 0 is Auto, sized to the caption and input; row 1 is star and takes what is left,
        // which is why output was put in row 1.
        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16),
            Children = { top, output },
        };
    }

    /// <summary>
    /// Five independent cards stacked vertically; each has its own handler, so editing one card
    /// never changes another card's result.
    /// </summary>
    private Control BuildKeysTab()
    {
        TxtKcvKey = Input("TxtKcvKey", "16, 32, 48 or 64 hex characters", KcvKey_Changed, 10);
        TxtKcvResult = Result<TextBlock>("TxtKcvResult");

        // No placeholder; the note in its card explains the one-component-per-line format.
        // AcceptsReturn is needed so Enter adds a line instead of being ignored.
        TxtComponents = Input("TxtComponents", null, Components_Changed, 10);
        TxtComponents.AcceptsReturn = true;
        TxtComponents.Height = 90;
        TxtComponentResult = Result<TextBlock>("TxtComponentResult");

        // Each button's label gives the key length in bytes (8, 16, 24, 32); each calls its own
        // click handler.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                GenerateButton("Single (8)", BtnGenerate8_Click),
                GenerateButton("Double (16)", BtnGenerate16_Click),
                GenerateButton("Triple (24)", BtnGenerate24_Click),
                GenerateButton("AES (32)", BtnGenerate32_Click),
            },
        };
        // Shared output for all four generate buttons.
        TxtGenerated = Result<SelectableTextBlock>("TxtGenerated");

        // The KEK and key boxes both use Wrap_Changed, so editing either one reaches the same
        // handler.
        TxtKek = Input("TxtKek", "KEK (32 or 48 hex)", Wrap_Changed, 10);
        TxtWrapKey = Input("TxtWrapKey", "Key, clear or wrapped", Wrap_Changed, 10);
        TxtWrapResult = Result<TextBlock>("TxtWrapResult");

        // BDK and KSN likewise share Dukpt_Changed.
        TxtBdk = Input("TxtBdk", "BDK (32 hex)", Dukpt_Changed, 10);
        TxtKsn = Input("TxtKsn", "KSN (up to 20 hex)", Dukpt_Changed, 10);
        TxtDukptResult = Result<SelectableTextBlock>("TxtDukptResult");

        var page = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children =
            {
                Card(8, Heading("Check value"), TxtKcvKey, TxtKcvResult),
                Card(8, Heading("Combine components"),
                    Note("One component per line. They are XORed together, which is how a key split between custodians is reassembled."),
                    TxtComponents, TxtComponentResult),
                Card(8, Heading("Generate a key"), buttons, TxtGenerated,
                    Note("DES-family keys get odd parity and never have matching halves - a key with matching halves is only as strong as single DES and .NET refuses it.")),
                Card(8, Heading("Wrap under a KEK"),
                    Note("3DES-ECB, what a host means by \"the ZPK under the ZMK\"."),
                    TxtKek, TxtWrapKey, TxtWrapResult),
                Card(8, Heading("DUKPT"),
                    Note("Derives the device's IPEK from the BDK, then the transaction and PIN keys for the counter in the KSN."),
                    TxtBdk, TxtKsn, TxtDukptResult,
                    Note("TDES DUKPT, PIN variant only. The MAC and data-encryption variants use different masks and are not implemented rather than guessed at.")),
            },
        };
        // Scrollable for the same reason as the card values tab: five cards exceed the minimum
        // height.
        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Input, status line and a read-only grid of decoded elements, in the same Auto,* row split as
    /// the converter.
    /// </summary>
    private Control BuildTlvTab()
    {
        // The placeholder shows sample input only; Tlv_Changed receives each edit.
        TxtTlvInput = Input("TxtTlvInput", "9F2608A1B2C3D4E5F607189F2701809F100706011203A00000", Tlv_Changed, 10);
        TxtTlvInput.AcceptsReturn = true;
        TxtTlvInput.Height = 100;
        TxtTlvInput.TextWrapping = TextWrapping.Wrap;

        // Empty until set from code; wrapping keeps long messages inside the tab width.
        TxtTlvStatus = Caption("");
        TxtTlvStatus.Name = "TxtTlvStatus";
        TxtTlvStatus.TextWrapping = TextWrapping.Wrap;

        var top = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                Caption("Decodes BER-TLV, the shape DE-55 carries. Paste the field value as hex."),
                TxtTlvInput,
                TxtTlvStatus,
            },
        };

        // AutoGenerateColumns is off, so only the four columns added below appear, whatever
        // properties the row items carry.
        TlvGrid = new DataGrid
        {
            Name = "TlvGrid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            RowHeight = 34,
        };
        // Bindings name the row properties Tag, Name, Length and Value; a row type lacking one
        // leaves that cell empty. The first three widths are fixed (90 + 260 + 70 = 420) and
        // Value, with a star width, takes whatever remains.
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Tag", Binding = new Binding("Tag"), Width = new DataGridLength(90), FontFamily = Mono });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("Name"), Width = new DataGridLength(260) });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Len", Binding = new Binding("Length"), Width = new DataGridLength(70) });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding("Value"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), FontFamily = Mono });
        // Row 1 is the star row, so the grid fills the space below the input and scrolls on its
        // own.
        Grid.SetRow(TlvGrid, 1);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16),
            Children = { top, TlvGrid },
        };
    }

    /// <summary>
    /// Binds the property to the resource observable for key instead of copying a brush once, so
    /// the value follows the resource when it is found or changed, for example once the element
    /// joins the window's tree or the theme switches. Returns the target so it can be used inline
    /// in object initializers.
    /// </summary>
    private static T Themed<T>(T target, AvaloniaProperty property, string key) where T : StyledElement
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }

    /// <summary>
    /// Sets the attached Grid row and column and returns the same control, so placement can be
    /// written inside a Children initializer.
    /// </summary>
    private static T Place<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Small muted text, and the base that FieldLabel builds on.
    /// </summary>
    private static TextBlock Caption(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 12 }, TextBlock.ForegroundProperty, "Muted");

    /// <summary>
    /// Centred labels sit in the vertical middle of a row whose height comes from a padded text
    /// box; otherwise the default alignment is kept.
    /// </summary>
    private static TextBlock FieldLabel(string text, int row, int column, bool centred)
    {
        var label = Caption(text);
        if (centred) label.VerticalAlignment = VerticalAlignment.Center;
        return Place(label, row, column);
    }

    /// <summary>
    /// Section title inside a Card.
    /// </summary>
    private static TextBlock Heading(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "TextStrong");

    /// <summary>
    /// Smallest wrapped text, for explanations under or between controls.
    /// </summary>
    private static TextBlock Note(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Subtle");

    /// <summary>
    /// Generic over TextBlock so one factory makes both plain and selectable results; new() is
    /// required to construct T. Every result uses Mono and wraps, so long hex strings break across
    /// lines instead of clipping.
    /// </summary>
    private static T Result<T>(string name, string brushKey = "TextStrong") where T : TextBlock, new()
    {
        var block = new T { Name = name, Text = "", FontSize = 13, FontFamily = Mono, TextWrapping = TextWrapping.Wrap };
        return Themed(block, TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// Every text box is named, monospaced, rounded and themed the same way; only padding,
    /// placeholder, starting text and length limit vary.
    /// </summary>
    private static TextBox Input(string name, string? placeholder, EventHandler<TextChangedEventArgs> changed,
        double padding, string? text = null, int maxLength = 0)
    {
        // Text is assigned in the initializer, before the handler is attached.
        var box = new TextBox
        {
            Name = name,
            PlaceholderText = placeholder,
            Text = text,
            MaxLength = maxLength,
            FontFamily = Mono,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(padding),
        };
        // Border colour comes from the "InputBorder" resource by way of Themed.
        Themed(box, TemplatedControl.BorderBrushProperty, "InputBorder");
        box.TextChanged += changed;
        return box;
    }

    /// <summary>
    /// Shared look for the four key-generation buttons: fixed padding, Surface background, Slate
    /// text.
    /// </summary>
    private static Button GenerateButton(string text, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 8, 14, 8),
            CornerRadius = new CornerRadius(6),
            FontSize = 13,
        };
        Themed(button, TemplatedControl.BackgroundProperty, "Surface");
        Themed(button, TemplatedControl.ForegroundProperty, "Slate");
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Rounded, padded background panel; Card and the converter output both use it.
    /// </summary>
    private static Border Tile(Control child) =>
        Themed(new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Child = child },
            Border.BackgroundProperty, "BgMuted");

    /// <summary>
    /// Stacks the given controls in order with the given spacing and wraps them in a Tile; callers
    /// pass a Heading first, then the controls and notes.
    /// </summary>
    private static Border Card(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        // AddRange keeps the params order, so the order at the call site is the order on screen.
        panel.Children.AddRange(children);
        return Tile(panel);
    }
}
