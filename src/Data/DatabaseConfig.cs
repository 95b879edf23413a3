namespace GalmeVik.Data;

public static class DatabaseConfig
{
    private const string DbName = "simulator.db";
    private const string AppFolder = "GalmeVik";

    /// <summary>
    /// The name the data directory used to carry before the rename.
    /// Renaming a folder the user has written to would leave them looking at a second,
    /// empty workspace beside the one that went missing, and the database holds the test
    /// cases and card keys - so the data follows the name.
    /// </summary>
    private const string LegacyAppFolder = "NorlaRia";

    /// <summary>
    /// Creates the folder if it is missing, adopting legacy data first, so callers always receive
    /// an existing directory.
    /// </summary>
    public static string GetAppDataFolder()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string folder = Path.Combine(local, AppFolder);

        if (!Directory.Exists(folder))
        {
            // Adopted once, on the first launch after the rename. The legacy folder is left
            // where it is: another installation may still be using it.
            AdoptLegacyFolder(Path.Combine(local, LegacyAppFolder), folder);
            Directory.CreateDirectory(folder);
        }

        return folder;
    }

    /// <summary>
    /// Copies a previous workspace's database (and its write-ahead log) into the workspace the
    /// app now reads from, so renaming the application does not orphan the test cases and card
    /// data someone has already entered.
    ///
    /// Best-effort by design: a failure here means starting from the seed database, which
    /// <see cref="DatabaseInitializer"/> handles on its own.
    /// </summary>
    private static void AdoptLegacyFolder(string legacy, string target)
    {
        try
        {
            // Adoption happens only when the legacy folder holds the database; otherwise the
            // target starts empty.
            if (!Directory.Exists(legacy) || !File.Exists(Path.Combine(legacy, DbName)))
                return;

            Directory.CreateDirectory(target);

            // Everything except the shared-memory index: the WAL it indexes is copied right
            // beside it and gets rebuilt, while a copied .shm can disagree with that log.
            foreach (var file in Directory.GetFiles(legacy, "*", SearchOption.AllDirectories))
            {
                if (file.EndsWith("-shm", StringComparison.OrdinalIgnoreCase))
                    continue;

                string relative = Path.GetRelativePath(legacy, file);
                string destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite: false keeps any file already present in the target.
                File.Copy(file, destination, overwrite: false);
            }
        }
        catch
        {
            // Starting from the seed database is the fallback, not a failure. A partial copy (say,
            // the database without its log) is removed so that it is not taken for the adopted data.
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
        }
    }

    /// <summary>
    /// Resolving the path also creates the data folder as a side effect.
    /// </summary>
    public static string GetRuntimeDatabasePath()
        => Path.Combine(GetAppDataFolder(), DbName);

    public static string GetSeedDatabasePath()
        => Path.Combine(AppContext.BaseDirectory, "Assets", DbName);
}
