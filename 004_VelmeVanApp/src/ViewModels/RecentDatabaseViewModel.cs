/*
 * Wraps a database file path for a recent-files list and derives from it a display name, a folder
 * shown relative to the user's home directory, and an icon chosen by the synced flag.
 */
namespace VelmeVan.App.ViewModels;

public sealed class RecentDatabaseViewModel
{
    public RecentDatabaseViewModel(string path, bool isSynced)
    {
        Path = path;
        IsSynced = isSynced;
    }

    public string Path { get; }

    public string Name => System.IO.Path.GetFileName(Path);

    public string Folder
    {
        get
        {
            var dir = System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // With home /home/u and dir /home/u/db, this yields ~/db; an empty home is skipped
            // because every string starts with the empty string.
            if (home.Length > 0 && dir.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                return "~" + dir.Substring(home.Length);
            return dir;
        }
    }

    public bool IsSynced { get; }

    public FluentIcons.Common.Symbol Icon =>
        IsSynced ? FluentIcons.Common.Symbol.CloudSync : FluentIcons.Common.Symbol.Folder;

    public string FullPath => Path;
}
