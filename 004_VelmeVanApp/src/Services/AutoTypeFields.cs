/*
 * Reads Auto-Type settings from a KeePass entry: whether typing is allowed, which keystroke
 * sequence to use, and the stored text behind a standard placeholder.
 */
using KeePassLib;

namespace VelmeVan.App.Services;

public static class AutoTypeFields
{
    /// <summary>
    /// Both the entry's own flag and its parent group's inherited setting must allow typing; an
    /// entry without a parent group counts as allowed by its group.
    /// </summary>
    public static bool IsEnabledFor(PwEntry entry)
        => entry.AutoType.Enabled && (entry.ParentGroup?.GetAutoTypeEnabledInherited() ?? true);

    /// <summary>
    /// A null or empty default sequence falls back to username, tab, password, enter.
    /// </summary>
    public static string SequenceFor(PwEntry entry)
        => string.IsNullOrEmpty(entry.AutoType.DefaultSequence)
            ? "{USERNAME}{TAB}{PASSWORD}{ENTER}" : entry.AutoType.DefaultSequence;

    // Standard fields only.
    public static string? Resolve(PwEntry entry, string placeholder)
        => placeholder switch
        {
            "USERNAME" => entry.Strings.ReadSafe("UserName"),
            "PASSWORD" => entry.Strings.ReadSafe("Password"),
            "URL" => entry.Strings.ReadSafe("URL"),
            "TITLE" => entry.Strings.ReadSafe("Title"),
            "NOTES" => entry.Strings.ReadSafe("Notes"),
            _ => null,
        };
}
