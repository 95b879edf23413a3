/*
 * Builds modal dialogs in code and awaits them. Each public method gets a window with wrapped
 * message text and an empty right-aligned button row from CreateShell. It then adds its own
 * buttons and awaits ShowDialog on the owner. The click handlers set a captured local before
 * closing the window, so the returned bool reports which button was pressed. Colours come from
 * dynamic resource keys, so they follow resource changes while a dialog is open.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalmeVik.Views;

/// In-app confirmation dialogs.
public static class Dialogs
{
    /// <summary>
    /// Returns true only if the confirm button was clicked; Cancel, Escape or closing the window
    /// from its frame all leave confirmed false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText = "Delete")
    {
        var confirmed = false;

        var dialog = CreateShell(title, message, out var buttons);

        var cancel = QuietButton("Cancel");
        // IsCancel lets Escape press this button, so Escape closes the dialog as a cancel.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => dialog.Close();

        var confirm = DangerButton(confirmText);
        confirm.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };

        // Adding order sets left-to-right order, which puts Cancel left of the confirm button.
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        // ShowDialog completes after Close, and by then the confirm handler has already set
        // confirmed.
        await dialog.ShowDialog(owner);
        return confirmed;
    }

    /// Confirmation with a proceed button — for actions that are allowed but
    /// irreversible or otherwise worth a second look.
    public static async Task<bool> WarnAsync(Window owner, string title, string message, string proceedText)
    {
        var proceed = false;

        var dialog = CreateShell(title, message, out var buttons);

        var cancel = QuietButton("Go back");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => dialog.Close();

        // Same flow as ConfirmAsync, but the proceed button uses the primary fill instead of the
        // danger fill.
        var go = PrimaryButton(proceedText);
        go.Click += (_, _) =>
        {
            proceed = true;
            dialog.Close();
        };

        buttons.Children.Add(cancel);
        buttons.Children.Add(go);
        await dialog.ShowDialog(owner);
        return proceed;
    }

    public static async Task MessageAsync(Window owner, string title, string message)
    {
        var dialog = CreateShell(title, message, out var buttons);

        var ok = PrimaryButton("OK");
        // With both IsDefault and IsCancel set, Enter and Escape each press OK and close the
        // dialog.
        ok.IsDefault = true;
        ok.IsCancel = true;
        ok.Click += (_, _) => dialog.Close();

        buttons.Children.Add(ok);
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// The button row is handed back empty through the out parameter, so callers must fill it
    /// before showing the window. The width stays fixed at 460 while the height fits the content.
    /// </summary>
    private static Window CreateShell(string title, string message, out StackPanel buttons)
    {
        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Slate"));

        buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 20 };
        panel.Children.Add(text);
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        dialog.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Bg"));
        return dialog;
    }

    /// <summary>
    /// Gives every dialog button the same padding, corners and font size; the colour helpers then
    /// set only background and foreground.
    /// </summary>
    private static Button Shell(string content)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(6),
            FontSize = 14
        };
        return button;
    }

    private static Button QuietButton(string content)
    {
        var button = Shell(content);
        button.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BgMuted"));
        button.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Slate"));
        return button;
    }

    private static Button DangerButton(string content)
    {
        var button = Shell(content);
        button.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DangerFill"));
        // White is a fixed brush rather than a resource, so this text colour does not follow
        // resource changes.
        button.Foreground = Brushes.White;
        return button;
    }

    private static Button PrimaryButton(string content)
    {
        var button = Shell(content);
        button.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryFill"));
        button.Foreground = Brushes.White;
        return button;
    }
}
