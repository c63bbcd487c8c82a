namespace VelmeVan.App.Localisation;

/// <summary>
/// Ein Hilfeabschnitt in der Form, in der die App ihn braucht: Überschrift,
/// Einleitung und darunter eine Reihe kurz gefasster Antworten.
/// </summary>
public sealed record HelpTopic(
    string Title,
    string Intro,
    IReadOnlyList<HelpItem> Items,
    bool ShowsShortcuts)
{
    public bool ShowsShortcuts { get; } = ShowsShortcuts;
}

/// <summary>Eine kurz gefasste Antwort: ein Begriff, um den es geht, und der Text dazu.</summary>
public sealed record HelpItem(string Term, string Text);

/// <summary>
/// Liest den Hilfetext aus einem einfachen, von Hand pflegbaren Format.
/// Eine Zeile, die mit <c># </c> beginnt, begründet einen Abschnitt; eine mit
/// <c>- </c> eine kurz gefasste Antwort, bei der Begriff und Antwort durch
/// <c> :: </c> getrennt sind; <c>@shortcuts</c> blendet den Block der
/// Tastenkombinationen ein. Alles andere ist Einleitungstext. Text vor der
/// ersten Überschrift und Antworten ohne Trennzeichen gelten als Formatfehler.
/// </summary>
public static class HelpDocument
{
    /// <summary>
    /// Each line is trimmed before it is classified, so an indented "- " or "# " line still counts
    /// as an item or heading.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Parse(string text)
    {
        var topics = new List<HelpTopic>();
        string title = string.Empty;
        var intro = new System.Text.StringBuilder();
        var items = new List<HelpItem>();
        bool shortcuts = false;
        bool any = false;

        // Only adds a topic once a heading has been seen. The items list is handed over as is, so
        // each heading must start a new list.
        void Flush()
        {
            if (!any)
            {
                return;
            }
            topics.Add(new HelpTopic(title, intro.ToString().TrimEnd(), items, shortcuts));
        }

        foreach (string raw in text.Split('\n'))
        {
            // Splitting on '\n' and then removing '\r' handles both LF and CRLF sources.
            string line = raw.TrimEnd('\r').Trim();

            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();
                title = line[2..].Trim();
                intro = new System.Text.StringBuilder();
                items = new List<HelpItem>();
                shortcuts = false;
                any = true;
                continue;
            }

            // Blank lines before the first heading are allowed; any other text there is rejected.
            if (!any)
            {
                if (line.Length > 0)
                {
                    throw new System.FormatException(
                        $"Text vor der ersten Überschrift: „{line}“");
                }
                continue;
            }

            if (line == "@shortcuts")
            {
                shortcuts = true;
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                string rest = line[2..];
                // Only the first " :: " splits, so "- Sync :: a :: b" gives Term "Sync" and Text
                // "a :: b".
                int at = rest.IndexOf(" :: ", StringComparison.Ordinal);
                if (at < 0)
                {
                    throw new System.FormatException(
                        $"Zeile ohne „{" :: ".Trim()}“: „{line}“");
                }
                items.Add(new HelpItem(rest[..at].Trim(), rest[(at + " :: ".Length)..].Trim()));
                continue;
            }

            if (line.Length == 0)
            {
                // A blank line becomes a paragraph break only in the intro, before any item. After
                // items it is dropped.
                if (items.Count == 0 && intro.Length > 0)
                {
                    intro.Append("\n\n");
                }
                continue;
            }

            // Zeilenumbrüche in der Quelle sind Schreibhilfe, keine in der Anzeige.
            if (items.Count > 0)
            {
                // A plain line after an item continues that item's text, joined with a single
                // space.
                var last = items[^1];
                items[^1] = last with { Text = last.Text + " " + line };
            }
            else
            {
                // No space is added right after a paragraph break.
                if (intro.Length > 0 && !intro.ToString().EndsWith("\n", StringComparison.Ordinal))
                {
                    intro.Append(' ');
                }
                intro.Append(line);
            }
        }

        // The last topic has no following heading to flush it.
        Flush();
        return topics;
    }
}
