using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalmeVik.Data;

/// <summary>
/// Brings an older local database up to the spec definitions shipped with this build.
///
/// A spec profile is a block of TLV tags and field expectations. A <i>test suite</i> stores only
/// profile ids, never a copy of a definition, so swapping the definition underneath an id in place
/// would silently change every suite that links it. Instead, this overwrites a profile only when it
/// recognises it as one the build itself seeded and it has not been hand-edited, and otherwise
/// leaves it as it is. Shipped profiles with no local counterpart are added.
/// </summary>
public static class SpecSync
{
    /// <summary>Setting holding the fingerprint of the shipped database that was last reconciled.</summary>
    private const string TemplateStampKey = "SpecSync.TemplateStamp";

    /// <summary>Folder, beside the runtime database, where the pre-update profile JSON is kept.</summary>
    private const string BackupFolder = "SpecBackups";

    /// <summary>Reconciles the runtime database with the one that ships in the output folder.</summary>
    public static void Apply(ILogger logger)
    {
        Apply(logger, DatabaseConfig.GetRuntimeDatabasePath(), DatabaseConfig.GetSeedDatabasePath());
    }

    /// <summary>Reconciles <paramref name="runtimePath"/> with the shipped database at <paramref name="templatePath"/>.</summary>
    public static void Apply(ILogger logger, string runtimePath, string templatePath)
    {
        try
        {
            if (!File.Exists(templatePath))
            {
                logger.LogWarning("No shipped database at {Path}; spec profiles left as they are.", templatePath);
                return;
            }

            // The stamp is checked before any schema change, so a start-up against an already
            // reconciled template only opens the runtime database to read one setting.
            string stamp = TemplateStamp(templatePath);
            if (string.Equals(stamp, ReadSetting(runtimePath, TemplateStampKey), StringComparison.Ordinal))
            {
                return; // already reconciled against this template
            }

            EnsureColumns(runtimePath);
            List<ShippedProfile> shipped = ReadShippedProfiles(templatePath);
            // An empty template leaves the stamp unwritten, so the check runs again on the next
            // start.
            if (shipped.Count == 0)
            {
                logger.LogWarning("The shipped database holds no spec profiles; nothing to reconcile.");
                return;
            }

            Merge(shipped, runtimePath, logger);
            // The stamp is written only after the merge commits. If the merge throws, the next
            // start retries the whole reconcile.
            WriteSetting(runtimePath, TemplateStampKey, stamp);
        }
        catch (Exception ex)
        {
            // Any failure is logged rather than thrown, so start-up continues. The open
            // transaction is disposed without commit and rolls back.
            logger.LogError(ex, "Could not update the spec profiles from the shipped database. The profiles already in the database are unchanged.");
        }
    }

    /// <summary>Merges the shipped definitions into the local database.</summary>
    private static void Merge(IReadOnlyList<ShippedProfile> shipped, string runtimePath, ILogger logger)
    {
        using SqliteConnection conn = Open(runtimePath, readOnly: false);
        List<LocalProfile> local = ReadLocalProfiles(conn);
        HashSet<string> shippedKeys = shipped.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);

        // A local profile can answer to at most one shipped definition.
        HashSet<int> claimed = new();

        // "edited" counts profiles that were deliberately not updated. It does not count failures.
        int added = 0, updated = 0, edited = 0;
        using SqliteTransaction tx = conn.BeginTransaction();

        foreach (ShippedProfile profile in shipped)
        {
            LocalProfile? match = Match(profile, local, shippedKeys, claimed);

            if (match is null)
            {
                Insert(conn, tx, profile);
                added++;
                logger.LogInformation("Added spec profile '{Name}' from the shipped database.", profile.Name);
                continue;
            }

            // Claiming the row before any further check keeps a later shipped profile from
            // matching it by id or name, even when this one is skipped as edited.
            claimed.Add(match.Id);
            string localHash = Hash(match.Details);

            if (string.Equals(localHash, profile.Hash, StringComparison.Ordinal))
            {
                // Already current; just make sure it is recognised for next time.
                if (match.ShippedKey != profile.Key || match.ShippedHash != localHash)
                    Stamp(conn, tx, match.Id, profile.Key, localHash);
                continue;
            }

            // Only a profile still matching the hash recorded when it was shipped is untouched. With no
            // recorded hash (an older database) an edit cannot be ruled out, so the profile is kept.
            bool untouched = !string.IsNullOrEmpty(match.ShippedHash) &&
                             string.Equals(localHash, match.ShippedHash, StringComparison.Ordinal);

            if (!untouched)
            {
                edited++;
                logger.LogWarning(
                    "Spec profile '{Name}' has local changes, so the newer shipped definition was not applied. " +
                    "Delete or rename it to take the new one.", match.Name);
                continue;
            }

            // The backup is written outside the transaction. If the commit later fails, the file
            // still exists although the row keeps its old definition.
            string? backup = Backup(runtimePath, match.Name, match.Details, logger);
            Update(conn, tx, match.Id, profile, keepName: match.Name);
            updated++;
            logger.LogInformation("Updated spec profile '{Name}' from the shipped database{Backup}. Its test cases and suites are untouched.",
                match.Name, backup is null ? string.Empty : $"; previous definition saved to {backup}");
        }

        // All inserts, updates and stamps land together or not at all.
        tx.Commit();
        if (added + updated + edited > 0)
            logger.LogInformation("Spec profiles reconciled: {Updated} updated, {Added} added, {Kept} kept as edited.", updated, added, edited);
    }

    /// <summary>
    /// Finds the row a shipped profile corresponds to: first by the shipped key it was written with,
    /// then, among rows that answer to no shipped key, by the same id, then by the same name.
    /// </summary>
    private static LocalProfile? Match(
        ShippedProfile profile, IReadOnlyList<LocalProfile> local, IReadOnlySet<string> shippedKeys, HashSet<int> claimed) =>
        local.FirstOrDefault(row => !claimed.Contains(row.Id) && !string.IsNullOrEmpty(row.ShippedKey) &&
                                    string.Equals(row.ShippedKey, profile.Key, StringComparison.Ordinal))
        ?? local.FirstOrDefault(row => !claimed.Contains(row.Id) &&
                                       (string.IsNullOrEmpty(row.ShippedKey) || !shippedKeys.Contains(row.ShippedKey)) &&
                                       row.Id == profile.Id)
        ?? local.FirstOrDefault(row => !claimed.Contains(row.Id) &&
                                       (string.IsNullOrEmpty(row.ShippedKey) || !shippedKeys.Contains(row.ShippedKey)) &&
                                       string.Equals(row.Name, profile.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Replaces the definition of the profile with <paramref name="id"/>, leaving its test cases alone.</summary>
    private static void Update(SqliteConnection conn, SqliteTransaction tx, int id, ShippedProfile profile, string keepName)
    {
        // The local name is kept: it is the one the user is working with.
        Execute(conn, tx,
            "UPDATE Specs SET Name = $name, Details = $details, ShippedKey = $key, ShippedHash = $hash WHERE ID = $id;",
            ("$name", keepName), ("$details", profile.Details), ("$key", profile.Key), ("$hash", profile.Hash), ("$id", id));
    }

    /// <summary>Adds a shipped profile the local database does not have yet.</summary>
    private static void Insert(SqliteConnection conn, SqliteTransaction tx, ShippedProfile profile)
    {
        Execute(conn, tx,
            "INSERT INTO Specs (Name, Details, ShippedKey, ShippedHash) VALUES ($name, $details, $key, $hash);",
            ("$name", profile.Name), ("$details", profile.Details), ("$key", profile.Key), ("$hash", profile.Hash));
    }

    /// <summary>Records that a local profile now carries a shipped definition.</summary>
    private static void Stamp(SqliteConnection conn, SqliteTransaction tx, int id, string key, string hash)
    {
        Execute(conn, tx, "UPDATE Specs SET ShippedKey = $key, ShippedHash = $hash WHERE ID = $id;",
            ("$key", key), ("$hash", hash), ("$id", id));
    }

    /// <summary>Stores the definition about to be replaced as a file beside the runtime database.</summary>
    /// <returns>The file path, or null when it could not be written (the update still proceeds).</returns>
    private static string? Backup(string runtimePath, string name, string details, ILogger logger)
    {
        try
        {
            // A path with no directory part falls back to the app data folder.
            string folder = Path.Combine(Path.GetDirectoryName(runtimePath) ?? DatabaseConfig.GetAppDataFolder(), BackupFolder);
            Directory.CreateDirectory(folder);

            // Characters not allowed in file names become '_'. The second-resolution local
            // timestamp keeps repeated updates of one profile from overwriting each other's
            // backup.
            string safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string path = Path.Combine(folder, $"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.WriteAllText(path, details, Encoding.UTF8);
            return path;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not save a backup of spec profile '{Name}' before updating it.", name);
            return null;
        }
    }

    /// <summary>
    /// Adds the columns this feature needs when the runtime database predates them, so that no other
    /// part of the program has to know that the database may be an older shape.
    /// </summary>
    private static void EnsureColumns(string runtimePath)
    {
        using SqliteConnection conn = Open(runtimePath, readOnly: false);
        List<string> columns = Columns(conn, "Specs");
        foreach (string name in new[] { "ShippedKey", "ShippedHash" })
        {
            // The column check ignores case because SQLite column names do not depend on case.
            if (!columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                Execute(conn, null, $"ALTER TABLE Specs ADD COLUMN {name} TEXT NULL;");
        }
    }

    private static List<ShippedProfile> ReadShippedProfiles(string templatePath)
    {
        using SqliteConnection conn = Open(templatePath, readOnly: true);
        // An older template may lack the key column. NULL is selected in its place, so the reader
        // sees the same four columns either way.
        bool hasKey = Columns(conn, "Specs").Contains("ShippedKey", StringComparer.OrdinalIgnoreCase);

        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = hasKey
            ? "SELECT ID, Name, Details, ShippedKey FROM Specs ORDER BY ID;"
            : "SELECT ID, Name, Details, NULL FROM Specs ORDER BY ID;";

        List<ShippedProfile> result = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            int id = r.GetInt32(0);
            string details = r.IsDBNull(2) ? string.Empty : r.GetString(2);
            // Blank definitions are skipped. If every row is blank, the caller sees an empty list
            // and does not reconcile.
            if (string.IsNullOrWhiteSpace(details))
                continue;

            string? key = r.IsDBNull(3) ? null : r.GetString(3);
            result.Add(new ShippedProfile(
                id,
                r.IsDBNull(1) ? string.Empty : r.GetString(1),
                details,
                // Databases predating the key: a row that was seeded at id N is recognisable as N.
                string.IsNullOrWhiteSpace(key) ? $"seed:{id}" : key!,
                Hash(details)));
        }
        return result;
    }

    private static List<LocalProfile> ReadLocalProfiles(SqliteConnection conn)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ID, Name, Details, ShippedKey, ShippedHash FROM Specs;";

        List<LocalProfile> result = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(new LocalProfile(
                r.GetInt32(0),
                r.IsDBNull(1) ? string.Empty : r.GetString(1),
                r.IsDBNull(2) ? string.Empty : r.GetString(2),
                r.IsDBNull(3) ? string.Empty : r.GetString(3),
                r.IsDBNull(4) ? string.Empty : r.GetString(4)));
        }
        return result;
    }

    private static List<string> Columns(SqliteConnection conn, string table)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        List<string> result = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            result.Add(r.GetString(1));
        return result;
    }

    private static string ReadSetting(string runtimePath, string key)
    {
        try
        {
            using SqliteConnection conn = Open(runtimePath, readOnly: false);
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $k;";
            cmd.Parameters.Add(cmd.CreateParameter());
            cmd.Parameters[0].ParameterName = "$k";
            cmd.Parameters[0].Value = key;
            // A missing row or a NULL value reads as empty, which never equals a real stamp.
            return cmd.ExecuteScalar() as string ?? string.Empty;
        }
        catch
        {
            // AppSettings may not exist yet; reconcile anyway.
            return string.Empty;
        }
    }

    private static void WriteSetting(string runtimePath, string key, string value)
    {
        using SqliteConnection conn = Open(runtimePath, readOnly: false);
        Execute(conn, null,
            "INSERT INTO AppSettings (Key, Value) VALUES ($k, $v) ON CONFLICT(Key) DO UPDATE SET Value = $v;",
            ("$k", key), ("$v", value));
    }

    private static SqliteConnection Open(string path, bool readOnly)
    {
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = !readOnly,
        };
        SqliteConnection conn = new(builder.ToString());
        conn.Open();
        return conn;
    }

    private static void Execute(SqliteConnection conn, SqliteTransaction? tx, string sql,
                                params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (tx is not null)
            cmd.Transaction = tx;
        foreach ((string name, object? value) in parameters)
        {
            SqliteParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            // A null value is sent as DBNull, because an unset parameter value makes the command
            // fail.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>File size, timestamp and build version — cheap to compute and enough to spot an updated build.</summary>
    private static string TemplateStamp(string path)
    {
        FileInfo info = new(path);
        string version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
        // The version is part of the stamp so that a new build which ships a byte-identical
        // template of the same size and time still triggers a reconcile.
        return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}", version, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Fingerprint of a definition. Newlines are normalised first so an editor or a JSON column
    /// handling line endings cannot make an untouched profile look hand-edited.
    /// </summary>
    private static string Hash(string details) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((details ?? string.Empty).Replace("\r\n", "\n"))));

    private sealed record ShippedProfile(int Id, string Name, string Details, string Key, string Hash);

    /// <summary>
    /// Null columns are read as empty strings, so the comparisons above never see null.
    /// </summary>
    private sealed record LocalProfile(int Id, string Name, string Details, string ShippedKey, string ShippedHash);
}
