/*
 * Shows logged messages in a grid, optionally limited to one profile, with a detail pane for the
 * selected row and a confirmed clear action. Each load opens a fresh AppDbContext, asks
 * MessageLogRepository for up to 1000 recent entries for the current profile id, and refills the
 * observable collection bound to the grid. The profile id and name are shared state, set by the
 * constructor or RetargetProfileAsync. The id scopes queries and deletes, while the name only
 * labels the title, summary and prompt. The first load runs when the window opens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;

namespace GalmeVik.Views;

/// <summary>
/// Diagnostic view of recent messages sent/received.
/// </summary>
public partial class MessageLogWindow : Window
{
    private int? _activeProfileId;
    private string? _activeProfileName;

    /// <summary>
    /// The grid is bound to this one collection for the window's lifetime, so reloads clear and
    /// refill it instead of assigning a new ItemsSource.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<MessageLogRow> _rows
        = new System.Collections.ObjectModel.ObservableCollection<MessageLogRow>();

    public MessageLogWindow(int? activeProfileId = null, string? activeProfileName = null)
    {
        InitializeComponent();
        _activeProfileId = activeProfileId;
        _activeProfileName = activeProfileName;
        LogGrid.ItemsSource = _rows;
        if (!string.IsNullOrWhiteSpace(activeProfileName))
            Title = $"Message Log — {activeProfileName}";
        // Loading is deferred to Opened, so the constructor does no database work.
        Opened += async (_, _) => await LoadAsync();
    }

    /// Move an already-open Message Log onto a different profile — filters and
    /// labels the title for the new selection, then reloads.
    public async System.Threading.Tasks.Task RetargetProfileAsync(int? activeProfileId, string? activeProfileName)
    {
        // Both fields are replaced before reloading because Refresh and Clear read them later.
        _activeProfileId = activeProfileId;
        _activeProfileName = activeProfileName;
        Title = string.IsNullOrWhiteSpace(activeProfileName)
            ? "Message Log"
            : $"Message Log — {activeProfileName}";
        await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            using var db = new AppDbContext();
            var repo = new MessageLogRepository(db);
            // The id may be null. How that scopes the query, and the oldest-first order the
            // summary reports, come from GetRecentAsync.
            var entries = await repo.GetRecentAsync(_activeProfileId, limit: 1000);
            // Rows are cleared only after the query returns, so a failed load keeps the previous
            // rows and shows the error in the summary.
            _rows.Clear();
            foreach (var e in entries) _rows.Add(MessageLogRow.From(e));
            var scope = string.IsNullOrWhiteSpace(_activeProfileName)
                ? "" : $" for profile \"{_activeProfileName}\"";
            // For example, 3 entries for profile "Main" give: 3 message(s) for profile "Main" ·
            // oldest first.
            TxtSummary.Text = _rows.Count == 0
                ? $"No messages logged yet{scope}."
                : $"{_rows.Count} message(s){scope} · oldest first";
            // The old selection's detail no longer matches the refilled rows, so the pane is
            // emptied.
            TxtDetail.Text = string.Empty;
        }
        catch (System.Exception ex)
        {
            TxtSummary.Text = $"Failed to load: {ex.Message}";
        }
    }

    private void LogGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, for example after a reload, the pane shows an empty string.
        TxtDetail.Text = (LogGrid.SelectedItem as MessageLogRow)?.Detail ?? string.Empty;
    }

    /// <summary>
    /// LoadAsync catches its own exceptions, so this async void handler does not throw.
    /// </summary>
    private async void BtnRefresh_Click(object? sender, RoutedEventArgs e) => await LoadAsync();

    private async void BtnClear_Click(object? sender, RoutedEventArgs e)
    {
        var scope = string.IsNullOrWhiteSpace(_activeProfileName)
            ? "all logged messages"
            : $"logged messages for profile \"{_activeProfileName}\"";
        var confirm = await ShowConfirm("Clear Log", $"Delete {scope}? This cannot be undone.");
        // Cancel, the Escape key (IsCancel) and closing the dialog all leave the result false.
        if (!confirm) return;
        try
        {
            using var db = new AppDbContext();
            var repo = new MessageLogRepository(db);
            await repo.ClearAsync(_activeProfileId);
            // Reloads so the grid and summary show what remains after deletion.
            await LoadAsync();
        }
        catch (System.Exception ex)
        {
            TxtSummary.Text = $"Failed to clear: {ex.Message}";
        }
    }

    private async System.Threading.Tasks.Task<bool> ShowConfirm(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        // The Clear button's handler captures this local, and only that handler sets it to true.
        var result = false;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 12 };
        var btnCancel = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Padding = new Avalonia.Thickness(20, 8)
        };
        // Dynamic resources let the Cancel button follow the current theme, while Clear uses a
        // fixed red.
        btnCancel.Bind(Button.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BgMuted"));
        btnCancel.Bind(Button.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Slate"));
        btnCancel.Click += (_, _) => dialog.Close();
        var btnOk = new Button
        {
            Content = "Clear",
            Padding = new Avalonia.Thickness(20, 8),
            Background = new SolidColorBrush(Color.Parse("#DC2626")),
            Foreground = Brushes.White
        };
        btnOk.Click += (_, _) => { result = true; dialog.Close(); };
        buttons.Children.Add(btnCancel);
        buttons.Children.Add(btnOk);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // Awaiting the modal dialog owned by this window delays the return until the dialog
        // closes, so result reflects the user's choice.
        await dialog.ShowDialog(this);
        return result;
    }
}
