using System.ComponentModel.DataAnnotations;

namespace GalmeVik.Data.Models;

public class TestSuites
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Denormalised display name. Authoritative is SpecId.</summary>
    public string Spec { get; set; } = string.Empty;

    /// <summary>The Spec this suite belongs to. Nullable for legacy / unassigned rows.</summary>
    public int? SpecId { get; set; }

    /// <summary>
    /// Stored as ISO 8601 "o" text, unlike the DateTime columns in other tables.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;

    // Navigation
    public List<TestCase> TestCases { get; set; } = new();
}

public class TestCase
{
    [Key]
    public int Id { get; set; }

    public int TestSuiteId { get; set; }
    /// <summary>
    /// null! only silences nullability; it stays unset until EF loads or attaches the suite.
    /// </summary>
    public TestSuites TestSuite { get; set; } = null!;

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    /// <summary>Denormalised display name. Authoritative is SpecId.</summary>
    public string SpecProfileName { get; set; } = string.Empty;

    /// <summary>Id of the <c>Spec</c>; null indicates an unassigned case. Backfilled from a matching <c>SpecProfileName</c>.</summary>
    public int? SpecId { get; set; }

    /// <summary>Id of the linked <c>CardProfile</c>; null indicates no card linked.</summary>
    public int? LinkedCardProfileId { get; set; }

    [MaxLength(4)]
    public string Mti { get; set; } = string.Empty;

    public string FieldValuesJson { get; set; } = "{}";

    /// <summary>
    /// JSON: [{"field": 2, "operator": "NotNull"}, {"field": 39, "operator": "Equals", "value": "00"}]
    /// </summary>
    public string ValidationRulesJson { get; set; } = "[]";

    /// <summary>
    /// True here matches the DEFAULT 1 in the schema upgrade, so old rows keep validating.
    /// </summary>
    public bool ValidationEnabled { get; set; } = true;

    // ── Expected server response (optional) ─────────────────────────────────
    public bool ResponseEnabled { get; set; }

    [MaxLength(4)]
    public string ResponseMti { get; set; } = string.Empty;

    public string ResponseFieldValuesJson { get; set; } = "{}";

    // ── Expected reversal (optional) ────────────────────────────────────────
    public bool ReversalEnabled { get; set; }

    [MaxLength(4)]
    public string ReversalMti { get; set; } = string.Empty;

    public string ReversalFieldValuesJson { get; set; } = "{}";

    /// <summary>Seconds to wait before the reversal.</summary>
    public int ReversalDelaySeconds { get; set; }

    /// <summary>
    /// Nothing here orders by it; callers must sort themselves.
    /// </summary>
    public int SortOrder { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

// ── Structured validation rule ────────────────────────────────────────────────

/// <summary>A single field-level validation rule for a test case.</summary>
public record ValidationRule(
    int FieldNumber,
    ValidationOperator Operator,
    string ExpectedValue,
    string Description = "");
