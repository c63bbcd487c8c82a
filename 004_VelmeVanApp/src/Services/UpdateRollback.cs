using System;
using System.IO;

namespace VelmeVan.App.Services;

/// <summary>A previous version on disk that the in-app rollback can install again.</summary>
public readonly record struct RestorePoint(string BundlePath, string Version);

/// <summary>Finds the rollback copy on disk without touching it: the update flow only needs to know whether
/// there is one to offer.</summary>
public static class UpdateRollback
{
    /// <summary>The string under <c>CFBundleShortVersionString</c>, or empty. No XML parser: the plist ships
    /// with the app, and its shape — key, then string — never varies.</summary>
    public static string ReadShortVersion(string plistXml)
    {
        // Searching for the whole key element keeps a key that merely begins with this name from
        // matching.
        int keyIndex = plistXml.IndexOf("<key>CFBundleShortVersionString</key>", StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return string.Empty;
        }

        // The search starts after the key, so a string element earlier in the file is never taken
        // as its value.
        int openIndex = plistXml.IndexOf("<string>", keyIndex + "<key>CFBundleShortVersionString</key>".Length,
            StringComparison.Ordinal);
        if (openIndex < 0)
        {
            return string.Empty;
        }

        int closeIndex = plistXml.IndexOf("</string>", openIndex, StringComparison.Ordinal);
        if (closeIndex < 0)
        {
            return string.Empty;
        }

        // Anything between the key and its string is not that string's value.
        if (plistXml[(keyIndex + "<key>CFBundleShortVersionString</key>".Length)..openIndex].Trim().Length != 0)
        {
            return string.Empty;
        }

        // Surrounding whitespace is dropped: "<string> 1.2.3 </string>" gives "1.2.3".
        return plistXml[(openIndex + "<string>".Length)..closeIndex].Trim();
    }

    /// <summary>The sibling copy of <paramref name="appBundle"/> as exchanging it in leaves behind — or
    /// <c>null</c> when there is none to fall back on.</summary>
    public static RestorePoint? Find(string appBundle)
    {
        string candidate = UpdateInstaller.PreviousBundleFor(appBundle);

        try
        {
            if (!Directory.Exists(candidate))
            {
                return null;
            }

            // A folder without the app executable is not offered as a restore point.
            if (!File.Exists(Path.Combine(candidate, "Contents", "MacOS", "VelmeVan.App")))
            {
                return null;
            }

            string plist = Path.Combine(candidate, "Contents", "Info.plist");
            // A missing Info.plist still yields a restore point, with an empty version.
            string version = File.Exists(plist) ? ReadShortVersion(File.ReadAllText(plist)) : string.Empty;

            return new RestorePoint(candidate, version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become "no restore point"; any other exception reaches
            // the caller.
            return null;
        }
    }
}
