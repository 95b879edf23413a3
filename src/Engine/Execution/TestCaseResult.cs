using GalmeVik.Data.Models;

namespace GalmeVik.Engine.Execution;

/// <summary>
/// Outcome of one <see cref="TestCase"/>
/// </summary>
public record TestCaseResult(
    TestCase TestCase,
    bool Passed,
    string RequestHex,
    string? ResponseHex,
    Core.Iso8583.Models.IsoMessage? ParsedResponse,
    List<ValidationResult> ValidationResults,
    TimeSpan? ResponseTime,
    string? ErrorMessage,
    DateTime ExecutedAt)
{
    /// <summary>Pass, Fail, Sent or Error, for the outcome column. With validation off the
    /// test case simply sent and got a reply, so it is Sent rather than a Fail or a Pass.</summary>
    public string Outcome => ErrorMessage != null ? "Error" : !TestCase.ValidationEnabled ? "Sent" : Passed ? "Pass" : "Fail";
    /// <summary>
    /// When validation is on and all rules passed, nothing is joined and the summary is an empty
    /// string.
    /// </summary>
    public string Summary => ErrorMessage
        ?? (TestCase.ValidationEnabled
            ? string.Join("; ", ValidationResults.Where(v => !v.Passed).Select(v => v.Message))
            : "Validation off for this test case.");
}

/// <summary>
/// Outcome of one <see cref="ValidationRule"/>.
/// </summary>
public record ValidationResult(ValidationRule Rule, bool Passed, string? ActualValue, string Message);
