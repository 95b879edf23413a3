using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalmeVik.Core.Iso8583.Specs;

/// <summary>
/// Caches spec profiles and their database row ids. Both are keyed by profile name,
/// case-insensitively.
/// </summary>
public class SpecProfileLoader
{
    private readonly ILogger<SpecProfileLoader> _logger;
    private Dictionary<string, SpecProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _profileIds = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public SpecProfileLoader(ILogger<SpecProfileLoader> logger)
    {
        _logger = logger;
    }

    public void LoadAll()
    {
        // Fresh dictionaries replace the old ones first. If the database cannot be read, both
        // caches stay empty rather than stale.
        _profiles = new Dictionary<string, SpecProfile>(StringComparer.OrdinalIgnoreCase);
        _profileIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var db = new AppDbContext();
            // Rows come in name order. If two profiles resolve to the same name ignoring case, the
            // later row replaces the earlier one.
            var rows = db.Specs.OrderBy(spec => spec.Name).ToList();

            foreach (var row in rows)
            {
                // Catching per row lets one bad JSON document be logged and skipped without
                // stopping the rest.
                try
                {
                    var profile = JsonSerializer.Deserialize<SpecProfile>(row.Details, JsonOptions);
                    if (profile is null)
                    {
                        _logger.LogWarning("Spec row {SpecId} ({SpecName}) has empty or invalid details.", row.Id, row.Name);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(profile.Name))
                    {
                        profile.Name = row.Name;
                    }

                    // The key is the name inside the JSON. It may differ from the row's Name
                    // column and only falls back to it when blank.
                    _profiles[profile.Name] = profile;
                    _profileIds[profile.Name] = row.Id;
                    _logger.LogTrace("Loaded spec profile from database: {Name}", profile.Name);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load spec profile from database row {SpecId} ({SpecName}).", row.Id, row.Name);
                }
            }

            _logger.LogInformation("Loaded {Count} spec profile(s): {Names}",
                _profiles.Count, string.Join(", ", _profiles.Keys));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load spec profiles from database.");
        }
    }

    public SpecProfile? GetProfile(string name)
        => _profiles.TryGetValue(name, out var profile) ? profile : null;

    public int? GetProfileId(string name)
        => _profileIds.TryGetValue(name, out var id) ? id : null;

    public SpecProfile? GetProfileById(int id)
    {
        // Linear scan over the id map. A missing id yields a default pair whose Key is null.
        var name = _profileIds.FirstOrDefault(entry => entry.Value == id).Key;
        return name is null ? null : GetProfile(name);
    }

    public IReadOnlyList<SpecProfile> GetAll()
        => _profiles.Values.OrderBy(profile => profile.Name).ToList().AsReadOnly();

    public void SaveProfile(SpecProfile profile)
    {
        SaveProfile(profile, null);
    }

    public void SaveProfile(SpecProfile profile, int? id)
    {
        var json = JsonSerializer.Serialize(profile, JsonOptions);

        using var db = new AppDbContext();
        // With an id, the row is found by id, which allows renaming. Without one, it is matched by
        // the profile's current name.
        var sqlSpec = id is { } rowId
            ? db.Specs.FirstOrDefault(spec => spec.Id == rowId)
            : db.Specs.FirstOrDefault(spec => spec.Name == profile.Name);

        var previousName = sqlSpec?.Name;
        if (sqlSpec is null)
        {
            sqlSpec = new GalmeVik.Data.Models.Spec();
            db.Specs.Add(sqlSpec);
        }

        sqlSpec.Name = profile.Name;
        sqlSpec.Details = json;

        // Ordinal comparison means a case-only rename also drops the old keys. That is harmless
        // because the same entry is re-added below.
        if (previousName is not null && !string.Equals(previousName, profile.Name, StringComparison.Ordinal))
        {
            _profiles.Remove(previousName);
            _profileIds.Remove(previousName);
        }

        db.SaveChanges();

        // This runs after SaveChanges because a newly added row only has its Id then. The caller's
        // instance is cached as-is, so later mutations to it show up here.
        _profiles[profile.Name] = profile;
        _profileIds[profile.Name] = sqlSpec.Id;
    }

    public void Delete(int id)
    {
        using var db = new AppDbContext();
        var sqlSpec = db.Specs.FirstOrDefault(spec => spec.Id == id);
        if (sqlSpec is not null)
        {
            db.Specs.Remove(sqlSpec);
            db.SaveChanges();
        }

        // Cache entries are removed even when no database row matched the id.
        var name = _profileIds.FirstOrDefault(entry => entry.Value == id).Key;
        if (name is not null)
        {
            _profiles.Remove(name);
            _profileIds.Remove(name);
        }
    }
}
