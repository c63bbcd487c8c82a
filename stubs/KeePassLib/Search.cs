// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// PwGroup.SearchEntries: simple (all space-separated terms, "quoted" phrases kept, a leading - excludes),
// regular expression and XPath search over the fields SearchParameters selects.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using KeePassLib.Collections;
using KeePassLib.Serialization;

namespace KeePassLib;

public sealed partial class PwGroup
{
    public void SearchEntries(SearchParameters sp, PwObjectList<PwEntry> results)
    {
        ArgumentNullException.ThrowIfNull(sp);
        ArgumentNullException.ThrowIfNull(results);
        var candidates = AllEntries().Where(e =>
            !(sp.RespectEntrySearchingDisabled && !e.ParentGroup!.GetSearchingEnabledInherited())
            && !(sp.ExcludeExpired && e.Expires && e.ExpiryTime <= DateTime.UtcNow)).ToList();

        if (sp.SearchMode == PwSearchMode.XPath && !sp.RegularExpression)
        {
            var hits = XPathHits(sp.SearchString);
            foreach (var e in candidates.Where(hits.Contains)) results.Add(e);
            return;
        }

        // Without diacritics matching, case is ignored as well (the search dialog says so).
        bool ignoreCase = !sp.MatchDiacritics || sp.ComparisonMode is StringComparison.CurrentCultureIgnoreCase
            or StringComparison.InvariantCultureIgnoreCase or StringComparison.OrdinalIgnoreCase;
        var comparison = ignoreCase ? StringComparison.CurrentCultureIgnoreCase : sp.ComparisonMode;
        string Prep(string s) => sp.MatchDiacritics ? s : StripDiacritics(s);
        Func<PwEntry, bool> hit;
        if (sp.RegularExpression || sp.SearchMode == PwSearchMode.Regular)
        {
            var re = new Regex(Prep(sp.SearchString), ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.None,
                TimeSpan.FromSeconds(2));
            hit = e => Texts(e, sp).Any(t => re.IsMatch(Prep(t)));
        }
        else
        {
            // Every term must occur in some field, a -term in none; without terms every entry matches.
            var terms = Regex.Matches(sp.SearchString ?? "", "(-?)(?:\"([^\"]*)\"|(\\S+))")
                .Select(m => (Exclude: m.Groups[1].Length > 0,
                    Text: Prep(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value)))
                .Where(t => t.Text.Length > 0).ToList();
            hit = e =>
            {
                var texts = Texts(e, sp).Select(Prep).ToList();
                return terms.All(t => texts.Any(x => x.Contains(t.Text, comparison)) != t.Exclude);
            };
        }
        foreach (var e in candidates)
            if (hit(e)) results.Add(e);
    }

    private static IEnumerable<string> Texts(PwEntry entry, SearchParameters sp)
    {
        IEnumerable<PwEntry> versions = sp.SearchInHistory ? entry.History.Prepend(entry) : [entry];
        foreach (var e in versions)
        {
            foreach (var p in e.Strings)
            {
                bool wanted = p.Key switch
                {
                    PwDefs.TitleField => sp.SearchInTitles,
                    PwDefs.UserNameField => sp.SearchInUserNames,
                    PwDefs.PasswordField => sp.SearchInPasswords,
                    PwDefs.UrlField => sp.SearchInUrls,
                    PwDefs.NotesField => sp.SearchInNotes,
                    _ => sp.SearchInOther
                };
                if (wanted) yield return p.Value.ReadString();
                if (sp.SearchInStringNames) yield return p.Key;
            }
            if (sp.SearchInTags) foreach (var t in e.Tags) yield return t;
        }
        if (sp.SearchInUuids) yield return entry.Uuid.ToHexString();
        if (sp.SearchInGroupNames && entry.ParentGroup != null) yield return entry.ParentGroup.Name;
        if (sp.SearchInGroupPaths && entry.ParentGroup != null) yield return entry.ParentGroup.GetFullPath("/", true);
    }

    // The XPath runs on the XML model of this subtree; a hit anywhere inside an entry selects it.
    private HashSet<PwEntry> XPathHits(string expression)
    {
        var doc = new XDocument(XmlModel.Group(this));
        var hits = new HashSet<PwEntry>();
        if (doc.XPathEvaluate(expression) is not IEnumerable<object> nodes) return hits;
        foreach (var node in nodes.OfType<XObject>())
        {
            var el = node as XElement ?? node.Parent;
            for (; el != null; el = el.Parent)
                if (el.Name == "Entry" && el.Parent?.Name == "Group" && el.Annotation<PwEntry>() is { } e)
                {
                    hits.Add(e);
                    break;
                }
        }
        return hits;
    }

    private static string StripDiacritics(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
