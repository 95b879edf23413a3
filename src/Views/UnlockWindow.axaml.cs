/*
 * Password prompt that gates startup. The unlock button passes the typed text to KeyStore.Unlock;
 * on success, App.CompleteStartup builds the main window, which is registered with the desktop
 * lifetime and shown before this window closes. Each failure shows a status message and reselects
 * the password box, and the next non-Enter keystroke hides that message. Quit shuts the whole
 * application down when a classic desktop lifetime is present.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalmeVik.Data.Services;

namespace GalmeVik.Views;

/// <summary>
/// Shown at launch when this database is password-protected.
/// </summary>
public partial class UnlockWindow : Window
{
    /// <summary>
    /// Counts only wrong passwords, not empty input or read errors; from the third, the hint line
    /// appears.
    /// </summary>
    private int _attempts;

    public UnlockWindow()
    {
        InitializeComponent();
        Opened += (_, _) => TxtPassword.Focus();
    }

    private void TxtPassword_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter leaves the message in place, and any other key hides it.
        if (StatusText.IsVisible && e.Key != Key.Enter)
            StatusText.IsVisible = false;
    }

    private void BtnUnlock_Click(object? sender, RoutedEventArgs e) => TryUnlock();

    private void TryUnlock()
    {
        var password = TxtPassword.Text ?? string.Empty;
        if (password.Length == 0)
        {
            Fail("Enter the master password.");
            return;
        }

        bool ok;
        try { ok = KeyStore.Unlock(password); }
        catch (Exception ex)
        {
            Fail($"The key store could not be read: {ex.Message}");
            return;
        }

        if (!ok)
        {
            _attempts++;
            Fail("That password did not unlock this database.");
            HintText.Text = _attempts >= 3
                ? "There is no recovery for a lost master password."
                : string.Empty;
            return;
        }

        var main = App.CompleteStartup();
        // Without a classic desktop lifetime the main window is still shown, just not registered.
        if (global::Avalonia.Application.Current?.ApplicationLifetime
            is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = main;
        main.Show();
        Close();
    }

    private void Fail(string message)
    {
        StatusText.Text = message;
        StatusText.IsVisible = true;
        // Selecting the rejected text lets the next attempt overwrite it directly.
        TxtPassword.SelectAll();
        TxtPassword.Focus();
    }

    private void BtnQuit_Click(object? sender, RoutedEventArgs e)
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime
            is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else
            Close();
    }
}
