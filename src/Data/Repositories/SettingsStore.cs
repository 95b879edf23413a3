using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Context;

namespace GalmeVik.Data.Repositories
{
    /// <summary>
    /// Application-wide settings: theme, log window colours and file
    /// logging. Persisted as key/value rows in the app's SQLite database
    /// so they come back on the next start.
    /// </summary>
    public static class SettingsStore
    {
        public const string ThemeSystem = "System";
        public const string ThemeLight  = "Light";
        public const string ThemeDark   = "Dark";

        public const string DefaultLogBackground = "#000000";
        public const string DefaultLogForeground = "#22C55E";
        public const int    DefaultMaxLogFileSizeKb = 5120;

        private const string KeyTheme          = "Theme";
        private const string KeyWriteLogFiles  = "WriteLogFiles";
        private const string KeyMaxLogFileSizeKb = "MaxLogFileSizeKb";
        private const string KeyLogBackground  = "LogBackground";
        private const string KeyLogForeground  = "LogForeground";
        private const string KeyLogDirectory   = "LogDirectory";
        private const string KeyLogParsedDetail = "LogParsedDetail";

        /// <summary>Folder application logs are written to when no override is set.</summary>
        public static string DefaultLogDirectory => Path.Combine(DatabaseConfig.GetAppDataFolder(), "Logs");

        private static string _logDirectory = string.Empty;

        /// <summary>
        /// Folder application logs are written to; falls back to
        /// DefaultLogDirectory when no override is set.
        /// </summary>
        public static string LogDirectory
        {
            get => string.IsNullOrWhiteSpace(_logDirectory) ? DefaultLogDirectory : _logDirectory;
            // Setting null or whitespace stores an empty string, which the getter and
            // UsingDefaultLogDirectory both treat as "use the default folder".
            set => _logDirectory = value?.Trim() ?? string.Empty;
        }

        public static bool UsingDefaultLogDirectory => string.IsNullOrWhiteSpace(_logDirectory);

        /// <summary>Reverts to the built-in <c>&lt;AppData&gt;/Logs</c> folder.</summary>
        public static void ResetLogDirectory() => _logDirectory = string.Empty;

        /// <summary>
        /// Whether the current user can create + write files in a folder. Tried as a
        /// real write rather than checking permissions, which Windows makes unreliable.
        /// </summary>
        public static bool CanWriteTo(string directory, out string error)
        {
            try
            {
                Directory.CreateDirectory(directory);
                // The probe file is written and deleted at once; an existing file of that name is
                // overwritten and then removed.
                var probe = Path.Combine(directory, ".galmevik-write-test");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                error = string.Empty;
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Theme choice: System, Light or Dark.</summary>
        public static string Theme { get; set; } = ThemeSystem;

        /// <summary>Whether to write log files.</summary>
        public static bool WriteLogFiles { get; set; } = true;

        /// <summary>Per-file size cap for log files, in kilobytes.</summary>
        public static int MaxLogFileSizeKb { get; set; } = DefaultMaxLogFileSizeKb;

        /// <summary>Log window background colour (#RRGGBB).</summary>
        public static string LogBackground { get; set; } = DefaultLogBackground;

        /// <summary>Log window foreground colour (#RRGGBB).</summary>
        public static string LogForeground { get; set; } = DefaultLogForeground;

        /// <summary>Whether parsed message detail is logged.</summary>
        public static bool LogParsedDetail { get; set; } = true;

        // ---------- Persistence ----------

        public static void EnsureSchema()
        {
            try
            {
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS AppSettings (
                    Key   TEXT NOT NULL CONSTRAINT PK_AppSettings PRIMARY KEY,
                    Value TEXT NOT NULL DEFAULT ''
                );";
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception) { /* best effort - defaults still apply */ }
        }

        /// <summary>Loads every setting from the database, falling back to defaults.</summary>
        public static void Load()
        {
            // Keys are matched without regard to case, so rows differing only in case collapse to
            // the last one read.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Key, Value FROM AppSettings;";
                using var r = cmd.ExecuteReader();
                while (r.Read()) values[r.GetString(0)] = r.GetString(1);
                conn.Close();
            }
            catch (Exception) { return; }

            Theme             = Read(values, KeyTheme, ThemeSystem);
            // Anything other than "0" counts as on, so a missing or blank row leaves file logging
            // enabled.
            WriteLogFiles     = Read(values, KeyWriteLogFiles, "1") != "0";
            LogBackground     = Read(values, KeyLogBackground, DefaultLogBackground);
            LogForeground     = Read(values, KeyLogForeground, DefaultLogForeground);
            LogParsedDetail   = Read(values, KeyLogParsedDetail, "1") != "0";

            // An unwritable saved folder is dropped so the app keeps its default
            // rather than failing to write logs on the next start.
            var savedDir      = Read(values, KeyLogDirectory, string.Empty);
            // This runs a real write test on each load; a folder that fails it is forgotten for
            // this run, and the next Save stores an empty value in its place.
            LogDirectory      = savedDir.Length > 0 && CanWriteTo(savedDir, out _) ? savedDir : string.Empty;
            // Zero, negative or non-numeric sizes fall back to 5120 KB, which is 5 MB per file.
            MaxLogFileSizeKb = int.TryParse(Read(values, KeyMaxLogFileSizeKb, string.Empty), out var kb) && kb > 0
                ? kb
                : DefaultMaxLogFileSizeKb;
        }

        private static string Read(IReadOnlyDictionary<string, string> values, string key, string fallback)
            => values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

        /// <summary>Persists every setting to the database.</summary>
        public static void Save()
        {
            // Unlike the other persistence methods, Save has no try/catch, so database errors
            // reach the caller.
            using var ctx = new AppDbContext();
            using var conn = ctx.Database.GetDbConnection();
            void Write(string key, string value)
            {
                using var cmd = conn.CreateCommand();
                // The upsert keeps one row per key and relies on Key being the primary key for ON
                // CONFLICT to apply.
                cmd.CommandText = "INSERT INTO AppSettings (Key, Value) VALUES ($k, $v) " +
                                  "ON CONFLICT(Key) DO UPDATE SET Value = $v;";
                var k = cmd.CreateParameter(); k.ParameterName = "$k"; k.Value = key;
                var v = cmd.CreateParameter(); v.ParameterName = "$v"; v.Value = value;
                cmd.Parameters.Add(k);
                cmd.Parameters.Add(v);
                cmd.ExecuteNonQuery();
            }
            conn.Open();
            Write(KeyTheme,             Theme);
            Write(KeyWriteLogFiles,     WriteLogFiles ? "1" : "0");
            Write(KeyMaxLogFileSizeKb,  MaxLogFileSizeKb.ToString());
            Write(KeyLogBackground,     LogBackground);
            Write(KeyLogForeground,     LogForeground);
            // The raw backing field is written, not LogDirectory, so an unset override stays empty
            // instead of pinning the current default path.
            Write(KeyLogDirectory,      _logDirectory);
            Write(KeyLogParsedDetail,   LogParsedDetail ? "1" : "0");
            conn.Close();
        }

        /// <summary>Persists only the parsed-detail logging flag.</summary>
        public static void SaveLogParsedDetail()
        {
            try
            {
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO AppSettings (Key, Value) VALUES ($k, $v) " +
                                  "ON CONFLICT(Key) DO UPDATE SET Value = $v;";
                var k = cmd.CreateParameter(); k.ParameterName = "$k"; k.Value = KeyLogParsedDetail;
                var v = cmd.CreateParameter(); v.ParameterName = "$v"; v.Value = LogParsedDetail ? "1" : "0";
                cmd.Parameters.Add(k);
                cmd.Parameters.Add(v);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception) { /* best effort */ }
        }

        // ---------- Application of the settings ----------

        /// <summary>Pushes the saved theme onto the running application.</summary>
        public static void ApplyTheme()
        {
            if (Avalonia.Application.Current is not { } app) return;
            // Any unrecognised stored theme falls to ThemeVariant.Default, which follows the
            // operating system.
            app.RequestedThemeVariant = Theme switch
            {
                ThemeLight => ThemeVariant.Light,
                ThemeDark  => ThemeVariant.Dark,
                _          => ThemeVariant.Default,   // follow the OS
            };
        }

        /// <summary>
        /// Refreshes the LogBg / LogText resources the log window is bound to.
        /// </summary>
        public static void ApplyLogColors()
        {
            if (Avalonia.Application.Current is not { } app) return;
            // Assigning new brushes to the application resources updates controls bound to LogBg
            // and LogText; invalid colours fall back to black and lime green.
            app.Resources["LogBg"]   = new SolidColorBrush(ParseColor(LogBackground, Colors.Black));
            app.Resources["LogText"] = new SolidColorBrush(ParseColor(LogForeground, Colors.LimeGreen));
        }

        /// <summary>Parses a #RRGGBB colour, falling back when it is unreadable.</summary>
        public static Color ParseColor(string value, Color fallback)
            => Color.TryParse(value, out var c) ? c : fallback;
    }
}
