using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalmeVik.Views;

/// <summary>
/// Prompt for setting or changing the master password.
/// </summary>
public partial class MasterPasswordDialog : Window
{
    private const int MinimumLength = 8;

    public MasterPasswordDialog(bool changing = false)
    {
        InitializeComponent();

        // Only the wording changes. Validation and the result are the same for setting and
        // changing.
        if (changing)
        {
            Title = "Change Master Password";
            TitleText.Text = "Change master password";
            BtnApply.Content = "Change password";
        }

        // Hand keyboard focus to the first field the moment the window is on
        // screen, so typing works immediately.
        Opened += (_, _) => TxtPassword.Focus();
    }

    /// <summary>
    /// The password entered. Read it only from a dialog that came back with a
    /// true result.
    /// </summary>
    public string Password { get; private set; }

    private void Password_Changed(object? sender, TextChangedEventArgs e)
    {
        var password = TxtPassword.Text ?? string.Empty;
        var confirm = TxtConfirm.Text ?? string.Empty;

        // Length is checked before the match, so a short password only ever reports its length. An
        // empty first field shows nothing, so a fresh dialog opens without an error.
        string? problem = password.Length switch
        {
            0 => null,
            < MinimumLength => $"Use at least {MinimumLength} characters.",
            _ => confirm.Length > 0 && confirm != password
                ? "The two entries do not match."
                : null
        };

        StatusText.Text = problem ?? string.Empty;
        StatusText.IsVisible = problem is not null;
        // Enabling is decided apart from the message. A typed password with an empty confirmation
        // shows no error but still leaves Apply disabled.
        BtnApply.IsEnabled = password.Length >= MinimumLength && confirm == password;
    }

    private void BtnApply_Click(object? sender, RoutedEventArgs e)
    {
        // Apply is enabled only when the text is at least eight characters long, so Text is not
        // null here.
        Password = TxtPassword.Text!;
        Close(true);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
