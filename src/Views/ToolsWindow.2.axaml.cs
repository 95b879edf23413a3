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
using GalmeVik.Cryptography;

namespace GalmeVik.Views;

// Reference and utility tablet for the things that otherwise mean leaving the app.
// Deliberately self-contained: it holds no database context and writes nothing, so
// opening it on top of an editor cannot lose anyone's work.
public partial class ToolsWindow : Window
{
    /// <summary>
    /// These colours are fixed rather than themed, so the result colours do not change with the
    /// theme.
    /// </summary>
    private static readonly IBrush BrushOk = Brush.Parse("#7AB0AD");
    private static readonly IBrush BrushBad = Brush.Parse("#E05353");
    private static readonly FontFamily Mono = new("Consolas,Courier New,monospace");

    /// <summary>
    /// Set while result fields are written, and checked by CardValue_Changed and KcvKey_Changed so
    /// those handlers do not start a recalculation while it is up. It must be cleared after every
    /// write block, or those handlers stop responding.
    /// </summary>
    private bool crypto_guard;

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
    private TextBox TxtConvertInput = null!;
    private SelectableTextBlock TxtConvertOutput = null!;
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
    private TextBox TxtTlvInput = null!;
    private TextBlock TxtTlvStatus = null!;
    private DataGrid TlvGrid = null!;

    public ToolsWindow()
    {
        InitializeComponent();
        // The results are computed once at start-up so the window opens in a consistent state.
        // With no PAN this clears the card results. With an empty BDK, RecalcDukpt shows nothing.
        RecalcCardValues();
        RecalcDukpt();
    }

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

    private Control BuildCardValuesTab()
    {
        // maxLength 0 is the Input default and leaves the box unlimited. The PAN length is
        // enforced by the digit count in RecalcCardValues instead.
        TxtCvPan = Input("TxtCvPan", "16 or 19 digits", CardValue_Changed, 8);
        TxtCvExpiry = Input("TxtCvExpiry", "2512", CardValue_Changed, 8, maxLength: 4);
        TxtCvService = Input("TxtCvService", "201", CardValue_Changed, 8, maxLength: 3);
        TxtCvPin = Input("TxtCvPin", "1234", CardValue_Changed, 8);
        // The PVKI starts at "1", the lowest value RecalcCardValues accepts.
        TxtCvPvki = Input("TxtCvPvki", null, CardValue_Changed, 8, text: "1", maxLength: 1);
        Grid.SetColumnSpan(TxtCvPan, 3);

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

        TxtCvCvv = Result<SelectableTextBlock>("TxtCvCvv");
        TxtCvCvv2 = Result<SelectableTextBlock>("TxtCvCvv2");
        TxtCvIcvv = Result<SelectableTextBlock>("TxtCvIcvv");
        TxtCvPvv = Result<SelectableTextBlock>("TxtCvPvv");
        TxtCvPinBlock = Result<SelectableTextBlock>("TxtCvPinBlock");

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
        return new ScrollViewer { Content = page };
    }

    private Control BuildConverterTab()
    {
        TxtConvertInput = Input("TxtConvertInput", "F0F0F2F0 or 0200 or 30 32 30 30", Convert_Changed, 10);
        TxtConvertInput.AcceptsReturn = true;
        TxtConvertInput.Height = 110;
        TxtConvertInput.TextWrapping = TextWrapping.Wrap;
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
        var output = Tile(new ScrollViewer { Content = TxtConvertOutput });
        Grid.SetRow(output, 1);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16),
            Children = { top, output },
        };
    }

    private Control BuildKeysTab()
    {
        TxtKcvKey = Input("TxtKcvKey", "16, 32, 48 or 64 hex characters", KcvKey_Changed, 10);
        TxtKcvResult = Result<TextBlock>("TxtKcvResult");

        TxtComponents = Input("TxtComponents", null, Components_Changed, 10);
        TxtComponents.AcceptsReturn = true;
        TxtComponents.Height = 90;
        TxtComponentResult = Result<TextBlock>("TxtComponentResult");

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
        TxtGenerated = Result<SelectableTextBlock>("TxtGenerated");

        TxtKek = Input("TxtKek", "KEK (32 or 48 hex)", Wrap_Changed, 10);
        TxtWrapKey = Input("TxtWrapKey", "Key, clear or wrapped", Wrap_Changed, 10);
        TxtWrapResult = Result<TextBlock>("TxtWrapResult");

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
        return new ScrollViewer { Content = page };
    }

    private Control BuildTlvTab()
    {
        TxtTlvInput = Input("TxtTlvInput", "9F2608A1B2C3D4E5F607189F2701809F100706011203A00000", Tlv_Changed, 10);
        TxtTlvInput.AcceptsReturn = true;
        TxtTlvInput.Height = 100;
        TxtTlvInput.TextWrapping = TextWrapping.Wrap;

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
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Tag", Binding = new Binding("Tag"), Width = new DataGridLength(90), FontFamily = Mono });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("Name"), Width = new DataGridLength(260) });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Len", Binding = new Binding("Length"), Width = new DataGridLength(70) });
        TlvGrid.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding("Value"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), FontFamily = Mono });
        Grid.SetRow(TlvGrid, 1);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16),
            Children = { top, TlvGrid },
        };
    }

    /// <summary>
    /// The property is bound to the resource observable rather than set once, so the control
    /// follows a theme or resource change while the window is open.
    /// </summary>
    private static T Themed<T>(T target, AvaloniaProperty property, string key) where T : StyledElement
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }

    private static T Place<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    private static TextBlock Caption(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 12 }, TextBlock.ForegroundProperty, "Muted");

    private static TextBlock FieldLabel(string text, int row, int column, bool centred)
    {
        var label = Caption(text);
        if (centred) label.VerticalAlignment = VerticalAlignment.Center;
        return Place(label, row, column);
    }

    private static TextBlock Heading(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "TextStrong");

    private static TextBlock Note(string text) =>
        Themed(new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Subtle");

    private static T Result<T>(string name, string brushKey = "TextStrong") where T : TextBlock, new()
    {
        var block = new T { Name = name, Text = "", FontSize = 13, FontFamily = Mono, TextWrapping = TextWrapping.Wrap };
        return Themed(block, TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// The TextChanged handler is attached only after the initial Text is set, so a preset value
    /// such as the PVKI "1" does not fire it during construction.
    /// </summary>
    private static TextBox Input(string name, string? placeholder, EventHandler<TextChangedEventArgs> changed,
        double padding, string? text = null, int maxLength = 0)
    {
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
        Themed(box, TemplatedControl.BorderBrushProperty, "InputBorder");
        box.TextChanged += changed;
        return box;
    }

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

    private static Border Tile(Control child) =>
        Themed(new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Child = child },
            Border.BackgroundProperty, "BgMuted");

    private static Border Card(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return Tile(panel);
    }

    // ---- Card values -------------------------------------------------------

    private void CardValue_Changed(object? sender, TextChangedEventArgs e) { if (!crypto_guard) RecalcCardValues(); }
    private void KcvKey_Changed(object? sender, TextChangedEventArgs e) { if (!crypto_guard) RecalcKcv(); }

    private void RecalcCardValues()
    {
        var pan = Digits(TxtCvPan.Text);
        // Only ASCII digits are counted, to match what Digits keeps. More than 19 such digits
        // fails the check and blanks every result rather than computing from a truncated PAN. A
        // null Text also fails here.
        var panOk = TxtCvPan.Text is { } raw && raw.Count(ch => char.IsDigit(ch) && IsAsciiDigit(ch)) <= 19;
        var cvk = HexKeys.NormaliseKey(TxtCvCvk.Text);
        var pvk = HexKeys.NormaliseKey(TxtCvPvk.Text);
        var pinKey = HexKeys.NormaliseKey(TxtCvPinKey.Text);

        var expiry = TxtCvExpiry.Text?.Trim() ?? "";
        var service = TxtCvService.Text?.Trim() ?? "";

        // An empty or over-long PAN clears CVV, CVV2, iCVV, PVV, the PVV source note and the PIN
        // block together. This stops values from an earlier PAN staying on screen.
        if (!panOk || pan.Length == 0)
        {
            ResetCvv();
            TxtCvPinBlock.Text = "";
            return;
        }

        string expiry4 = ExpiryFromDate(expiry);
        bool serviceOk = service.Length == 3 && service.All(IsAsciiDigit);
        // iCVV and CVV both need an even-length hex CVK, a three-digit ASCII service code and a
        // four-digit expiry. If any of these is missing, the field shows empty rather than an
        // error.
        string icvv = !IsHex(cvk) || !serviceOk || expiry4.Length != 4
            ? "" : CardSecurityValues.ChipCvv(pan, expiry4, service, cvk);
        string cvv1 = !IsHex(cvk) || !serviceOk || expiry4.Length != 4
            ? "" : CardSecurityValues.CardCvv(pan, expiry4, service, cvk);
        // CVV2 uses the fixed ServiceForCvv2 code instead of the typed one. So it still appears
        // when the service-code box is blank or invalid, provided the CVK and expiry are valid.
        string cvv2 = IsHex(cvk) && expiry4.Length == 4
            ? CardSecurityValues.CardCvv(pan, expiry4, CardSecurityValues.ServiceForCvv2, cvk) : "";
        // The PVKI must parse to 1 through 6. With maxLength 1, inputs such as "0", "7" or "x"
        // leave the PVV empty. The PVV depends only on the PAN, the PVKI and the PVK, not on the
        // expiry or service code.
        string pvv = !IsHex(pvk) || TxtCvPvki.Text is not { } pvkiText || !int.TryParse(pvkiText.Trim(), out int pvki) || pvki is < 1 or > 6
            ? "" : CardSecurityValues.PinVerificationValue(pan, pvki, pvk);

        // The writes are fenced by crypto_guard so that updating these blocks cannot re-enter
        // RecalcCardValues.
        crypto_guard = true;
        TxtCvCvv.Text = cvv1;
        TxtCvCvv2.Text = cvv2;
        TxtCvIcvv.Text = icvv;
        TxtCvPvv.Text = pvv;
        crypto_guard = false;

        // PIN block: PAN-derived, so it needs the PIN plus a ZPK.
        string pin = (TxtCvPin.Text ?? "").Trim();
        // The PIN block needs an even-length hex ZPK and a PIN of 4 to 12 characters that
        // char.IsDigit accepts. Otherwise the block is blanked, and no error is shown.
        if (!IsHex(pinKey) || pin.Length is < 4 or > 12 || !pin.All(char.IsDigit))
        {
            TxtCvPinBlock.Text = "";
            return;
        }
        // Any exception from the key or block handling is shown in red in the PIN block field
        // instead of escaping the TextChanged handler.
        try
        {
            string recovered = CardDukptService.DES.Decrypt(
                CardDukptService.ClipboardPinBlockBytes(pan, pin), HexKeys.FitForDes(HexKeys.Parse(pinKey)));
            string block = CardDukptService.PinBlockHex(recovered, pan);
            // The block is shown in groups of 8 hex characters, for example "0412AC89 ABCDEF12".
            TxtCvPinBlock.Text = HexKeys.InsertSeparators(block, 8);
            TxtCvPinBlock.Foreground = BrushOk;
        }
        catch (Exception ex)
        {
            TxtCvPinBlock.Text = "ERROR: " + ex.Message;
            TxtCvPinBlock.Foreground = BrushBad;
        }
    }

    private void ResetCvv()
    {
        crypto_guard = true;
        TxtCvCvv.Text = "";
        TxtCvCvv2.Text = "";
        TxtCvIcvv.Text = "";
        TxtCvPvv.Text = "";
        TxtCvPvvSource.Text = "";
        crypto_guard = false;
    }

    // ---- KCV ----------------------------------------------------------------

    private void RecalcKcv()
    {
        string key = HexKeys.NormaliseKey(TxtKcvKey.Text);
        if (key.Length == 0)
        {
            TxtKcvResult.Text = "";
            return;
        }
        if (!IsHex(key))
        {
            TxtKcvResult.Text = "ERROR: key is not hexadecimal";
            TxtKcvResult.Foreground = BrushBad;
            return;
        }
        // The KCV is shown with separators every 16 characters.
        TxtKcvResult.Text = HexKeys.InsertSeparators(HexKeys.Kcv(key), 16);
        TxtKcvResult.Foreground = BrushOk;
    }

    private void BtnGenerate8_Click(object? sender, RoutedEventArgs e) => GenerateKey(false);
    private void BtnGenerate16_Click(object? sender, RoutedEventArgs e) => GenerateKey(false);
    private void BtnGenerate24_Click(object? sender, RoutedEventArgs e) => GenerateKey(false);
    private void BtnGenerate32_Click(object? sender, RoutedEventArgs e) => GenerateKey(true);

    private void GenerateKey(bool aes)
    {
        try
        {
            string key = aes
                ? CardDukptService.AES.GenerateKey()
                : CardDukptService.DES.GenerateKey();
            TxtGenerated.Text = CardDukptService.KeyCheck(key);
            TxtGenerated.Foreground = BrushOk;
        }
        catch (Exception ex)
        {
            TxtGenerated.Text = "ERROR: " + ex.Message;
            TxtGenerated.Foreground = BrushBad;
        }
    }

    // Components combine by XOR - this is how a key split between custodians is reassembled.
    private void Components_Changed(object? sender, TextChangedEventArgs e)
    {
        // Blank lines are skipped further down, so trailing newlines or gaps between components do
        // not count as components.
        string[] lines = (TxtComponents.Text ?? "").Split('\n');
        byte[]? xored = null;
        int count = 0;
        foreach (string line in lines)
        {
            string key = HexKeys.NormaliseKey(line);
            if (key.Length == 0) continue;
            if (!IsHex(key))
            {
                TxtComponentResult.Text = "ERROR: '" + line.Trim() + "' is not hexadecimal";
                TxtComponentResult.Foreground = BrushBad;
                return;
            }
            if (key.Length is not (16 or 32 or 48 or 64))
            {
                TxtComponentResult.Text = "ERROR: a component must be 16, 32, 48 or 64 hex";
                TxtComponentResult.Foreground = BrushBad;
                return;
            }
            byte[] b = HexKeys.Parse(key);
            // The first valid component becomes the accumulator and the rest are XORed into it.
            // XOR is order-independent, so the lines can come in any order. For example,
            // components 0F.. and F0.. combine to FF...
            if (xored is null) { xored = b; count = 1; continue; }
            // Every component must match the first one's byte length. Mixing 16 and 32 hex
            // characters is refused, with no padding or truncation.
            if (xored.Length != b.Length)
            {
                TxtComponentResult.Text = "ERROR: all components must be the same length";
                TxtComponentResult.Foreground = BrushBad;
                return;
            }
            // Each byte is XORed in place into the accumulator. count feeds the "N components
            // combined" line.
            for (int i = 0; i < b.Length; i++) xored[i] ^= b[i];
            count++;
        }
        // When no non-blank line is present, the result is cleared rather than reported as an
        // error.
        if (xored is null)
        {
            TxtComponentResult.Text = "";
            return;
        }
        TxtComponentResult.Text = count + " components combined" + Environment.NewLine
            + HexKeys.CheckedKey(HexKeys.ToHex(xored));
        TxtComponentResult.Foreground = BrushOk;
    }

    // ---- Key wrap ----------------------------------------------------------

    private void Wrap_Changed(object? sender, TextChangedEventArgs e)
    {
        string kek = HexKeys.NormaliseKey(TxtKek.Text);
        string key = HexKeys.NormaliseKey(TxtWrapKey.Text);
        // Nothing is shown until both the KEK and the key are present, so a half-typed pair does
        // not flash an error.
        if (kek.Length == 0 || key.Length == 0)
        {
            TxtWrapResult.Text = "";
            return;
        }
        // The KEK is checked before the key, so a bad KEK is reported even when the key is also
        // wrong.
        if (!IsHex(kek) || kek.Length is not (32 or 48 or 64))
        {
            TxtWrapResult.Text = "ERROR: KEK must be 32, 48 or 64 hex";
            TxtWrapResult.Foreground = BrushBad;
            return;
        }
        try
        {
            // Even-length hex of 16, 32, 48 or 64 characters is treated as a clear key and
            // wrapped. Any other input is passed to Unwrap, whose exception text becomes the error
            // shown.
            if (IsHex(key) && key.Length is 16 or 32 or 48 or 64)
            {
                string wrapped = CardDukptService.Wrap(key, kek);
                // The check value is taken from the clear key, not from the wrapped result, so it
                // can be compared with the key's published KCV.
                TxtWrapResult.Text = "Wrapped:" + Environment.NewLine
                    + HexKeys.InsertSeparators(wrapped, 8) + Environment.NewLine + Environment.NewLine
                    + "check: " + HexKeys.Kcv(key);
            }
            else
            {
                string clear = CardDukptService.Unwrap(key, kek);
                TxtWrapResult.Text = "Unwrapped: " + clear + Environment.NewLine
                    + HexKeys.CheckedKey(clear);
            }
            TxtWrapResult.Foreground = BrushOk;
        }
        catch (Exception ex)
        {
            TxtWrapResult.Text = "ERROR: " + ex.Message;
            TxtWrapResult.Foreground = BrushBad;
        }
    }

    // ---- DUKPT + converter + TLV ------------------------------------------

    private void Dukpt_Changed(object? sender, TextChangedEventArgs e) => RecalcDukpt();
    private void Convert_Changed(object? sender, TextChangedEventArgs e)
    {
        try
        {
            TxtConvertOutput.Text = HexKeys.Describe(TxtConvertInput.Text ?? "");
        }
        catch (Exception ex)
        {
            TxtConvertOutput.Text = "ERROR: " + ex.Message;
        }
    }

    private void RecalcDukpt()
    {
        string bdk = HexKeys.NormaliseKey(TxtBdk.Text);
        string ksn = HexKeys.NormaliseKey(TxtKsn.Text);
        if (bdk.Length == 0)
        {
            TxtDukptResult.Text = "";
            return;
        }
        // The BDK is checked first. An empty KSN with a valid BDK therefore reports the KSN error
        // rather than clearing the field.
        if (!IsHex(bdk) || bdk.Length is not (32 or 48 or 64))
        {
            TxtDukptResult.Text = "ERROR: BDK must be 32, 48 or 64 hex";
            TxtDukptResult.Foreground = BrushBad;
            return;
        }
        // The KSN must be 16 or 20 hex characters (8 or 10 bytes). Shorter input is refused rather
        // than padded.
        if (!IsHex(ksn) || ksn.Length is not (16 or 20))
        {
            TxtDukptResult.Text = "ERROR: KSN must be 16 or 20 hex";
            TxtDukptResult.Foreground = BrushBad;
            return;
        }
        try
        {
            var keys = CardDukptService.DeriveKeys(HexKeys.Parse(bdk), ksn);
            // Each derived key is shown with its check value through CheckedKey, so BDK, IPEK,
            // current key and PIN key can each be verified separately.
            TxtDukptResult.Text =
                $"BDK  {HexKeys.CheckedKey(bdk)}" + Environment.NewLine +
                $"IPEK {HexKeys.CheckedKey(keys.Ipek)}" + Environment.NewLine +
                $"curr {HexKeys.CheckedKey(keys.CurrentKey)}" + Environment.NewLine +
                $"PIN  {HexKeys.CheckedKey(keys.PinKey)}" + Environment.NewLine +
                (keys.PanExhausted ? Environment.NewLine + "PAN has been used for all 1,048,576 derivations with this BDK - no further keys are available" : "");
            TxtDukptResult.Foreground = Brush.Parse("#D6AE6B");
        }
        catch (Exception ex)
        {
            TxtDukptResult.Text = "ERROR: " + ex.Message;
            TxtDukptResult.Foreground = BrushBad;
        }
    }

    private void Tlv_Changed(object? sender, TextChangedEventArgs e)
    {
        // The decoder's rows are materialised once, because the grid, the count and the warning
        // check all read them.
        var rows = TlvDecoder.Decode(TxtTlvInput.Text ?? "").ToList();
        TlvGrid.ItemsSource = rows;
        // An empty result means nothing decodable was entered, so a prompt is shown instead of "0
        // elements".
        TxtTlvStatus.Text = rows.Count == 0
            ? "Paste a hex TLV string above."
            : rows.Count + " elements" + (rows.Any(r => r.Warning is not null) ? " - see warnings below" : "");
    }

    // ---- Helpers -----------------------------------------------------------

    private static string Digits(string? s) =>
        string.Concat((s ?? "").Where(ch => ch is >= '0' and <= '9'));

    private static bool IsAsciiDigit(char ch) => ch is >= '0' and <= '9';

    /// <summary>
    /// This returns false for null, empty or odd-length strings, so "ABC" is rejected even though
    /// each character is hex. Uri.IsHexDigit accepts both upper and lower case.
    /// </summary>
    private static bool IsHex(string? s) =>
        !string.IsNullOrEmpty(s) && s.Length % 2 == 0 && s.All(ch => Uri.IsHexDigit(ch));

    // A card expiry is YYMM, so anything but four digits yields nothing.
    private static string ExpiryFromDate(string s) =>
        s.Length == 4 && s.All(ch => ch is >= '0' and <= '9') ? s : "";
}
