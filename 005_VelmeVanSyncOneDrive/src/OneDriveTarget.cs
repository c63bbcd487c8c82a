namespace VelmeVan.Sync.OneDrive;

/// <summary>
/// A target location for the shared database in OneDrive — resolved by ID
/// (drive + parent folder + file name) rather than by mutable path, which
/// keeps it stable if anyone renames or moves a folder in between.
/// </summary>
/// <param name="DriveId">OneDrive / SharePoint drive ID.</param>
/// <param name="ParentItemId">Drive item ID of the containing folder.</param>
/// <param name="FileName">Name of the file inside that folder.</param>
public sealed record OneDriveTarget(string DriveId, string ParentItemId, string FileName)
{
    /// <summary>
    /// Human-readable path captured when this location was chosen (e.g.
    /// <c>/Family/VelmeVan/velmevan.db</c>) — purely for display; every
    /// actual drive call resolves by ID above instead.
    /// </summary>
    public string? DisplayPath { get; init; }

    /// <summary>
    /// Name of the OneDrive the location was chosen from (e.g. "OneDrive
    /// (Personal)") — purely for display, so it's clear which of several
    /// available drives really holds the database.
    /// </summary>
    public string? DriveName { get; init; }

    /// <summary>
    /// Whitespace-only identifiers count as unset, so a target with any blank part is reported as
    /// not configured.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(DriveId)
        && !string.IsNullOrWhiteSpace(ParentItemId)
        && !string.IsNullOrWhiteSpace(FileName);

    /// <summary>
    /// The path Microsoft Graph uses to address this drive item directly.
    /// Every segment is percent-encoded independently so content carried
    /// by an item ID or file name can never escape its own path segment or
    /// alter the request's structure.
    /// </summary>
    public string ItemPath =>
        $"/drives/{Uri.EscapeDataString(DriveId)}/items/{Uri.EscapeDataString(ParentItemId)}:/{EscapePathSegment(FileName)}:";

    // Letters, digits and the unreserved characters '-', '.', '_' and '~'
    // are kept verbatim; a space is written as %20 and every other
    // character is percent-encoded.
    private static string EscapePathSegment(string name)
    {
        // The extra 8 characters of capacity leave room for a few escapes before the builder has
        // to grow.
        var sb = new System.Text.StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
            {
                sb.Append(Uri.EscapeDataString(name.Substring(i, 2)));
                i++;
                continue;
            }
            // char.IsLetterOrDigit accepts any Unicode letter, so such letters are kept verbatim
            // rather than percent-encoded.
            bool safe = char.IsLetterOrDigit(c)
                || c switch { ' ' => true, '-' or '.' or '_' or '~' => true, _ => false };
            // A surrogate pair is escaped together above, so only an unpaired surrogate half
            // reaches Uri.EscapeDataString on its own here.
            if (safe) sb.Append(c == ' ' ? "%20" : c.ToString());
            else sb.Append(Uri.EscapeDataString(c.ToString()));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Text for display: the captured <see cref="DisplayPath"/> if there is
    /// one, otherwise the drive name and file name, otherwise just the file
    /// name.
    /// </summary>
    public string Describe()
    {
        // An empty DisplayPath is still returned, because only null falls through to the other
        // forms.
        if (DisplayPath is not null) return DisplayPath;
        return DriveName is not null
            ? $"{DriveName}/{FileName}"
            : FileName;
    }
}
