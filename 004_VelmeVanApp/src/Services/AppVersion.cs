using System.Reflection;

namespace VelmeVan.App.Services;

/// <summary>
/// Die im Projekt hinterlegte Version der App.
/// </summary>
public static class AppVersion
{
    /// <summary>Nur der numerische Kern wie <c>0.9.21</c>, ohne <c>+Hash</c> Zusatz von Git.</summary>
    private static string Read() {
        string? raw;
        {
            // The informational version carries the full project version, including any "+"
            // suffix.
            var metadata = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            raw = metadata?.InformationalVersion;
        }
        // A missing or blank attribute yields "0.0.0" instead of an empty string.
        if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";

        var plus = raw.IndexOf('+');
        // Example: "1.2.3+abc" becomes "1.2.3"; without a "+" the text is returned unchanged.
        return plus < 0 ? raw : raw[..plus];
    }

    public static string Current { get; } = Read();
}
