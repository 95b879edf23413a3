using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using GalmeVik.Helpers;
using GalmeVik.Services;
using GalmeVik.Services.Apdu;
using GalmeVik.Services.Hsm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls.Selection;
using Avalonia.Input.Platform;

namespace GalmeVik.Views;

public partial class EditCardProfiles : Window
{
    private ManagerViewModel? _vm;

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

    public EditCardProfiles()
    {
        // Registers this window as the current manager window. Window_Closing clears it again, so
        // the helper only points at a window that is still open.
        SyleriaDataHelper.CurrentManagerWindow = this;
        InitializeComponent();
        Closing += Window_Closing;
    }

    /// <summary>
    /// The UI is built in code rather than markup. Each named control is registered in a name
    /// scope, which is attached and completed at the end so name lookups find them.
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
    /// Binds to the resource observable rather than reading the resource once, so the control
    /// follows theme and resource changes.
    /// </summary>
    private static void UseResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    private static TextBlock Heading(string text, double fontSize)
    {
        var heading = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeight.SemiBold };
        UseResource(heading, TextBlock.ForegroundProperty, "TextStrong");
        return heading;
    }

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
    /// A MaxLength of 0 means no limit, so Input() with no argument accepts text of any length.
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
    /// Places the label-and-input stack in the given grid cell. The spacing defaults to 4; the key
    /// boxes use 2.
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

    /// <summary>
    /// Padding defaults to 0, for cards whose child draws right up to the border.
    /// </summary>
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

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Unhooks itself first, so a second Closing event on this instance does nothing more.
        Closing -= Window_Closing;
        SyleriaDataHelper.CurrentManagerWindow = null;
    }

    public void Initialize(ManagerViewModel vm)
    {
        _vm = vm;
        ProfilesDataGrid.ItemsSource = vm.CardProfiles;

        LoadZmkKeys();
        LoadZpkKeys();
        LoadCvkKeys();
        LoadPvkKeys();

        // Selecting a row raises SelectionChanged, which loads that profile into the detail
        // fields. Without this step the form would stay empty until the user clicked a row.
        PopulateCombobox(vm.CardProfiles, ProfilesDataGrid);
    }

    private void LoadZmkKeys()
    {
        // Selects the first key that has not expired. When every key has expired, or none exists,
        // the box starts on "None".
        var bindData = _vm!.Cipher.Keys.Values.Where(K => K.KeyType == KeyType.ZMK).ToList();
        CmbZmkKey.ItemsSource = bindData;
        CmbZmkKey.DisplayMemberBinding = new Avalonia.Data.Binding("KeyName");
        CmbZmkKey.SelectedItem = bindData.FirstOrDefault(K => !K.IsExpired);
    }
    private void LoadZpkKeys()
    {
        var bindData = _vm!.Cipher.Keys.Values.Where(K => K.KeyType == KeyType.ZPK).ToList();
        CmbZpkKey.ItemsSource = bindData;
        CmbZpkKey.DisplayMemberBinding = new Avalonia.Data.Binding("KeyName");
        CmbZpkKey.SelectedItem = bindData.FirstOrDefault(K => !K.IsExpired);
    }
    private void LoadCvkKeys()
    {
        var bindData = _vm!.Cipher.Keys.Values.Where(K => K.KeyType == KeyType.CVK).ToList();
        CmbCvkKey.ItemsSource = bindData;
        CmbCvkKey.DisplayMemberBinding = new Avalonia.Data.Binding("KeyName");
        CmbCvkKey.SelectedItem = bindData.FirstOrDefault(K => !K.IsExpired);
    }
    private void LoadPvkKeys()
    {
        var bindData = _vm!.Cipher.Keys.Values.Where(K => K.KeyType == KeyType.PVK).ToList();
        CmbPvkKey.ItemsSource = bindData;
        CmbPvkKey.DisplayMemberBinding = new Avalonia.Data.Binding("KeyName");
        CmbPvkKey.SelectedItem = bindData.FirstOrDefault(K => !K.IsExpired);
    }

    /// <summary>
    /// This is async void, so exceptions that escape the awaited wrapper are caught here and logged
    /// rather than reaching the UI thread.
    /// </summary>
    private async void OnSelectionChanged(object? sender, CardProfile profile)
    {
        try
        {
            TxtName.Text = profile.Name;
            TxtDescription.Text = profile.Description;

            await RunHsmAndUiAsync(async () =>
            {
                // If no DEK exists, the name comes back as "" and the key lookup throws.
                // RunHsmAndUiAsync logs that failure, and the card fields are not filled.
                var dek = await GetCurrentSelectedKey(KeyType.DEK);

                // Only profiles of type "Hsm" are decrypted. Any other type leaves the card fields
                // and key selections showing what the previous profile put there.
                if (profile.CardDataType == "Hsm")
                {
                    TxtPan.Text = _vm!.Cipher.Decrypt(profile.Pan, dek);
                    TxtExpiry.Text = _vm!.Cipher.Decrypt(profile.Expiry, dek);
                    TxtServiceCode.Text = _vm!.Cipher.Decrypt(profile.ServiceCode, dek);
                    TxtPanSeqNo.Text = _vm!.Cipher.Decrypt(profile.PAN_SEQ_NO, dek);
                    TxtPin.Text = _vm!.Cipher.Decrypt(profile.PIN, dek);
                    TxtPvki.Text = _vm!.Cipher.Decrypt(profile.PinVerificationKeyIndex, dek);

                    // A stored key name that no longer resolves clears the selection, so the box
                    // shows its "None" placeholder instead of a stale key.
                    CmbZmkKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.ZMK, out var zmkkey) ? zmkkey : null;
                    CmbZpkKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.ZPK, out var zpkkey) ? zpkkey : null;
                    CmbPvkKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.PVK, out var pvkkey) ? pvkkey : null;
                    CmbCvkKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.CVK, out var cvkkey) ? cvkkey : null;
                    CmbAcKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.ACK, out var ackkey) ? ackkey : null;
                    CmbSmiKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.SMIK, out var smikkey) ? smikkey : null;
                    CmbSmcKey.SelectedItem = _vm!.Cipher.TryGetKey(profile.SMCK, out var smckkey) ? smckkey : null;
                }
            }, "Failed to decrypt profile card data");
        }
        catch (Exception ex)
        {
            Helper.WriteLog("OnSelectionChanged", ex);
        }
    }

    private async void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Filtering may replace the collection, so ItemsSource is assigned again and a row is
        // reselected.
        await _vm!.FilterCardProfilesAsync(TxtSearch.Text);
        ProfilesDataGrid.ItemsSource = _vm!.CardProfiles;
        PopulateCombobox(_vm!.CardProfiles, ProfilesDataGrid);
    }

    private void PopulateCombobox(ObservableCollection<CardProfile>? data, DataGrid dataGrid)
    {
        // The collection must not be null; only an empty collection is handled.
        if (data!.Count() > 0)
        {
            var index = dataGrid.SelectedIndex;
            // Keeps the current row when there is one, otherwise selects the first. With the list
            // empty, nothing is selected and the detail fields keep their old text.
            dataGrid.SelectedIndex = index == -1 ? 0 : index;
        }
    }

    private void ProfilesDataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ProfilesDataGrid.SelectedItem is CardProfile profile)
            OnSelectionChanged(sender, profile);
    }

    private void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // With no row selected, Save does nothing. The key names and field values are written
            // only into the selected profile.
            if (ProfilesDataGrid.SelectedItem is not CardProfile cardProfile)
                return;

            cardProfile.Name = TxtName.Text;
            cardProfile.Description = TxtDescription.Text;
            // An unresolved or empty selection is stored as "" rather than null.
            cardProfile.ZMK = _vm!.TryResolveKeyByName(CmbZmkKey.SelectedItem, out var zmkname) ? zmkname! : "";
            cardProfile.ZPK = _vm!.TryResolveKeyByName(CmbZpkKey.SelectedItem, out var zpkname) ? zpkname! : "";
            cardProfile.PVK = _vm!.TryResolveKeyByName(CmbPvkKey.SelectedItem, out var pvkname) ? pvkname! : "";
            cardProfile.CVK = _vm!.TryResolveKeyByName(CmbCvkKey.SelectedItem, out var cvkname) ? cvkname! : "";
            cardProfile.SMIK = _vm!.TryResolveKeyByName(CmbSmiKey.SelectedItem, out var smikname) ? smikname! : "";
            cardProfile.SMCK = _vm!.TryResolveKeyByName(CmbSmcKey.SelectedItem, out var smckname) ? smckname! : "";
            cardProfile.ACK = _vm!.TryResolveKeyByName(CmbAcKey.SelectedItem, out var ackname) ? ackname! : "";

            // RunHsmAndUi logs and swallows an encryption failure. The save command below still
            // runs, with whatever encrypted values the profile held before.
            RunHsmAndUi(() =>
            {
                // A DEKPIN key is used when one exists, otherwise the first DEK. With neither
                // present, key! throws inside RunHsmAndUi and the failure is only logged.
                var dekname = GetCurrentSelectedKeyName();
                cardProfile.Pan = _vm!.Cipher.Encrypt(TxtPan.Text!, _vm!.Cipher.Keys[dekname]);
                cardProfile.Expiry = _vm!.Cipher.Encrypt(TxtExpiry.Text!, _vm!.Cipher.Keys[dekname]);
                cardProfile.ServiceCode = _vm!.Cipher.Encrypt(TxtServiceCode.Text!, _vm!.Cipher.Keys[dekname]);
                cardProfile.PAN_SEQ_NO = _vm!.Cipher.Encrypt(TxtPanSeqNo.Text!, _vm!.Cipher.Keys[dekname]);
                cardProfile.PIN = _vm!.Cipher.Encrypt(TxtPin.Text!, _vm!.Cipher.Keys[dekname]);
                cardProfile.PinVerificationKeyIndex = _vm!.Cipher.Encrypt(TxtPvki.Text!, _vm!.Cipher.Keys[dekname]);

            }, "Failed to encrypt card data");

            // The profile is saved first and then refreshed by its name, which may just have been
            // changed above.
            _vm!.SaveCardProfileCommand.Execute(cardProfile);

            _vm.RefreshCardProfileByName(cardProfile.Name);
        }
        catch (Exception ex)
        {
            Helper.WriteLog("BtnSave_Click", ex);
        }
    }

    private void BtnNew_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            TxtName.Text = "";
            TxtDescription.Text = "";
            TxtCvv.Text = "";
            TxtCvv2.Text = "";
            TxtICvv.Text = "";
            TxtPan.Text = "";
            TxtExpiry.Text = "";
            TxtServiceCode.Text = "";
            TxtPanSeqNo.Text = "";
            TxtPin.Text = "";
            TxtPvki.Text = "";
            TxtPinBlock.Text = "";
            TxtPvv.Text = "";
            TxtPvvSource.Text = "";
            TxtTrack2.Text = "";

            // A new profile is saved straight away, before any values are typed in. The cleared
            // fields are then filled in and saved later with Save.
            var cardProfile = _vm!.CreateCardProfile();
            PopulateCombobox(_vm!.CardProfiles, ProfilesDataGrid);
            _vm!.SaveCardProfileCommand.Execute(cardProfile);
            _vm.RefreshCardProfileByName(cardProfile.Name);
        }
        catch (Exception ex)
        {
            Helper.WriteLog("BtnNew_Click", ex);
        }
    }

    private async void BtnManageKeys_Click(object? sender, RoutedEventArgs e)
    {
        // The key editor can add, change or remove keys, so the lists are rebuilt afterwards. Each
        // box falls back to its first unexpired key.
        await SecureKeyEditorWindow.ManageAsync(this, _vm!);
        LoadZmkKeys();
        LoadZpkKeys();
        LoadCvkKeys();
        LoadPvkKeys();
    }

    /// <summary>
    /// Failures are logged under errorMessage and not rethrown. Callers carry on as if the action
    /// had completed.
    /// </summary>
    private async System.Threading.Tasks.Task RunHsmAndUiAsync(Func<System.Threading.Tasks.Task> action, string errorMessage)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Helper.WriteLog(errorMessage, ex);
        }
    }

    /// <summary>
    /// This is the synchronous counterpart of RunHsmAndUiAsync and has the same rule: failures are
    /// logged and the caller continues.
    /// </summary>
    private void RunHsmAndUi(Action action, string errorMessage)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Helper.WriteLog(errorMessage, ex);
        }
    }

    private async System.Threading.Tasks.Task<Key> GetCurrentSelectedKey(KeyType keyType)
    {
        var keyname = await GetCurrentSelectedKeyName(keyType);
        return _vm!.Cipher.Keys[keyname];
    }

    private string GetCurrentSelectedKeyName()
    {
        // Takes the first key of each type in dictionary enumeration order, not a key the user
        // picked.
        var dek = _vm!.Cipher.Keys.Values.FirstOrDefault(K => K.KeyType == KeyType.DEK);
        var key = _vm.Cipher.Keys.Values.FirstOrDefault(K => K.KeyType == KeyType.DEKPIN) ?? dek;
        return key!.KeyName;
    }

    private async System.Threading.Tasks.Task<string> GetCurrentSelectedKeyName(KeyType keyType)
    {
        // Returns "" when no key of the type exists. Callers that index Keys with the result will
        // throw.
        var selectedKey = _vm!.Cipher.Keys.Values.FirstOrDefault(K => K.KeyType == keyType);
        return await System.Threading.Tasks.Task.FromResult(selectedKey?.KeyName ?? "");
    }

    private async void BtnDelete_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (ProfilesDataGrid.SelectedItem is not CardProfile cardProfile)
                return;

            // Removing from the bound collection first updates the grid. PopulateCombobox then
            // moves the selection onto a remaining row before the delete command runs.
            _vm!.CardProfiles.Remove(cardProfile);
            PopulateCombobox(_vm!.CardProfiles, ProfilesDataGrid);
            _vm!.DeleteCardProfileCommand.Execute(cardProfile);
        }
        catch (Exception ex)
        {
            Helper.WriteLog("BtnDelete_Click", ex);
        }
    }

    // A composed track 2 replaces whatever has been typed.
    private async void BtnComposeTrack2_Click(object? sender, RoutedEventArgs e)
    {
        // The authorisation code and additional response are fixed preview values. Only the method
        // and CSU come from the form.
        var arpc = new GalmeVik.Services.ArpcRequest
        {
            MethodId           = GalmeVik.Services.ArpcMethod.Of(CmbArpcMethod.SelectedItem, 1),
            Csu                = TxtCsu.Text ?? "",
            AuthorisationCode  = "000000",
            AdditionalResponse = "3030",
        };

        var dialog = new ComposeTrack2Window(
            TxtPan.Text ?? "", TxtExpiry.Text ?? "", TxtServiceCode.Text ?? "",
            TxtPanSeqNo.Text ?? "",
            CvvRelated.GenerateForEdit(TxtCvv.Text ?? "", 3), CvvRelated.GenerateForEdit(TxtCvv2.Text ?? "", 3),
            CvvRelated.GenerateForEdit(TxtICvv.Text ?? "", 3), CvvRelated.GenerateForEdit("", 4),
            arpc);
        await dialog.ShowDialog(this);

        // A non-empty composed string takes priority over the parts. If the dialog is closed
        // without a result, the track 2 box keeps its text.
        if (dialog.Result?.Value is { Length: > 0 } value)
            TxtTrack2.Text = value;
        else if (dialog.Result?.Parts is { } parts)
            TxtTrack2.Text = parts.BuildTrack2();
    }

    // Shows where the ARPC for the selection above comes from: what the
    // chosen issuer pinned when there is one, otherwise the selected
    // method's default.
    private void BtnAutoCalculate_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var keysList = _vm!.Cipher.Keys.Values
                .Where(K => K.KeyType == KeyType.ZMK).ToList();

            // A ZMK is passed on only when the selection resolves to a key that is in the ZMK
            // list; otherwise requested is null.
            var requested = _vm.TryResolveKey(CmbZmkKey.SelectedItem, out var key)
                            && keysList.Contains(key!) ? key! : null;

            var arpc = new GalmeVik.Services.ArpcRequest
            {
                MethodId           = GalmeVik.Services.ArpcMethod.Of(CmbArpcMethod.SelectedItem, 1),
                Csu                = TxtCsu.Text ?? "",
                AuthorisationCode  = "000000",
                AdditionalResponse = "3030",
            };

            // Only the source is used here, to word the hint; the ARPC value itself is discarded.
            var (_, source) = _vm.ResolveArpc3(
                requested, TxtTrack2.Text ?? "", arpc);

            TxtArpcHint.Text = source switch
            {
                ArpcHelper.SourceIssuer =>
                    "from the issuer's track 2 - issuer value used",
                ArpcHelper.SourceHostAuthorization =>
                    "copied from the host's authorization reply",
                ArpcHelper.SourceDerived =>
                    "from this card's default for the selected method",
                // Nothing to derive it from: a method 1 card whose response
                // code is not an approval yet.
                _ => "will be generated when the file is approved",
            };
        }
        catch (Exception ex) { Wr("Track 2 authorized parts", ex); }
    }

    /// <summary>
    /// An exception is logged with its details. A plain message is stamped with the capture bus
    /// timestamp instead.
    /// </summary>
    private static void Wr(string d, Exception? ex = null)
    {
        if (ex != null) Helper.WriteLog(d, ex);
        else Helper.WriteLog($"{d} @ {GalmeVik.Services.CaptureBus.JalberelTimestamp()}");
    }
}
