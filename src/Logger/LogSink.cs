namespace GalmeVik.Logger;

/// <summary>
/// The live-log lines of this run, shared by every logger. Loggers write from socket threads, so
/// every access is locked; <see cref="LogLines.LineAdded"/> is raised on the writing thread.
/// </summary>
public static class LogSink
{
    public static LogLines Logs { get; } = new();
}

public sealed class LogLines
{
    private readonly object _gate = new();
    private readonly List<string> _lines = new();

    public event Action<string>? LineAdded;

    public void Add(string line)
    {
        // Raised inside the lock, so a listener added by SnapshotAndListen misses no line and
        // sees none twice.
        lock (_gate)
        {
            _lines.Add(line);
            LineAdded?.Invoke(line);
        }
    }

    /// <summary>The lines so far, and every later line to <paramref name="listener"/>.</summary>
    public string[] SnapshotAndListen(Action<string> listener)
    {
        lock (_gate)
        {
            LineAdded += listener;
            return _lines.ToArray();
        }
    }

    public void Clear()
    {
        lock (_gate) _lines.Clear();
    }

    public string[] Snapshot()
    {
        lock (_gate) return _lines.ToArray();
    }
}
