/*
 * Creates or edits one test suite record. When the window opens it loads every spec, sorted by
 * name, into a combo box and fills the fields either from the stored suite or from defaults. Save
 * checks the name, builds a DTO and hands it to the repository inside a fresh database context,
 * then closes the window. IsSaved and SavedSuite hold the outcome after closing. Load and save
 * failures appear in a small dialog built in code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;

namespace GalmeVik.Views;

public partial class TestSuiteEditorWindow : Window
{
    /// <summary>
    /// Null means create mode. Any value is sent as the DTO Id on save.
    /// </summary>
    private readonly int? _suiteId;
    /// <summary>
    /// In create mode this spec is preselected if it is among the loaded specs.
    /// </summary>
    private readonly int? _defaultSpecId;

    public bool IsSaved { get; private set; }
    public GalmeVik.Data.Models.TestSuites? SavedSuite { get; private set; }

    /// <summary>
    /// ToString returns Name so the combo box shows the name while SelectedItem keeps the Id for
    /// saving.
    /// </summary>
    private sealed record SpecChoice(int Id, string Name)
    {
        public override string ToString() => Name;
    }

    public TestSuiteEditorWindow(
        int? suiteId = null,
        int? defaultSpecId = null)
    {
        InitializeComponent();
        _suiteId = suiteId;
        _defaultSpecId = defaultSpecId;

        // Loading starts on Opened, so any error dialog has this open window as its owner.
        Opened += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            using var db = new AppDbContext();
            var specs = await db.Specs
                .OrderBy(spec => spec.Name)
                .Select(spec => new SpecChoice(spec.Id, spec.Name))
                .ToListAsync();

            CmbSpec.ItemsSource = specs;

            if (_suiteId.HasValue)
            {
                var suiteId = _suiteId.Value;
                TxtHeader.Text = "Edit Test Suite";
                Title = "Edit Test Suite";
                var suite = await new TestSuiteRepository(db).GetByIdAsync(suiteId);
                // If no suite matches the id, execution falls through to the create-mode setup,
                // while _suiteId is still sent on save.
                if (suite is not null)
                {
                    TxtName.Text = suite.Name;
                    CmbSpec.SelectedItem = specs.FirstOrDefault(choice => choice.Id == suite.SpecId);
                    return;
                }
            }

            TxtHeader.Text = "New Test Suite";
            Title = "New Test Suite";
            // With specs A(3) and B(1) and a default of 5, nothing matches, so A(3) is selected,
            // being first by name. With no specs, the selection stays null.
            CmbSpec.SelectedItem =
                specs.FirstOrDefault(choice => choice.Id == _defaultSpecId) ??
                specs.FirstOrDefault();
        }
        catch (Exception ex)
        {
            await ShowMessage("Load Error", $"Failed to open test suite: {ex.Message}");
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Trimming makes an all-space name empty, so the check below rejects it. No selection
        // gives a null SpecId.
        var dto = new TestSuiteDto
        {
            Id = _suiteId ?? 0,
            Name = TxtName.Text?.Trim() ?? string.Empty,
            SpecId = (CmbSpec.SelectedItem as SpecChoice)?.Id
        };

        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            await ShowMessage("Validation Error", "Please enter a test suite name.");
            return;
        }

        try
        {
            using var db = new AppDbContext();
            SavedSuite = await new TestSuiteRepository(db).SaveAsync(dto);
            // This runs only after SaveAsync succeeds. On an exception the window stays open.
            IsSaved = true;
            Close();
        }
        catch (Exception ex)
        {
            await ShowMessage("Save Error", $"Failed to save test suite: {ex.Message}");
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        IsSaved = false;
        Close();
    }

    /// <summary>
    /// Awaits a fixed-size modal dialog. The OK button handles both Enter and Escape, so the caller
    /// resumes after any of these closes it.
    /// </summary>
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

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14
        });

        var button = new Button
        {
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Avalonia.Thickness(20, 8),
            Background = Avalonia.Media.Brushes.DodgerBlue,
            Foreground = Avalonia.Media.Brushes.White
        };
        button.Click += (_, _) => dialog.Close();
        panel.Children.Add(button);

        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }
}
