/*
 * Decides which entries Auto-Type should offer for a window title. FindAll skips disabled entries
 * and first tries each entry's window associations through FirstAssociation and MatchesPattern.
 * Only when none match does it fall back to the entry title appearing in the window title.
 * Association hits are listed before title hits.
 */
using System.Text.RegularExpressions;
using KeePassLib;
using KeePassLib.Utility;

namespace VelmeVan.App.Services;

public sealed record AutoTypeCandidate(PwEntry Entry, string Sequence, bool FromAssociation);

public static class AutoTypeMatch
{
    public static bool MatchesPattern(string pattern, string windowTitle)
    {
        if (string.IsNullOrEmpty(pattern) || windowTitle is null) return false;
        // A pattern wrapped in double slashes is a case-insensitive regex. Length > 4 requires at
        // least one character between the slashes, so "////" goes to the simple match instead.
        if (pattern.Length > 4 && pattern.StartsWith("//", StringComparison.Ordinal)
            && pattern.EndsWith("//", StringComparison.Ordinal))
        {
            // An invalid regex, or a match running past 250 ms, counts as no match instead of
            // throwing.
            try
            {
                return Regex.IsMatch(windowTitle, pattern[2..^2], RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (ArgumentException) { return false; }
            catch (RegexMatchTimeoutException) { return false; }
        }
        return StrUtil.SimplePatternMatch(pattern, windowTitle, StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<AutoTypeCandidate> FindAll(
        IEnumerable<PwEntry> entries, string windowTitle)
    {
        var candidates = new List<AutoTypeCandidate>();
        var titleMatches = new List<AutoTypeCandidate>();
        // A blank window title returns an empty list.
        if (string.IsNullOrWhiteSpace(windowTitle)) return candidates;

        foreach (var entry in entries)
        {
            if (!AutoTypeFields.IsEnabledFor(entry)) continue;
            var sequence = FirstAssociation(entry, windowTitle);
            if (sequence is not null)
            {
                candidates.Add(new AutoTypeCandidate(entry, sequence, true));
                continue;
            }
            var title = entry.Strings.ReadSafe("Title");
            // Titles shorter than three characters are skipped, so an entry titled "Go" does not
            // match every window containing "go".
            if (title.Length >= 3 && windowTitle.Contains(title, StringComparison.OrdinalIgnoreCase))
                titleMatches.Add(new AutoTypeCandidate(entry, AutoTypeFields.SequenceFor(entry), false));
        }

        // Matches derived from the entry title come after explicit window
        // associations.
        candidates.AddRange(titleMatches);
        return candidates;
    }

    /// <summary>
    /// Only the first matching association counts. Its own sequence wins, and an empty one falls
    /// back to the entry's default.
    /// </summary>
    private static string? FirstAssociation(PwEntry entry, string windowTitle)
    {
        foreach (var association in entry.AutoType.Associations)
        {
            if (MatchesPattern(association.WindowName, windowTitle))
                return string.IsNullOrEmpty(association.Sequence)
                    ? AutoTypeFields.SequenceFor(entry) : association.Sequence;
        }
        return null;
    }
}
