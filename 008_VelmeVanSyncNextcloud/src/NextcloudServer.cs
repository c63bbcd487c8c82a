namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// What the user is asked for is a place to look: "cloud.example.org", with or without "https://",
/// with or without a sub-folder, copied out of a browser's address bar and therefore possibly
/// pointing at a file inside Nextcloud rather than at Nextcloud itself.
/// </summary>
public static class NextcloudServer
{
    private static readonly string[] PathMarkers =
    {
        "/index.php", "/remote.php", "/apps/", "/login",
    };

    /// <exception cref="SyncException">Not an address; not speaking https here.</exception>
    public static Uri Normalise(string input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
            throw new SyncException("Bitte die Adresse des Nextcloud-Servers eingeben.");

        // Without a scheme, Uri would read "cloud.example.org" as relative or take "host:port" as
        // a scheme, so https is assumed before parsing.
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "https://" + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            throw new SyncException($"„{input}“ ist keine gültige Adresse.");

        // Plain http is let through only for a loopback host, where the app password never leaves
        // the machine.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new SyncException("Nextcloud nur über https: über http ginge das App-Passwort unverschlüsselt durchs Netz.");

        var path = uri.AbsolutePath;
        // Each marker cuts the path at its first occurrence, so "/nc/index.php/apps/files" becomes
        // "/nc" and the sub-folder install survives.
        foreach (var marker in PathMarkers)
        {
            var index = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                path = path[..index];
        }

        path = path.TrimEnd('/');
        var builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, path)
        {
            Query = string.Empty,
            Fragment = string.Empty,
        };

        if (uri.IsDefaultPort)
            builder.Port = -1;

        // GetLeftPart plus TrimEnd gives one canonical form with no trailing slash, which the
        // account key and the login paths both build on.
        return new Uri(builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    }

    /// <summary>
    /// Guards an address the provider names itself - the login page, the place a finished login is
    /// reported to - against the same rule: https, or http only on this machine.
    /// </summary>
    internal static Uri RequireSecure(string value, string what)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new SyncException($"Der Server hat eine unbrauchbare Adresse für {what} geschickt.");

        return uri;
    }
}
