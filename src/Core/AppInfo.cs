using System.Reflection;

namespace GalmeVik.Core;

/// <summary>
/// Single source of truth for the GalmeVik product name and the running build's
/// version. Version is read once from the entry assembly's
/// <see cref="AssemblyInformationalVersionAttribute"/>, with fallback
/// to <c>AssemblyName.Version</c>. Trailing metadata after a
/// <c>+</c> is stripped.
/// </summary>
public static class AppInfo
{
    public const string Name = "GalmeVik";

    public static string Version => _version.Value;

    /// <summary>Convenience: "GalmeVik 1.0.4" — name followed by version.</summary>
    public static string NameAndVersion => $"{Name} {Version}";

    private static string Resolve()
    {
        Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        // E.g. "1.0.4+abc123" becomes "1.0.4".
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                           ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            int plus = info.IndexOf('+');
            string trimmed = plus >= 0 ? info[..plus] : info;
            return trimmed.Trim();
        }

        Version? v = asm.GetName().Version;
        if (v is null) return "0.0.0";
        return v.Revision == 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : v.ToString();
    }

    /// <summary>
    /// Lazy resolves once on first read and is thread-safe by default.
    /// </summary>
    private static readonly Lazy<string> _version = new(Resolve);
}
