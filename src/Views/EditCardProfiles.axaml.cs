using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Crypto;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using System.Collections.ObjectModel;

namespace GalmeVik.Views;

public partial class EditCardProfiles : Window
{
    private readonly ObservableCollection<CardProfileListItem> _profiles = new();
    private readonly List<CardProfileListItem> _allProfiles = new();

    private int _currentId;
    private string _track2Layout = string.Empty;
    private bool _isLoadingProfile;

    /// <summary>While true, TextChanging does no work - used when the form fills itself in.</summary>
    private bool _suspendTriggers;
    private bool _track2HandEdited;

    /// <summary>A keystroke became a calculation-and-composition pass; the timer runs it shortly.</summary>
    private bool _recalcPending;

    /// <summary>Keeps typing from recalculating on every character.</summary>
    private readonly DispatcherTimer _recalcTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(350),
    };
    private readonly Dictionary<int, string> _keyValues = new();

    public EditCardProfiles()
    {
        InitializeComponent();
        ProfilesDataGrid.ItemsSource = _profiles;
        WireRecalculationTriggers();
        Opened += async (_, _) =>
        {
            await LoadKeyOptionsAsync();
            await LoadProfilesAsync();
        };
    }

    /// <summary>
    /// Every field the calculations depend on recalculates and recomposes once typing pauses - CVV on
    /// the PAN, expiry and service code, the PIN block on the PIN and PAN, PVV on the PVKI, PIN and
    /// PAN. Key selections count too, because they decide which key those values are made with. CVV
    /// and PVV only recompose Track 2, which carries them.
    /// </summary>
    private void WireRecalculationTriggers()
    {
        // These inputs feed CVV, the PIN block or PVV, so they request a full recalculation.
        foreach (var box in new[] { TxtPan, TxtExpiry, TxtServiceCode, TxtPin, TxtPvki })
        {
            box.TextChanging += (_, _) => Schedule(recalculate: true);
        }

        // CVV and PVV are outputs that Track 2 carries. Typing them only recomposes Track 2, and
        // recalculating would overwrite what was typed.
        foreach (var box in new[] { TxtCvv, TxtPvv })
        {
            box.TextChanging += (_, _) => Schedule(recalculate: false);
        }

        // Changing a key changes every value made with it.
        foreach (var combo in new[] { CmbCvkKey, CmbZpkKey, CmbPvkKey })
        {
            combo.SelectionChanged += (_, _) => Schedule(recalculate: true);
        }

        TxtTrack2.TextChanging += TxtTrack2_TextChanged;
        _recalcTimer.Tick += async (_, _) => await RunScheduledPassAsync();
    }

    /// <summary>
    /// Runs what a keystroke scheduled.
    /// </summary>
    private async Task RunScheduledPassAsync()
    {
        // The timer is stopped first so that each pause in typing produces exactly one pass. A
        // keystroke during the awaited work starts a new interval.
        _recalcTimer.Stop();

        try
        {
            if (_recalcPending)
            {
                await RecalculateAndRecomposeAsync();
            }
            else
            {
                RecomposeTrack2();
            }
        }
        catch (Exception ex)
        {
            // The flag is dropped so that a failing input does not keep forcing full
            // recalculations. The next relevant keystroke sets it again.
            _recalcPending = false;
            TxtTrack2Hint.Text = $"Recalculation failed - {ex.Message}";
        }
    }

    private void Schedule(bool recalculate)
    {
        if (_suspendTriggers)
        {
            return;
        }

        // The flag is OR-ed so that a later CVV or PVV keystroke cannot downgrade a pending full
        // recalculation to a Track 2 recompose. It is cleared only when a pass runs or a card is
        // loaded.
        _recalcPending |= recalculate;
        // Stopping and then starting restarts the interval, so the pass runs 350 ms after the last
        // keystroke, not the first.
        _recalcTimer.Stop();
        _recalcTimer.Start();
    }

    private void TxtTrack2_TextChanged(object? sender, TextChangingEventArgs e)
    {
        if (_suspendTriggers)
        {
            return;
        }

        // Clearing the box is the only way back to automatic composition. Whitespace counts as
        // cleared, and the text box stays as the operator left it until the next pass rebuilds it.
        _track2HandEdited = !string.IsNullOrWhiteSpace(TxtTrack2.Text);

        if (_track2HandEdited)
        {
            TxtTrack2Hint.Text = "Edited by hand - clear the box, or use Compose..., to rebuild it automatically.";
            return;
        }

        Schedule(recalculate: false);
    }

    /// <summary>Sets a box without tripping the triggers that are meant only for user edits.</summary>
    private void SetSuppressed(TextBox box, string value)
    {
        // The previous state is restored rather than reset to false, so a call made while the form
        // is already suspended, as during FillForm, leaves it suspended.
        var previous = _suspendTriggers;
        _suspendTriggers = true;

        try
        {
            box.Text = value;
        }
        finally
        {
            _suspendTriggers = previous;
        }
    }

    private static CardProfileRepository CreateRepository(AppDbContext db)
    {
        return new CardProfileRepository(db, GalmeVik.Data.Services.KeyStore.Current);
    }

    private async Task LoadProfilesAsync()
    {
        try
        {
            using var db = new AppDbContext();
            var all = await CreateRepository(db).GetAllAsync();

            _allProfiles.Clear();
            _allProfiles.AddRange(all.Select(CardProfileListItem.FromEntity));
            ApplyFilter();
        }
        catch (Exception ex)
        {
            await ShowMessage("Load Error", $"Failed to load card profiles: {ex.Message}");
        }
    }

    private void ApplyFilter()
    {
        // The search term and the fields are both lowered with the invariant culture, so matching
        // does not vary with the user's locale.
        var search = TxtSearch.Text?.Trim().ToLowerInvariant() ?? string.Empty;
        _profiles.Clear();

        IEnumerable<CardProfileListItem> filtered = _allProfiles;

        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(profile =>
                profile.Name.ToLowerInvariant().Contains(search) ||
                profile.PanMasked.ToLowerInvariant().Contains(search) ||
                profile.Description.ToLowerInvariant().Contains(search));
        }

        foreach (var profile in filtered)
        {
            _profiles.Add(profile);
        }
    }

    private async void ProfilesDataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingProfile || ProfilesDataGrid.SelectedItem is not CardProfileListItem selected)
        {
            return;
        }

        await LoadProfileIntoFormAsync(selected.Id);
    }

    private async Task LoadProfileIntoFormAsync(int id)
    {
        try
        {
            // This blocks re-entry while the grid selection changes during a load, for example
            // when SelectProfile runs after a save.
            _isLoadingProfile = true;

            using var db = new AppDbContext();
            var repository = CreateRepository(db);
            var entity = await repository.GetByIdAsync(id);

            if (entity is null)
            {
                return;
            }

            var dto = repository.Decrypt(entity);
            FillForm(dto);
        }
        catch (Exception ex)
        {
            await ShowMessage("Load Error", $"Failed to open card profile: {ex.Message}");
        }
        finally
        {
            _isLoadingProfile = false;
        }
    }

    private void FillForm(CardProfileDto dto)
    {
        // Anything a keystroke had scheduled is stale the moment a card is loaded or selected.
        _recalcTimer.Stop();
        _recalcPending = false;

        var previous = _suspendTriggers;
        _suspendTriggers = true;

        try
        {
            FillFormCore(dto);
        }
        finally
        {
            _suspendTriggers = previous;
        }
    }

    private void FillFormCore(CardProfileDto dto)
    {
        _currentId = dto.Id;

        TxtName.Text = dto.Name;
        TxtDescription.Text = dto.Description;

        TxtPan.Text = dto.Pan;
        TxtPanSeqNo.Text = dto.PanSeqNo;
        TxtExpiry.Text = dto.Expiry;
        TxtServiceCode.Text = dto.ServiceCode;

        TxtCvv.Text = dto.Cvv;
        TxtCvv2.Text = dto.Cvv2;
        TxtICvv.Text = dto.ICvv;
        TxtPvv.Text = dto.Pvv;
        TxtPvki.Text = dto.Pvki;
        // Any stored value other than "Method2", including an empty one, opens as Method 1.
        CmbArpcMethod.SelectedIndex = dto.ArpcMethod == "Method2" ? 1 : 0;
        TxtCsu.Text = dto.Csu;
        RefreshArpcHint();

        // The Track 2 loaded from the database counts as generated, not hand-edited, so the next
        // pass may rebuild it.
        TxtTrack2.Text = dto.Track2;
        _track2Layout = dto.Track2Layout;
        _track2HandEdited = false;
        TxtTrack2Hint.Text = string.Empty;
        TxtPin.Text = dto.Pin;
        TxtPinBlock.Text = dto.PinBlock;
        TxtPvvSource.Text = string.Empty;

        SelectKey(CmbZmkKey, dto.ZmkKeyId);
        SelectKey(CmbZpkKey, dto.ZpkKeyId);
        SelectKey(CmbAcKey, dto.AcKeyId);
        SelectKey(CmbSmiKey, dto.SmiKeyId);
        SelectKey(CmbSmcKey, dto.SmcKeyId);
        SelectKey(CmbPvkKey, dto.PvkKeyId);
        SelectKey(CmbCvkKey, dto.CvkKeyId);
    }

    private void CmbArpcMethod_Changed(object? sender, SelectionChangedEventArgs e)
    {
        RefreshArpcHint();
    }

    /// <summary>
    /// Method 1 derives ARPC and the ARC from the response code and needs no CSU, so the field is shown
    /// but not asked for - an operator reading the form should be able to see what the method uses.
    /// </summary>
    private void RefreshArpcHint()
    {
        // Selection events can fire while the XAML is still loading, before these named controls
        // are assigned.
        if (CsuPanel is null || TxtArpcHint is null)
        {
            return;
        }

        var method2 = CmbArpcMethod.SelectedIndex == 1;

        TxtCsu.IsEnabled = method2;
        CsuPanel.Opacity = method2 ? 1.0 : 0.4;
        TxtArpcHint.Text = method2
            ? "Tag 91 = ARPC (4 bytes) + CSU (4 bytes). A CSU is required."
            : "Tag 91 = ARPC (8 bytes) + ARC (2 bytes), taken from the response code.";
    }

    private static void SelectKey(ComboBox combo, int? keyId)
    {
        // If keyId is null or matches no option in this combo, the selection is cleared.
        combo.SelectedItem = combo.ItemsSource?
            .OfType<KeyOption>()
            .FirstOrDefault(option => option.Id == keyId);
    }

    private static int? SelectedKeyId(ComboBox combo)
    {
        return (combo.SelectedItem as KeyOption)?.Id;
    }

    private CardProfileDto ReadForm()
    {
        return new CardProfileDto
        {
            Id = _currentId,
            Name = TxtName.Text?.Trim() ?? string.Empty,
            Description = TxtDescription.Text?.Trim() ?? string.Empty,

            Pan = TxtPan.Text?.Trim() ?? string.Empty,
            PanSeqNo = TxtPanSeqNo.Text?.Trim() ?? "00",
            Expiry = TxtExpiry.Text?.Trim() ?? string.Empty,
            ServiceCode = TxtServiceCode.Text?.Trim() ?? string.Empty,

            Cvv = TxtCvv.Text?.Trim() ?? string.Empty,
            Cvv2 = TxtCvv2.Text?.Trim() ?? string.Empty,
            ICvv = TxtICvv.Text?.Trim() ?? string.Empty,
            Pvv = TxtPvv.Text?.Trim() ?? string.Empty,
            Pvki = TxtPvki.Text?.Trim() ?? "1",
            ArpcMethod = CmbArpcMethod.SelectedIndex == 1 ? "Method2" : "Method1",
            Csu = TxtCsu.Text?.Trim() ?? string.Empty,

            Track2 = TxtTrack2.Text?.Trim() ?? string.Empty,
            Track2Layout = _track2Layout,
            Pin = TxtPin.Text?.Trim() ?? string.Empty,
            PinBlock = TxtPinBlock.Text?.Trim() ?? string.Empty,

            ZmkKeyId = SelectedKeyId(CmbZmkKey),
            ZpkKeyId = SelectedKeyId(CmbZpkKey),
            AcKeyId = SelectedKeyId(CmbAcKey),
            SmiKeyId = SelectedKeyId(CmbSmiKey),
            SmcKeyId = SelectedKeyId(CmbSmcKey),
            PvkKeyId = SelectedKeyId(CmbPvkKey),
            CvkKeyId = SelectedKeyId(CmbCvkKey),
        };
    }

    private async Task LoadKeyOptionsAsync()
    {
        try
        {
            // The decrypted-key cache is emptied on every reload, so a key changed in the key
            // manager is read again instead of served stale.
            _keyValues.Clear();

            // Each combo holds only the keys of its own type.
            using var db = new AppDbContext();
            var repository = new CryptoKeyRepository(db, GalmeVik.Data.Services.KeyStore.Current);

            foreach (var (combo, keyType) in new[]
            {
                (CmbZmkKey, "ZMK"), (CmbZpkKey, "ZPK"), (CmbAcKey, "AC"), (CmbSmiKey, "SMI"),
                (CmbSmcKey, "SMC"), (CmbPvkKey, "PVK"), (CmbCvkKey, "CVK"),
            })
            {
                var keys = await repository.GetByTypeAsync(keyType);
                combo.ItemsSource = keys.Select(k => new KeyOption(k.Id, k.Description)).ToList();
            }
        }
        catch (Exception ex)
        {
            await ShowMessage("Load Error", $"Failed to load keys: {ex.Message}");
        }
    }

    private async Task<string> GetSelectedKeyValueAsync(ComboBox combo)
    {
        if (SelectedKeyId(combo) is not int keyId)
        {
            // No key selected is reported as an uncalculated value.
            return string.Empty;
        }

        // Decrypted values, and an empty string for a key id that no longer exists, are reused for
        // the life of the window or until the next key reload.
        if (_keyValues.TryGetValue(keyId, out var cached))
        {
            return cached;
        }

        // A fresh context - a DbContext is not thread-safe.
        using var db = new AppDbContext();
        var repository = new CryptoKeyRepository(db, GalmeVik.Data.Services.KeyStore.Current);
        var entity = await repository.GetByIdAsync(keyId);
        var value = entity is null ? string.Empty : repository.Decrypt(entity);

        _keyValues[keyId] = value;
        return value;
    }

    /// <summary>
    /// Opens the key manager as a modal, then reloads the key lists and recalculates against them.
    /// </summary>
    private async void BtnManageKeys_Click(object? sender, RoutedEventArgs e)
    {
        var window = new KeyManagerWindow();
        await window.ShowDialog(this);

        // Refilling the form resets the Track 2 hand-edit flag, so it is kept across the reload.
        var handEdited = _track2HandEdited;
        // The form is read before the key lists are replaced, because swapping a combo's
        // ItemsSource loses its selected item. FillForm then reselects by id.
        var selected = ReadForm();
        await LoadKeyOptionsAsync();
        // FillForm clears _recalcPending and stops the timer, so the explicit pass below is what
        // refreshes the values.
        FillForm(selected);
        _track2HandEdited = handEdited;

        try
        {
            await RecalculateAndRecomposeAsync();
        }
        catch (Exception ex)
        {
            await ShowMessage("Calculation Error", ex.Message);
        }
    }

    private async void BtnAutoCalculate_Click(object? sender, RoutedEventArgs e)
    {
        // An in-flight keystroke pass and this click must not run together.
        _recalcTimer.Stop();

        // PAN and expiry are required here, even though the pass itself can run without them and
        // just report what it skipped.
        if (string.IsNullOrWhiteSpace(TxtPan.Text) || string.IsNullOrWhiteSpace(TxtExpiry.Text))
        {
            await ShowMessage("Validation Error", "PAN and expiry are required for auto calculation.");
            return;
        }

        try
        {
            var report = await RecalculateAndRecomposeAsync();

            await ShowMessage("Calculated", report.Summary);
        }
        catch (Exception ex)
        {
            await ShowMessage("Calculation Error", ex.Message);
        }
    }

    /// <summary>
    /// Runs the automatic calculations and recomposes Track 2 in one pass, because the two are not
    /// independent: Track 2 carries the CVV and PVV, so recomposing alone leaves them stale after a
    /// PAN change.
    /// </summary>
    private async Task<RecalcReport> RecalculateAndRecomposeAsync()
    {
        _recalcPending = false;

        var report = await RecalculateAsync();
        RecomposeTrack2();

        return report;
    }

    /// <summary>
    /// Fills the calculated fields from the card data. Each value is recomputed only when the inputs it
    /// depends on are present and valid, so a form that is part-way through an edit - an expiry that is
    /// not four digits yet, a key that has not been selected - simply keeps its last good value rather
    /// than being blanked or failing.
    /// </summary>
    private async Task<RecalcReport> RecalculateAsync()
    {
        var updated = new List<string>();
        var skipped = new List<string>();

        var pan = TxtPan.Text?.Trim() ?? string.Empty;
        var expiry = TxtExpiry.Text?.Trim() ?? string.Empty;
        var serviceCode = TxtServiceCode.Text?.Trim() ?? string.Empty;
        var pin = TxtPin.Text?.Trim() ?? string.Empty;
        var pvki = TxtPvki.Text?.Trim() ?? string.Empty;

        // The default is written through SetSuppressed, so filling it in does not schedule another
        // pass.
        if (pvki.Length == 0)
        {
            // An empty PVKI defaults to 1, and the field shows it.
            pvki = "1";
            SetSuppressed(TxtPvki, pvki);
        }

        // All three keys are fetched up front. An empty string means either no selection or a key
        // that no longer exists.
        var cvk = await GetSelectedKeyValueAsync(CmbCvkKey);
        var zpk = await GetSelectedKeyValueAsync(CmbZpkKey);
        var pvk = await GetSelectedKeyValueAsync(CmbPvkKey);

        // Expiry is checked only for presence. Length and digit checks are left to CvvHelper,
        // whose exceptions TrySet reports as skipped.
        if (pan.Length > 0 && expiry.Length > 0)
        {
            if (cvk.Length == 0)
            {
                skipped.Add("CVV, CVV2 and iCVV - no CVK selected");
            }
            else
            {
                TrySet(TxtCvv, "CVV",
                    () => CvvHelper.ComputeCvv(pan, expiry, cvk, serviceCode), updated, skipped);
                TrySet(TxtCvv2, "CVV2", () => CvvHelper.ComputeCvv2(pan, expiry, cvk), updated, skipped);
                TrySet(TxtICvv, "iCVV", () => CvvHelper.ComputeIcvv(pan, expiry, cvk), updated, skipped);
            }
        }
        else
        {
            skipped.Add("CVV, CVV2 and iCVV - no PAN or no expiry");
        }

        if (pin.Length == 0)
        {
            skipped.Add("PIN block - no PIN entered");
        }
        else if (zpk.Length == 0)
        {
            skipped.Add("PIN block - no ZPK selected");
        }
        else
        {
            // The PAN is passed even when it is empty. Whether that is accepted is for
            // PinBlockHelper to decide, and a failure lands in skipped.
            TrySet(TxtPinBlock, "PIN block",
                () => PinBlockHelper.BuildFormat0PinBlock(pin, pan, zpk), updated, skipped);
        }

        var pvvSource = string.Empty;

        if (pvk.Length == 0)
        {
            pvvSource = "PVV not calculated - no PVK selected.";
            skipped.Add("PVV - no PVK selected");
        }
        else if (pin.Length == 0)
        {
            pvvSource = "PVV not calculated - no PIN entered.";
            skipped.Add("PVV - no PIN entered");
        }
        else if (TrySet(TxtPvv, "PVV", () => PvvHelper.ComputePvv(pan, pvki, pin, pvk), updated, skipped))
        {
            // The TSP is rebuilt here only for display. It is computed from the same PAN, PVKI and
            // PIN that produced the PVV.
            pvvSource = $"PVV from PVKI {pvki} over {PvvHelper.BuildTsp(pan, pvki, pin)}";
        }
        else
        {
            // TrySet has already recorded the exception message in skipped. This text is the short
            // form shown under the field.
            pvvSource = "PVV not calculated - check the PAN and PIN.";
        }

        TxtPvvSource.Text = pvvSource;
        return new RecalcReport(updated, skipped);
    }

    /// <summary>
    /// Computes one value and writes it, reporting either outcome. A field whose inputs are not yet
    /// valid keeps its previous contents - typing produces transient lengths that should not wipe a
    /// value the operator already has - but the reason it did not update is returned rather than
    /// swallowed, because a blank value that explains nothing is just a value that didn't calculate.
    /// </summary>
    private bool TrySet(TextBox box, string label, Func<string> compute, List<string> updated, List<string> skipped)
    {
        try
        {
            // The box is written suppressed, so a computed CVV or PVV does not schedule yet
            // another pass through its own TextChanged.
            SetSuppressed(box, compute());
            updated.Add(label);
            return true;
        }
        catch (Exception ex)
        {
            skipped.Add($"{label} - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Rebuilds Track 2 from the card's own fields in its saved layout's order. Does nothing once the
    /// operator has edited Track 2 by hand - until their text is cleared, so they can get back to the
    /// generated value.
    ///
    /// Always composed from the whole card rather than patched field by field.
    /// </summary>
    private void RecomposeTrack2()
    {
        if (_track2HandEdited)
        {
            return;
        }

        var pan = TxtPan.Text?.Trim() ?? string.Empty;

        if (pan.Length == 0)
        {
            // With no PAN there is nothing to compose, so Track 2 is cleared instead of keeping
            // data for a previous PAN.
            SetSuppressed(TxtTrack2, string.Empty);
            TxtTrack2Hint.Text = "Enter the PAN and track 2 is built from it.";
            return;
        }

        // The layout string is parsed on every recompose, so a layout applied from the composer
        // takes effect at once.
        var layout = Track2Layout.Parse(_track2Layout);

        var composed = layout.Compose(new Track2Values(
            pan,
            TxtExpiry.Text?.Trim() ?? string.Empty,
            TxtServiceCode.Text?.Trim() ?? string.Empty,
            TxtPvki.Text?.Trim() ?? string.Empty,
            TxtPvv.Text?.Trim() ?? string.Empty,
            TxtCvv.Text?.Trim() ?? string.Empty));

        SetSuppressed(TxtTrack2, composed);

        var orderDescription = layout.IsDefault ? "the default order" : "this card's saved order";
        // A longer result is still written out. The hint only warns when it exceeds 37 characters.
        TxtTrack2Hint.Text = composed.Length > Track2Layout.MaxDataLength
            ? $"Rebuilt in {orderDescription} - {composed.Length} characters, over the {Track2Layout.MaxDataLength} ISO/IEC 7813 allows."
            : $"Rebuilt in {orderDescription} - {composed.Length} characters.";
    }

    /// <summary>
    /// Opens the composer over this card's own values and keeps its result only on apply.
    /// </summary>
    private async void BtnComposeTrack2_Click(object? sender, RoutedEventArgs e)
    {
        // The PVKI defaults to "1" here only for a null Text, matching ReadForm rather than
        // RecalculateAsync.
        var values = new Track2ComposerWindow.CardValues(
            TxtPan.Text?.Trim() ?? string.Empty,
            TxtExpiry.Text?.Trim() ?? string.Empty,
            TxtServiceCode.Text?.Trim() ?? string.Empty,
            TxtPvki.Text?.Trim() ?? "1",
            TxtPvv.Text?.Trim() ?? string.Empty,
            TxtCvv.Text?.Trim() ?? string.Empty);

        if (values.Pan.Length == 0)
        {
            await ShowMessage("Validation Error", "Enter the PAN before composing track 2.");
            return;
        }

        var composer = new Track2ComposerWindow(values, _track2Layout);
        await composer.ShowDialog(this);

        if (!composer.IsApplied)
        {
            return;
        }

        // The layout is taken only on apply. A cancelled composer leaves both the layout and the
        // Track 2 text unchanged.
        _track2Layout = composer.Layout;

        // A laid-out card wants the layout followed. Drop any hand edit and compose from the card.
        _track2HandEdited = false;
        RecomposeTrack2();
    }

    private async void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        // A fast save must not run alongside a pending pass.
        _recalcTimer.Stop();

        // Refresh the derived fields before validating, so they are never stale relative to what is saved.
        try
        {
            await RecalculateAndRecomposeAsync();
        }
        catch (Exception ex)
        {
            await ShowMessage("Calculation Error", ex.Message);
            return;
        }

        var dto = ReadForm();

        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            await ShowMessage("Validation Error", "Please enter a profile name.");
            return;
        }

        if (string.IsNullOrWhiteSpace(dto.Pan))
        {
            await ShowMessage("Validation Error", "Please enter PAN.");
            return;
        }

        try
        {
            using var db = new AppDbContext();
            var saved = await CreateRepository(db).SaveAsync(dto);
            // Keeping the returned id means the next save updates this row instead of inserting
            // another one.
            _currentId = saved.Id;

            await LoadProfilesAsync();
            // The list is reloaded first so that the saved profile's row exists when it is
            // reselected.
            SelectProfile(saved.Id);
            await ShowMessage("Saved", "Card profile saved.");
        }
        catch (Exception ex)
        {
            await ShowMessage("Save Error", $"Failed to save card profile: {ex.Message}");
        }
    }
}
