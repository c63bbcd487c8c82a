using System.Globalization;

namespace VelmeVan.App.Services;

/// <summary>
/// Prefix matching for the tree's type-ahead: typed letters build a name
/// prefix, and the first entry it begins is the one to select.
///
/// Pure logic, so it can be unit-tested on its own.
/// </summary>
public static class TreeTypeAhead
{
    /// <summary>
    /// How long after the last keystroke the pressed letters still build a
    /// name, after which a letter starts one of its own.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>Whether <paramref name="text"/> is one key the tree may match a name with.</summary>
    /// <remarks>
    /// Exactly one character. A multi-character string is refused whole rather
    /// than trimmed. Control characters are refused too: Enter, Escape, and
    /// Backspace carry their own meaning or none at all.
    /// </remarks>
    public static bool Accepts(string buffer, string text)
    {
        // The pattern also rejects null.
        if (text is not { Length: 1 } || char.IsControl(text[0]))
        {
            return false;
        }

        // A leading space does not start a buffer of its own; inside one it
        // is part of the name.
        return !char.IsWhiteSpace(text[0]) || buffer.Length != 0;
    }

    /// <summary>
    /// Starts a new buffer once the gap is at least Timeout. For example, 999 ms after "ab" the
    /// letter c gives "abc", while at 1000 ms it gives "c".
    /// </summary>
    public static string Extend(string buffer, string text, DateTime lastUtc, DateTime nowUtc) =>
        (nowUtc - lastUtc >= Timeout ? string.Empty : buffer) + text;

    /// <summary>
    /// The first entry <paramref name="prefix"/> begins, or -1 when none does.
    /// </summary>
    /// <remarks>
    /// The test is a culture-aware prefix match that ignores case and
    /// diacritics.
    /// </remarks>
    public static int IndexOfMatch(IReadOnlyList<string> names, string prefix)
    {
        // An empty prefix would match every name, so it is reported as no match.
        if (prefix.Length == 0)
        {
            return -1;
        }
        // The culture is read on each call, so a culture change takes effect at the next
        // keystroke.
        CompareInfo comparer = CultureInfo.CurrentCulture.CompareInfo;
        for (var i = 0; i < names.Count; i++)
        {
            // IgnoreNonSpace drops combining marks, so typing "e" finds "École".
            if (comparer.IsPrefix(names[i], prefix, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))
            {
                return i;
            }
        }
        return -1;
    }
}
