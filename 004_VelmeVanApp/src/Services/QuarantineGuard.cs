using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// Entfernt das Quarantäne-Attribut (com.apple.quarantine) vom eigenen .app-Bundle
/// unter macOS. Symlinks werden dabei nicht verfolgt: das Attribut wird am Link
/// selbst gelesen und entfernt, und verlinkte Verzeichnisse werden nicht betreten.
/// </summary>
public static class QuarantineGuard
{
    /// <summary>
    /// XATTR_NOFOLLOW: the attribute is read and removed on a symlink itself rather than on its
    /// target.
    /// </summary>
    private const int NoFollow = 1;

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint getxattr(string path, string name, nint value, nuint size, uint position, int options);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int removexattr(string path, string name, int options);

    /// <summary>
    /// Angebot nur anzeigen, wenn macOS läuft, ein eigenes Bundle gefunden wurde
    /// und es markiert ist.
    /// </summary>
    public static bool ShouldOffer(bool isMacOs, string bundle, bool marked)
    {
        return isMacOs && !String.IsNullOrEmpty(bundle) && marked;
    }

    /// <summary>Das .app-Bundle, aus dem das Programm läuft.</summary>
    public static string OwnBundle() => UpdateBundleLocator.FindAppBundle(AppContext.BaseDirectory);

    /// <summary>Trägt der Pfad com.apple.quarantine? Ein Symlink wird selbst geprüft, nicht sein Ziel.</summary>
    public static bool IsMarked(string path)
    {
        const string AttrName = "com.apple.quarantine";
        // With a null buffer and size 0 only the attribute's presence is queried; any negative
        // result, including errors other than a missing attribute, counts as unmarked.
        return getxattr(path, AttrName, IntPtr.Zero, 0, 0, NoFollow) >= 0;
    }

    /// <summary>
    /// Entfernt com.apple.quarantine vom Bundle und allem darin. Einträge ohne
    /// Attribut zählen weder als entfernt noch als Fehler; nur markierte Einträge,
    /// deren Attribut sich nicht entfernen lässt, zählen als Failed.
    /// </summary>
    public static ClearResult Clear(string bundle)
    {
        int cleared = 0; int failed = 0;
        foreach (string entry in WalkSelfAndChildren(bundle))
        {
            // Entries without the attribute are skipped so they count neither as cleared nor as
            // failed.
            if (!IsMarked(entry)) continue;
            if (removexattr(entry, "com.apple.quarantine", NoFollow) == 0) cleared++; else failed++;
        }
        return new ClearResult(cleared, failed);
    }

    private static IEnumerable<string> WalkSelfAndChildren(string root)
    {
        // The bundle root is yielded first so its own attribute is cleared too.
        yield return root;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string dir = pending.Pop();
            string[] entries;
            // An unreadable directory is skipped rather than aborting the walk; the entries
            // already yielded stay handled.
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (string entry in entries)
            {
                yield return entry;
                // Verlinkte Verzeichnisse werden nicht betreten; der Link selbst wurde schon geliefert.
                bool isLink = new FileInfo(entry).LinkTarget != null;
                // Only real directories are pushed; the LinkTarget check keeps the walk inside the
                // bundle and out of link cycles.
                if (!isLink && Directory.Exists(entry)) pending.Push(entry);
            }
        }
    }

    /// <summary>
    /// Ergebnis von <see cref="Clear"/>: entfernte und nicht entfernbare Markierungen.
    /// </summary>
    public readonly record struct ClearResult(int Cleared, int Failed)
    {
        /// <summary>
        /// Complete is true even when nothing was cleared, e.g. an unmarked bundle gives (0, 0).
        /// </summary>
        public bool Complete => Failed == 0;
    }
}
