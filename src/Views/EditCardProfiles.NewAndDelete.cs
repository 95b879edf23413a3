/*
 * Handles the "New" and "Delete" commands of the card profile editor, resets the edit form,
 * selects grid rows by id and shows a simple modal message box. Delete asks for confirmation,
 * removes the record through a repository on a short-lived AppDbContext, then clears the form and
 * reloads the list. ClearForm stops the debounced recalculation and sets the trigger-suspension
 * flag while every field is reset, so change handlers don't react to the reset. The same timer is
 * stopped when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeVik.Core;
using GalmeVik.Core.Cards;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GalmeVik.Views;

/// <summary>
/// Window to manage card profiles: add, edit and delete card profiles.
/// </summary>
public partial class EditCardProfiles : Window
{
    #region Event Handlers

    private async void BtnDelete_Click(object? sender, RoutedEventArgs e)
    {
        // An id of 0 means no stored profile is loaded; ClearFormCore sets it back to 0.
        if (_currentId == 0)
        {
            await ShowMessage("Delete", "Please select a card profile to delete.");
            return;
        }

        // Falls back to a generic phrase when the name box is blank, so the prompt never shows
        // empty quotes.
        var profileDisplay = string.IsNullOrWhiteSpace(TxtName.Text) ? "this card profile" : $"\"{TxtName.Text}\"";
        var confirmed = await Dialogs.ConfirmAsync(this, "Delete Card Profile",
            $"Delete {profileDisplay}?\n\nIts PAN, track data and key selections are removed. The keys themselves stay in the key store.\n\nThis cannot be undone.",
            "Delete");
        if (!confirmed) return;

        try
        {
            // A new context is created for this one operation and disposed when the try block
            // ends.
            using var db = new AppDbContext();
            await CreateRepository(db).DeleteAsync(_currentId);

            // The form is cleared before the reload so the deleted id is no longer held as the
            // current profile.
            ClearForm();
            await LoadProfilesAsync();
            await ShowMessage("Deleted", "Card profile deleted.");
        }
        catch (Exception ex)
        {
            // Any failure in the delete, the reset or the reload ends up here and is only
            // reported.
            await ShowMessage("Delete Error", $"Failed to delete card profile: {ex.Message}");
        }
    }

    private void BtnNew_Click(object? sender, RoutedEventArgs e)
    {
        // Clears the grid selection so no row stays highlighted while the form is blank.
        ProfilesDataGrid.SelectedItem = null;
        ClearForm();
    }

    private void TxtSearch_TextChanged(object? sender, TextChangedEventArgs e) => ApplyFilter();

    #endregion

    #region Data Operations & HSM Integration

    private void ClearForm()
    {
        // Cancel a debounced recalculation and block any pending one, so a tab switch / grid
        // shuffle fired right after "New"/Delete can't repopulate the just-cleared form.
        _recalcTimer.Stop();
        _recalcPending = false;

        // The previous flag value is restored instead of false, so a caller that had already
        // suspended triggers keeps them suspended.
        var old = _suspendTriggers;
        _suspendTriggers = true;
        try { ClearFormCore(); }
        finally { _suspendTriggers = old; }
    }

    private void ClearFormCore()
    {
        _currentId = 0;
        TxtName.Text = string.Empty;
        TxtDescription.Text = string.Empty;
        TxtPan.Text = string.Empty;
        TxtPanSeqNo.Text = string.Empty;
        TxtExpiry.Text = string.Empty;
        TxtServiceCode.Text = string.Empty;
        TxtCvv.Text = string.Empty;
        TxtCvv2.Text = string.Empty;
        TxtICvv.Text = string.Empty;
        TxtPvv.Text = string.Empty;
        // PVKI resets to "1" rather than to empty.
        TxtPvki.Text = "1";
        CmbArpcMethod.SelectedIndex = 0;
        TxtCsu.Text = string.Empty;
        RefreshArpcHint();
        TxtTrack2.Text = string.Empty;
        // Track 2 layout and the hand-edited flag are reset so they don't carry over from the
        // previous profile.
        _track2Layout = string.Empty;
        _track2HandEdited = false;
        TxtTrack2Hint.Text = string.Empty;
        TxtPin.Text = string.Empty;
        TxtPinBlock.Text = string.Empty;
        TxtPvvSource.Text = string.Empty;
        CmbZmkKey.SelectedItem = null;
        CmbZpkKey.SelectedItem = null;
        CmbAcKey.SelectedItem = null;
        CmbSmiKey.SelectedItem = null;
        CmbSmcKey.SelectedItem = null;
        CmbPvkKey.SelectedItem = null;
        CmbCvkKey.SelectedItem = null;
    }

    private void SelectProfile(int id)
    {
        // If no loaded profile has this id, FirstOrDefault yields null and the selection is
        // cleared.
        ProfilesDataGrid.SelectedItem = _profiles.FirstOrDefault(profile => profile.Id == id);
    }

    #endregion

    protected override void OnClosed(EventArgs e)
    {
        // Stops a pending recalculation from firing after the window has closed.
        _recalcTimer.Stop();
        base.OnClosed(e);
    }

    private static string ToHex(byte[] data)
    {
        // BitConverter gives dash-separated uppercase pairs, e.g. {0x0A, 0x1B} becomes "0A-1B",
        // which becomes "0A1B".
        return BitConverter.ToString(data).Replace("-", "");
    }

    private async Task ShowMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14 });

        // IsDefault and IsCancel are both set, so Enter and Escape each close the box.
        var okButton = new Button
        {
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Thickness(20, 8),
            Background = Avalonia.Media.Brushes.DodgerBlue,
            Foreground = Avalonia.Media.Brushes.White
        };
        okButton.Click += (_, _) => dialog.Close();
        panel.Children.Add(okButton);

        dialog.Content = panel;
        // Modal to this window; the task completes only after the box is closed, so awaiting
        // callers resume after dismissal.
        await dialog.ShowDialog(this);
    }
}
