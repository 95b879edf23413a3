using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace GalmeVik.Data;

public static class DatabaseInitializer
{
    /// <summary>
    /// Throws when the seed is missing, even if a runtime database already exists. The first run
    /// copies the seed as-is.
    /// </summary>
    public static void Initialize()
    {
        var runtimePath = DatabaseConfig.GetRuntimeDatabasePath();
        var seedPath = DatabaseConfig.GetSeedDatabasePath();

        if (!File.Exists(seedPath))
            throw new FileNotFoundException("Seed database not found.", seedPath);

        if (!File.Exists(runtimePath))
        {
            File.Copy(seedPath, runtimePath);
            return;
        }

        // An existing database may predate the current schema. Entity columns are
        // not added in place, so a database missing the core tables cannot be
        // upgraded by the app and has to be replaced by the seed.
        if (!IsCompatible(runtimePath))
        {
            // Only one backup is kept, and each replacement deletes the previous .bak.
            string backup = runtimePath + ".bak";
            try
            {
                if (File.Exists(backup))
                    File.Delete(backup);

                File.Move(runtimePath, backup);
            }
            catch
            {
                // Could not back it up (e.g. in use); overwrite instead.
            }

            // overwrite is needed because the move may have failed and left the old file in place.
            File.Copy(seedPath, runtimePath, overwrite: true);
        }
    }

    /// <summary>
    /// The database is judged compatible only if a 'Specs' table exists; any open or query error
    /// counts as incompatible.
    /// </summary>
    private static bool IsCompatible(string dbPath)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Specs';";
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Release the pooled handle so the file can be moved/replaced.
            SqliteConnection.ClearAllPools();
        }
    }
}
