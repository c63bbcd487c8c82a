using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// What the About view reports when asked how VelmeVan is running.
///
/// Kept apart from the view so the values can be checked on their own,
/// without a window.
/// </summary>
public sealed record AboutInfo(string Version, string Platform, string Runtime)
{
    /// <summary>
    /// The same version in the same form the header prints, so the two places a
    /// user might compare cannot disagree about which release this is.
    /// </summary>
    public string Version { get; init; } = Version;

    public string Platform { get; init; } = Platform;

    public string Runtime { get; init; } = Runtime;

    /// <summary>
    /// Where VelmeVan's understanding of the format comes from, and with it
    /// what this build can open. The version is named rather than "a recent
    /// build" because a number the reader can check is worth the one time this
    /// string has to be edited by hand.
    /// </summary>
    public string Attribution =>
        Strings.Format("UeberKeePassLib", "2.61.1");

    /// <summary>
    /// What this process is actually running on, described the way a bug report
    /// needs it: the operating system version, the processor architecture, the
    /// .NET version and the UI toolkit's version.
    ///
    /// The UI toolkit version is read from the Avalonia assembly itself, the
    /// binary that actually draws the window.
    /// </summary>
    public static AboutInfo Current()
    {
        // The version comes from AppVersion, so the About view and the header read one source and
        // cannot show different releases.
        return new AboutInfo(
            Version: AppVersion.Current,
            Platform: DescribePlatform(),
            Runtime: DescribeRuntime());
    }

    private static string DescribePlatform()
    {
        // The OS name is fixed because this build only runs on a Mac; only the version numbers are
        // read at runtime.
        const string os = "macOS";
        var v = Environment.OSVersion.Version;
        var architecture = RuntimeInformation.OSArchitecture
            .ToString()
            .ToLowerInvariant();

        // Only major and minor are shown, e.g. an OS version 15.3.1 on Arm64 reads "macOS 15.3 ·
        // arm64".
        return $"{os} {v.Major}.{v.Minor} · {architecture}";
    }

    private static string DescribeRuntime()
    {
        // The .NET version is a fixed string rather than read from the runtime, so it has to be
        // edited by hand when the runtime changes.
        const string runtime = ".NET 10.0.12";
        var assembly = typeof(Application).Assembly;
        var avaloniaVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (string.IsNullOrWhiteSpace(avaloniaVersion))
        {
            // Falls back to the assembly version when the informational version attribute is
            // absent or blank.
            avaloniaVersion = assembly.GetName().Version?.ToString();
        }

        if (string.IsNullOrWhiteSpace(avaloniaVersion))
        {
            // With no Avalonia version found at all, only the .NET part is reported rather than an
            // empty "Avalonia" label.
            return runtime;
        }

        // NuGetVersion appends the source revision ("12.0.3-beta1.25...+<sha>").
        // A build identifier is noise in an about string, not information about
        // what is running.
        var plusIndex = avaloniaVersion.IndexOf('+');
        // Everything from the first '+' onward is dropped, e.g. "11.2.3+abc123" becomes "11.2.3";
        // a version with no '+' is kept whole.
        var avalonia = plusIndex < 0 ? avaloniaVersion : avaloniaVersion[..plusIndex];

        return $"{runtime} · Avalonia {avalonia}";
    }
}
