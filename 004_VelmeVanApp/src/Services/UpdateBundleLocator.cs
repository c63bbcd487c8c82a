namespace VelmeVan.App.Services;

/// <summary>
/// Findet das laufende <c>.app</c>-Bundle zu einem Ausführungspfad.
/// </summary>
public static class UpdateBundleLocator
{
    public static string? FindAppBundle(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        // Backslashes are turned into forward slashes so the component checks below work on either
        // separator style.
        string normalized = baseDirectory.Replace('\\', '/');

        // Unter App Translocation läuft das Bundle aus einer Kopie; sie zu ersetzen wäre wirkungslos.
        if (normalized.Contains("/AppTranslocation/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Trailing slashes are removed so that the last path component is really "MacOS" and not
        // an empty name.
        normalized = normalized.TrimEnd('/');
        // The expected layout is Name.app/Contents/MacOS, and the component names are matched
        // case-sensitively.
        if (!IsNamed(normalized, "MacOS"))
        {
            return null;
        }

        string contents = ParentOf(normalized);
        if (!IsNamed(contents, "Contents"))
        {
            return null;
        }

        string bundle = ParentOf(contents);
        if (bundle.Length == 0)
        {
            return null;
        }

        string name = Path.GetFileName(bundle);
        // The length check rejects a folder named only ".app", whose name has nothing before the
        // extension.
        return name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && name.Length > ".app".Length
            ? bundle
            : null;
    }

    /// <summary>
    /// Die zu ersetzende Installation: das laufende <c>.app</c>-Bundle, sonst <c>null</c>.
    /// </summary>
    public static string? FindInstallation(string baseDirectory)
    {
        return FindAppBundle(baseDirectory);
    }

    private static bool IsNamed(string path, string expected) =>
        string.Equals(Path.GetFileName(path), expected, StringComparison.Ordinal);

    private static string ParentOf(string path)
    {
        int separator = path.LastIndexOf('/');
        // A separator at index 0 yields an empty string, so a path directly under the root has no
        // usable parent.
        return separator > 0 ? path[..separator] : string.Empty;
    }
}
