using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Data.Models;
using GalmeVik.Engine.Execution;

namespace GalmeVik.Views;

/// <summary>
/// Collects the pass conditions for a test case's expected reply, as a rule list the engine
/// parses with <see cref="TestCaseExecutor.ParseRules"/>.
/// </summary>
public partial class ValidationRulesWindow : Window
{
    private readonly System.Collections.ObjectModel.ObservableCollection<RuleItem> _rules =
        new System.Collections.ObjectModel.ObservableCollection<RuleItem>();

    /// <summary>
    /// True only after Apply; a cancelled or closed window leaves ValidationRulesJson at "[]".
    /// </summary>
    public bool IsApplied { get; private set; }

    /// <summary>Canonical JSON of the saved rules; "[]" until rules are applied.</summary>
    public string ValidationRulesJson { get; private set; } = "[]";

    /// <summary>An empty rule list; the XAML compiler needs a parameterless constructor.</summary>
    public ValidationRulesWindow() : this(null) { }

    public ValidationRulesWindow(string? existingJson)
    {
        InitializeComponent();

        foreach (ValidationRule rule in TestCaseExecutor.ParseRules(existingJson))
        {
            _rules.Add(RuleItem.From(rule));
        }

        RulesGrid.ItemsSource = _rules;
        // Subscribed after the initial load so it fires only on user edits; the explicit call
        // below sets the text for loaded rules.
        _rules.CollectionChanged += (_, _) => UpdateSummary();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        TxtSummary.Text = _rules.Count == 0
            ? "No rules: any reply that parses will pass."
            : $"{_rules.Count} rule(s). All must hold for the case to pass.";
    }

    private void BtnAddRule_Click(object? sender, RoutedEventArgs e)
    {
        _rules.Add(new RuleItem { FieldNumber = 39, Operator = ValidationOperator.Equals });
    }

    /// <summary>
    /// Does nothing if any Equals rule on field 39 exists, whatever its expected value, so a click
    /// never adds a second, conflicting one.
    /// </summary>
    private void BtnAddApproved_Click(object? sender, RoutedEventArgs e)
    {
        // The rule almost every authorization test wants: the host placed 39 = 00.
        if (_rules.Any(r => r.FieldNumber == 39 && r.Operator == ValidationOperator.Equals))
            return;

        _rules.Add(new RuleItem
        {
            FieldNumber = 39,
            Operator = ValidationOperator.Equals,
            ExpectedValue = "00",
            Description = "Approved"
        });
    }

    /// <summary>
    /// async void because it is an event handler; an empty list skips the prompt entirely.
    /// </summary>
    private async void BtnClear_Click(object? sender, RoutedEventArgs e)
    {
        if (_rules.Count == 0)
            return;

        bool confirmed = await Dialogs.ConfirmAsync(
            this, "Clear rules", $"Remove all {_rules.Count} rule(s)?", "Clear");
        if (confirmed)
            _rules.Clear();
    }

    private void BtnDeleteRule_Click(object? sender, RoutedEventArgs e)
    {
        // Tag is bound to the row's RuleItem, so the delete removes exactly the row whose button
        // was clicked.
        if (sender is Button btn && btn.Tag is RuleItem rule)
        {
            _rules.Remove(rule);
        }
    }

    /// <summary>
    /// Blanks ExpectedValue for operators whose NeedsValue is false, so stale text left in a
    /// disabled cell is never saved, and null text or notes are stored as empty strings.
    /// </summary>
    private void BtnApply_Click(object? sender, RoutedEventArgs e)
    {
        List<ValidationRule> rules = _rules.Select(r => new ValidationRule(
            r.FieldNumber,
            r.Operator,
            r.NeedsValue ? r.ExpectedValue ?? string.Empty : string.Empty,
            r.Description ?? string.Empty)).ToList();

        // The engine reads the same shape with its own field names; persist that, not the view's.
        ValidationRulesJson = JsonSerializer.Serialize(rules);

        IsApplied = true;
        Close(true);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
