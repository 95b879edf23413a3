using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;

namespace GalmeVik.Data.Repositories;

public class TestSuiteRepository
{
    private readonly AppDbContext _ctx;

    public TestSuiteRepository(AppDbContext ctx) => _ctx = ctx;

    /// <summary>
    /// Idempotent migration: bring older TestSuite / TestCase rows up to
    /// the current shape by adding any missing columns, then link rows to their Spec.
    /// Errors are swallowed.
    /// </summary>
    public static void EnsureSchema()
    {
        try
        {
            AddMissingColumns("TestCases", new (string, string)[]
            {
                ("ResponseEnabled",         "INTEGER NOT NULL DEFAULT 0"),
                ("ResponseMti",             "TEXT    NOT NULL DEFAULT ''"),
                ("ResponseFieldValuesJson", "TEXT    NOT NULL DEFAULT '{}'"),
                ("ValidationEnabled",       "INTEGER NOT NULL DEFAULT 1"),
                ("SpecId",                  "INTEGER NULL"),
                ("ReversalEnabled",         "INTEGER NOT NULL DEFAULT 0"),
                ("ReversalMti",             "TEXT    NOT NULL DEFAULT ''"),
                ("ReversalFieldValuesJson", "TEXT    NOT NULL DEFAULT '{}'"),
                ("ReversalDelaySeconds",    "INTEGER NOT NULL DEFAULT 0"),
            });

            AddMissingColumns("TestSuites", new (string, string)[]
            {
                ("SpecId", "INTEGER NULL"),
            });

            // Must run after the SpecId columns exist, otherwise the UPDATE fails and the catch
            // below hides it, leaving rows unlinked.
            BackfillSpecIds();
        }
        catch { }
    }

    /// <summary>
    /// Opens its own context and connection per table so it can run before any repository instance
    /// exists.
    /// </summary>
    private static void AddMissingColumns(string table, IReadOnlyList<(string name, string sql)> columns)
    {
        using var ctx = new AppDbContext();
        using var conn = ctx.Database.GetDbConnection();
        conn.Open();

        var existingCols = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            // Table names cannot be bound as parameters, so they are interpolated; only the fixed
            // names passed by EnsureSchema reach here.
            cmd.CommandText = $"PRAGMA table_info({table});";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read()) existingCols.Add(rdr.GetString(1));
        }

        foreach (var (name, sql) in columns)
        {
            // SQLite column names are case-insensitive, so the comparison is too.
            if (existingCols.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {name} {sql};";
            cmd.ExecuteNonQuery();
        }

        conn.Close();
    }

    /// <summary>
    /// Backfill: for rows that still have the legacy <c>Spec</c> / <c>SpecProfileName</c>
    /// text but lack a <c>SpecId</c>, look up the corresponding Specs.ID and set it.
    /// Runs on every call but the WHERE clauses make it a no-op once all rows are linked.
    /// </summary>
    private static void BackfillSpecIds()
    {
        using var ctx = new AppDbContext();
        var targets = new[]
        {
            ("TestSuites", "Spec"),
            ("TestCases", "SpecProfileName"),
            ("MessageLogs", "SpecProfileName"),
        };
        foreach (var (tbl, textCol) in targets)
        {
            // The EXISTS guard keeps rows whose name matches no Spec at NULL instead of writing a
            // NULL subquery result; if several Specs share a name, the subquery's first row wins.
            ctx.Database.ExecuteSqlRaw($@"
                UPDATE {tbl}
                   SET SpecId = (SELECT s.ID FROM Specs s WHERE s.Name = {tbl}.{textCol})
                 WHERE SpecId IS NULL
                   AND {textCol} IS NOT NULL
                   AND {textCol} <> ''
                   AND EXISTS (SELECT 1 FROM Specs s WHERE s.Name = {tbl}.{textCol});");
        }
    }

    public async Task<List<TestSuites>> GetAllAsync()
    {
        return await _ctx.TestSuites
            .Include(s => s.TestCases)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Suites owned by the given Spec, plus suites with a null SpecId (legacy / unassigned).
    /// Suites with a different SpecId are excluded.
    /// Also filters TestCases to those whose SpecId matches too; cases with a
    /// null SpecId are always included (legacy / unassigned).
    /// </summary>
    public async Task<List<TestSuites>> GetBySpecAsync(int? specId)
    {
        // A null spec means no filter, so every suite and every case is returned.
        if (specId is null) return await GetAllAsync();
        int id = specId.Value;
        // Read untracked: this context would take the cases filtered out below as removed from
        // their suite, and a later SaveChanges on it would delete them.
        var suites = await _ctx.TestSuites
            .AsNoTracking()
            .Include(s => s.TestCases)
            .Where(s => s.SpecId == id || s.SpecId == null)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // Filter the loaded TestCases collection in-memory so the other-spec
        // ones don't appear in the tree.
        foreach (var s in suites)
            s.TestCases = s.TestCases.Where(tc => tc.SpecId == id || tc.SpecId == null).ToList();

        return suites;
    }

    public async Task<TestSuites?> GetByIdAsync(int id)
    {
        // FindAsync does not load TestCases, so the returned suite's list stays empty unless the
        // context already tracks them.
        return await _ctx.TestSuites.FindAsync(id);
    }

    public async Task<TestSuites> SaveAsync(TestSuiteDto dto)
    {
        // Id 0 means a new suite; any other Id must exist or KeyNotFoundException is thrown.
        var entity = dto.Id == 0
            ? new TestSuites { CreatedAt = DateTime.UtcNow.ToString("o") }
            : await _ctx.TestSuites.FindAsync(dto.Id)
              ?? throw new KeyNotFoundException($"TestSuite {dto.Id} not found.");

        entity.Name   = dto.Name;
        // Only SpecId is written here; the denormalised Spec text is left as it was.
        entity.SpecId = dto.SpecId;

        if (dto.Id == 0) _ctx.TestSuites.Add(entity);

        await _ctx.SaveChangesAsync();
        return entity;
    }

    public async Task DeleteAsync(int id)
    {
        var entity = await _ctx.TestSuites.FindAsync(id);
        if (entity is null) return;
        _ctx.TestSuites.Remove(entity);
        await _ctx.SaveChangesAsync();
    }
}

public class TestSuiteDto
{
    public int     Id     { get; set; }
    public int?    SpecId { get; set; }
    public string  Name   { get; set; } = string.Empty;
}
