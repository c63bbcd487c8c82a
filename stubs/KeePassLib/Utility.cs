// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib.Utility: tag lists, wildcard match and natural sort.
namespace KeePassLib.Utility;

public static class StrUtil
{
    public static string TagsToString(List<string> tags, bool cpAlphaSort)
    {
        var list = new List<string>(tags);
        if (cpAlphaSort) list.Sort(CompareNaturally);
        return string.Join(", ", list);
    }

    // Users separate tags with commas; semicolons are accepted too.
    public static List<string> StringToTags(string text) =>
        (text ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).ToList();

    // Whole-string match in which '*' stands for any text.
    public static bool SimplePatternMatch(string pattern, string text, StringComparison comparison)
    {
        string[] parts = pattern.Split('*');
        if (parts.Length == 1) return string.Equals(pattern, text, comparison);
        if (!text.StartsWith(parts[0], comparison)) return false;
        int pos = parts[0].Length;
        for (int i = 1; i < parts.Length - 1; i++)
        {
            int hit = parts[i].Length == 0 ? pos : text.IndexOf(parts[i], pos, comparison);
            if (hit < 0) return false;
            pos = hit + parts[i].Length;
        }
        string last = parts[^1];
        return text.Length - pos >= last.Length && text.EndsWith(last, comparison);
    }

    // Natural order: runs of digits compare as numbers, the rest case-insensitively.
    public static int CompareNaturally(string x, string y)
    {
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            bool dx = char.IsAsciiDigit(x[i]), dy = char.IsAsciiDigit(y[j]);
            int si = i, sj = j;
            while (i < x.Length && char.IsAsciiDigit(x[i]) == dx) i++;
            while (j < y.Length && char.IsAsciiDigit(y[j]) == dy) j++;
            string a = x[si..i], b = y[sj..j];
            int c;
            if (dx && dy)
            {
                string ta = a.TrimStart('0'), tb = b.TrimStart('0');
                c = ta.Length != tb.Length ? ta.Length.CompareTo(tb.Length) : string.CompareOrdinal(ta, tb);
            }
            else c = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) return c;
        }
        return (x.Length - i).CompareTo(y.Length - j) switch { 0 => string.CompareOrdinal(x, y), var r => r };
    }
}
