using GalmeVik.Data.Repositories;

namespace GalmeVik.Logger;

/// <summary>
/// Appends log entries to <c>GalmeVik-yyyyMMdd-NNN.log</c> in <see cref="SettingsStore.LogDirectory"/>,
/// moving on to the next number once a file reaches <see cref="SettingsStore.MaxLogFileSizeKb"/>.
/// </summary>
public static class FileLogWriter
{
    private const string Prefix = "GalmeVik-";
    private static readonly object Gate = new();
    private static string? _currentPath;

    public static void Write(string entry)
    {
        lock (Gate)
        {
            try
            {
                var path = _currentPath;
                long limit = SettingsStore.MaxLogFileSizeKb * 1024L;
                if (path == null || !path.Contains(DateTime.Now.ToString("yyyyMMdd")) ||
                    (File.Exists(path) && new FileInfo(path).Length >= limit))
                    path = _currentPath = NextFile(limit);

                File.AppendAllText(path, entry + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Forgets the open file, so the next entry picks up a changed folder or size.</summary>
    public static void Reopen()
    {
        lock (Gate) _currentPath = null;
    }

    public static (int files, long bytes) DescribeExistingFiles()
    {
        var dir = SettingsStore.LogDirectory;
        if (!Directory.Exists(dir))
            return (0, 0);
        var files = Directory.GetFiles(dir, Prefix + "*.log");
        return (files.Length, files.Sum(f => new FileInfo(f).Length));
    }

    /// <summary>Today's last file while it has room, else the one after it.</summary>
    private static string NextFile(long limit)
    {
        var dir = SettingsStore.LogDirectory;
        Directory.CreateDirectory(dir);
        var stem = Prefix + DateTime.Now.ToString("yyyyMMdd") + "-";
        int number = 1;
        while (true)
        {
            var path = Path.Combine(dir, $"{stem}{number:000}.log");
            if (!File.Exists(path) || new FileInfo(path).Length < limit)
                return path;
            number++;
        }
    }
}
