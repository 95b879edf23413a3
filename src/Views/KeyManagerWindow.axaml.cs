using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;

namespace GalmeVik.Views;

/// <summary>
/// Global key store manager. Keys live in one place so they can be reused by
/// more than one card profile — define a ZMK once, then point each profile at
/// it. The value is encrypted before saving and is never shown in the clear in the list.
///
/// Delete warns first: removing a key while profiles still reference it leaves
/// those profiles without that key.
/// </summary>
public partial class KeyManagerWindow : Window
{
    private const string AllTypes = "All types";

    private readonly System.Collections.ObjectModel.ObservableCollection<KeyListItem> _rows = new();
    private readonly System.Collections.Generic.List<KeyListItem> _all = new(); // unfiltered set
    private int _currentId;
    private bool _loading;

    public KeyManagerWindow()
    {
        InitializeComponent();
        KeysGrid.ItemsSource    = _rows;
        CmbKeyType.ItemsSource  = GalmeVik.Data.Models.KeyTypes.All;
        CmbFilterType.ItemsSource = new[] { AllTypes }.Concat(GalmeVik.Data.Models.KeyTypes.All).ToList();
        CmbFilterType.SelectedIndex = 0;
        // Loading waits for Opened so the status text and grid exist before a load error has to be
        // reported.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Every key window needs the same encrypt/decrypt configuration — KeyStore.Current's
    /// current encryption key — so it lives in one place here rather than repeated inline.
    /// </summary>
    private static CryptoKeyRepository CreateRepository(AppDbContext db) =>
        new(db, KeyStore.Current);

    // -------------------------------------------------------------------------
    // Loading
    // -------------------------------------------------------------------------

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            using var db = new AppDbContext();
            var repo = CreateRepository(db);
            var all = await repo.GetAllAsync();

            _all.Clear();
            // Each key is decrypted once here so filtering and selection work from memory without
            // touching the database.
            _all.AddRange(all.Select(k => KeyListItem.From(k, repo.Decrypt(k))));
            ApplyFilter();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Failed to load keys: {ex.Message}";
        }
    }

    private void ApplyFilter()
    {
        // A null selection is treated as showing every type.
        var type = CmbFilterType.SelectedItem as string ?? AllTypes;
        _rows.Clear();
        foreach (var r in _all.Where(k => type == AllTypes || k.KeyType == type))
            _rows.Add(r);
    }

    private void CmbFilterType_SelectionChanged(object? sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void KeysGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || KeysGrid.SelectedItem is not KeyListItem k) return;

        // Guards re-entry: if setting the form fields raises a grid selection change, it is
        // ignored rather than overwriting the form mid-load.
        _loading = true;
        _currentId               = k.Id;
        CmbKeyType.SelectedItem  = k.KeyType;
        TxtDescription.Text      = k.Description;
        // Setting TxtValue.Text raises TxtValue_Changed, which already refreshes the KCV; the call
        // after the block refreshes again once all fields are set.
        TxtValue.Text            = k.Value;
        TxtStatus.Text           = string.Empty;
        _loading = false;

        RefreshKcv();
    }

    // -------------------------------------------------------------------------
    // Save / delete / new
    // -------------------------------------------------------------------------

    private async void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        var dto = new CryptoKeyDto
        {
            Id          = _currentId,
            KeyType     = CmbKeyType.SelectedItem as string ?? string.Empty,
            Description = TxtDescription.Text?.Trim() ?? string.Empty,
            // The value field is monospace, leading/trailing spaces and lowercase
            // are accepted as typed but stored clean.
            Value       = new string((TxtValue.Text ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant(),
        };

        if (string.IsNullOrWhiteSpace(dto.KeyType))
        {
            TxtStatus.Text = "Select a key type.";
            return;
        }
        if (string.IsNullOrWhiteSpace(dto.Description))
        {
            // The description is all a card profile has to show; without it the
            // profile lists one unidentifiable blank entry.
            TxtStatus.Text = "Enter a description — it is what card profiles show in their list.";
            return;
        }
        // The length is checked after filtering, so the count shown is of hex digits kept, not
        // characters typed.
        if (dto.Value.Length is not (16 or 32 or 48))
        {
            TxtStatus.Text = $"Key must be 16, 32 or 48 hex characters (got {dto.Value.Length}).";
            return;
        }

        try
        {
            using var db = new AppDbContext();
            var repo  = CreateRepository(db);
            var saved = await repo.SaveAsync(dto);

            // Set before reloading so a new key's generated Id is kept even if reselecting it
            // finds no row.
            _currentId = saved.Id;
            await LoadAsync();
            // LoadAsync rebuilt every row object, so the saved key is found again by Id; if the
            // current filter hides its type, nothing is selected.
            KeysGrid.SelectedItem = _rows.FirstOrDefault(r => r.Id == saved.Id);
            TxtStatus.Text = "Saved.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Failed to save: {ex.Message}";
        }
    }

    private async void BtnDelete_Click(object? sender, RoutedEventArgs e)
    {
        // Zero means no stored key is loaded: the form is empty or holds an unsaved new key.
        if (_currentId == 0)
        {
            TxtStatus.Text = "Select a key to delete.";
            return;
        }

        // Count the profiles that would be left holding a dangling reference, so the
        // warning is specific rather than a generic "are you sure?".
        var inUse = await CountCardsUsingAsync(_currentId);
        var detail = inUse == 0
            ? "No card profile uses it."
            : $"{inUse} card profile{(inUse == 1 ? "" : "s")} currently use{(inUse == 1 ? "s" : "")} it and will be left without this key.";

        // May be null if the grid selection was cleared while _currentId stayed set; the prompt
        // then falls back to a generic name.
        var key = KeysGrid.SelectedItem as KeyListItem;
        var what = key is null ? "this key" : $"\"{key.Description}\" ({key.KeyType})";

        if (!await Dialogs.ConfirmAsync(this, "Delete Key", $"Delete {what}?\n\n{detail}\n\nThis cannot be undone.", "Delete"))
            return;

        try
        {
            using var db = new AppDbContext();
            var repo = CreateRepository(db);
            await repo.DeleteAsync(_currentId);
            // Cleared before reloading so _currentId no longer points at the deleted row.
            ClearForm();
            await LoadAsync();
            TxtStatus.Text = "Deleted. Any card profiles using it no longer reference a key.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Failed to delete: {ex.Message}";
        }
    }

    /// <summary>
    /// Counts a profile once even when it uses the key in several of its seven slots. Any failure
    /// reads as 0, so the warning then says no profile uses the key.
    /// </summary>
    private static async System.Threading.Tasks.Task<int> CountCardsUsingAsync(int keyId)
    {
        try
        {
            using var db = new AppDbContext();
            return await db.CardProfiles.CountAsync(c =>
                c.ZmkKeyId == keyId || c.ZpkKeyId == keyId || c.AcKeyId == keyId ||
                c.SmiKeyId == keyId || c.SmcKeyId == keyId || c.PvkKeyId == keyId ||
                c.CvkKeyId == keyId);
        }
        catch { return 0; }
    }

    private void BtnNew_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing the selection first keeps KeysGrid_SelectionChanged from refilling the form
        // after it is emptied; that handler returns early on a null item.
        KeysGrid.SelectedItem = null;
        ClearForm();
    }

    private void ClearForm()
    {
        _currentId = 0;
        CmbKeyType.SelectedItem = null;
        TxtDescription.Text = string.Empty;
        TxtValue.Text       = string.Empty;
        TxtStatus.Text      = string.Empty;
        RefreshKcv();
    }

    // -------------------------------------------------------------------------
    // Live KCV
    // -------------------------------------------------------------------------

    private void TxtValue_Changed(object? sender, TextChangedEventArgs e) => RefreshKcv();

    /// <summary>
    /// Recomputes the KCV as the value is typed, so an operator setting up a key
    /// can see immediately that what they read off paper matches what was entered.
    /// When no KCV can be computed, the helper's reason is shown instead, or "-".
    /// </summary>
    private void RefreshKcv()
    {
        if (TxtKcv is null) return; // fires during InitializeComponent, before the field is wired
        // TxtValue.Text is passed raw, so the KCV shown while typing may differ from the cleaned
        // value Save stores.
        TxtKcv.Text = GalmeVik.Core.Crypto.EmvCryptoHelper.TryComputeKcv(TxtValue.Text, out var kcv, out var error)
            ? kcv
            : error ?? "-";
    }
}
