using System;
using System.IO;

namespace VelmeVan.App.Services;

/// <summary>
/// A plain-text log of what the quick-search window was doing, written to
/// flyout.log under the application data folder.
///
/// Kept because how the frontmost application changed between the matches
/// being built and the click runs far too quickly to watch. Whatever was last
/// written is still there after the window has been killed.
/// </summary>
public static class FlyoutFocusLog
{
    /// <summary>
    /// The folder is VelmeVan under the user's application data folder.
    /// </summary>
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "VelmeVan", "flyout.log");

    /// <summary>Appends one timestamped line; failures are swallowed.</summary>
    public static void Write(string line) => WriteTo(Path, line, DateTime.Now);

    public static void WriteTo(string path, string line, DateTime now)
    {
        try
        {
            // The directory is created on every write, so the log still works after the folder has
            // been deleted.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Bounded, because every search on every entry writes to this - and
            // the one that gets read is the last one written, never the first.
            var info = new FileInfo(path);
            // At 262144 bytes (256 KiB) the log moves to ".1", overwriting the previous one. That
            // keeps at most two files, about 512 KiB in all.
            if (info.Exists && info.Length >= 262144L)
            {
                File.Move(path, path + ".1", overwrite: true);
            }
            // The timestamp is the caller's local time, taken from DateTime.Now in Write.
            File.AppendAllText(path, Line(line, now));
        }
        catch
        {
            // Losing a line is better than an exception thrown into the session
            // that is in the middle of typing somewhere.
        }
    }

    public static string Line(string line, DateTime now) =>
        $"{now:yyyy-MM-dd HH:mm:ss.fff} {line}{"\n"}";
}
