/*
 * Holds an editable copy of one ValidationRule's fields for a grid row and raises change
 * notifications when they change. The computed NeedsValue and ValueHint depend only on Operator,
 * so the Operator setter raises change events for them too. The other setters notify only their
 * own property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalmeVik.Data.Models;

namespace GalmeVik.Views;

/// <summary>One row of a validation rule, bound to the rule editor grid.</summary>
public class RuleItem : INotifyPropertyChanged
{
    private int _fieldNumber;
    private ValidationOperator _operator;
    private string _expectedValue = "";
    private string _description = "";

    /// <summary>
    /// Enum values in ascending order of their underlying values, computed once and shared by every
    /// row.
    /// </summary>
    public static IReadOnlyList<ValidationOperator> AllOperators { get; } = System.Enum.GetValues<ValidationOperator>();
    public IReadOnlyList<ValidationOperator> Operators => AllOperators;

    /// <summary>
    /// Copies values out of the rule; edits to the row are not written back to it.
    /// </summary>
    public static RuleItem From(ValidationRule rule) => new()
    {
        FieldNumber = rule.FieldNumber,
        Operator = rule.Operator,
        ExpectedValue = rule.ExpectedValue,
        Description = rule.Description
    };

    /// <summary>Whether the selected operator uses an expected value at all — Present and Absent don't.</summary>
    public bool NeedsValue
    {
        get
        {
            ValidationOperator op = Operator;
            // Only Present and Absent count as taking no value; every other operator, including
            // any added later, needs one.
            bool unary = op == ValidationOperator.Present || op == ValidationOperator.Absent;
            return !unary;
        }
    }

    /// <summary>Tooltip for the Expected value cell; what it means depends on the operator.</summary>
    public string ValueHint => Operator switch
    {
        ValidationOperator.Present => "not used",
        ValidationOperator.Absent => "not used",
        ValidationOperator.Regex => "regular expression",
        _ => "expected value"
    };

    public int FieldNumber
    {
        get => _fieldNumber;
        set { _fieldNumber = value; OnPropertyChanged(); }
    }

    public ValidationOperator Operator
    {
        get => _operator;
        set
        {
            _operator = value;
            OnPropertyChanged();
            // Without these two notifications a bound view would keep showing the old NeedsValue
            // and ValueHint after the operator changes.
            OnPropertyChanged(nameof(NeedsValue));
            OnPropertyChanged(nameof(ValueHint));
        }
    }

    public string ExpectedValue
    {
        get => _expectedValue;
        set { _expectedValue = value; OnPropertyChanged(); }
    }

    public string Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
