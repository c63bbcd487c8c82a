using System.Text;

namespace VelmeVan.AutoType;

/// <summary>
/// Plays a KeePass auto-type sequence through an <see cref="IAutoTypeService"/>: literal text,
/// placeholders such as <c>{USERNAME}</c>, keys such as <c>{TAB}</c> (optionally repeated,
/// <c>{TAB 3}</c>), pauses (<c>{DELAY 500}</c>), escaped characters (<c>{+}</c>, <c>{{}</c>)
/// and <c>~</c> for Enter.
/// </summary>
public sealed class AutoTypeEngine
{
    private readonly IAutoTypeService _service;

    // The AutoTypeKey names, plus the KeePass spellings that differ from them.
    private static readonly Dictionary<string, AutoTypeKey> Keys = BuildKeys();

    private static Dictionary<string, AutoTypeKey> BuildKeys()
    {
        var keys = Enum.GetValues<AutoTypeKey>().ToDictionary(k => k.ToString(), StringComparer.OrdinalIgnoreCase);
        keys["ESC"] = AutoTypeKey.Escape;
        keys["BS"] = keys["BKSP"] = AutoTypeKey.Backspace;
        keys["DEL"] = AutoTypeKey.Delete;
        keys["INS"] = AutoTypeKey.Insert;
        return keys;
    }

    // One step of a parsed sequence: text to type, a key to press, or a pause.
    private readonly record struct Step(string? Text, AutoTypeKey? Key, int DelayMs);

    public AutoTypeEngine(IAutoTypeService service)
    {
        _service = service;
    }

    /// <summary>
    /// Parses the whole sequence first, so a malformed one types nothing, then plays it step by
    /// step. <paramref name="checkTarget"/> runs before every step and stops playback by throwing.
    /// </summary>
    /// <exception cref="FormatException">An unknown placeholder or an unclosed brace.</exception>
    public async Task PlaySequenceAsync(string sequence, Func<string, string?> resolvePlaceholder,
        CancellationToken ct, Action checkTarget)
    {
        // No ConfigureAwait(false): the steps stay on the caller's (UI) thread, where the macOS
        // keyboard layout calls have to run.
        foreach (var step in Parse(sequence, resolvePlaceholder))
        {
            ct.ThrowIfCancellationRequested();
            checkTarget();
            if (step.Text is not null)
                await _service.SendTextAsync(step.Text, ct);
            else if (step.Key is { } key)
                await _service.SendKeyAsync(key, ct);
            else
                await Task.Delay(step.DelayMs, ct);
        }
    }

    private static List<Step> Parse(string sequence, Func<string, string?> resolvePlaceholder)
    {
        var steps = new List<Step>();
        var text = new StringBuilder();

        void FlushText()
        {
            if (text.Length == 0) return;
            steps.Add(new Step(text.ToString(), null, 0));
            text.Clear();
        }

        for (var i = 0; i < sequence.Length; i++)
        {
            var ch = sequence[i];
            if (ch == '~')
            {
                FlushText();
                steps.Add(new Step(null, AutoTypeKey.Enter, 0));
                continue;
            }
            if (ch != '{')
            {
                text.Append(ch);
                continue;
            }

            // "{}}" is the escaped closing brace, so the search for the end starts one further.
            var end = sequence.IndexOf('}', i + 2);
            if (end < 0)
                throw new FormatException($"Auto-type sequence: unclosed '{{' at position {i + 1}.");
            var token = sequence[(i + 1)..end];
            i = end;

            // A single character in braces stands for itself: {+} {^} {%} {~} {(} {)} {{} {}} …
            if (token.Length == 1)
            {
                text.Append(token[0]);
                continue;
            }

            // "{TAB 3}" presses a key three times; "{DELAY 500}" pauses for half a second.
            var space = token.IndexOf(' ');
            var name = space < 0 ? token : token[..space];
            var isKey = Keys.TryGetValue(name, out var key);
            if (isKey || name.Equals("DELAY", StringComparison.OrdinalIgnoreCase))
            {
                var count = 1;
                if (space >= 0 && !int.TryParse(token[(space + 1)..], out count))
                    throw new FormatException($"Auto-type sequence: bad count in {{{token}}}.");
                FlushText();
                if (!isKey)
                    steps.Add(new Step(null, null, Math.Max(count, 0)));
                for (var n = 0; isKey && n < count; n++)
                    steps.Add(new Step(null, key, 0));
                continue;
            }

            // Everything else is a placeholder; null means the resolver does not know it, which is
            // not the same as an empty field.
            var value = resolvePlaceholder(token.ToUpperInvariant())
                ?? throw new FormatException($"Auto-type sequence: unknown placeholder {{{token}}}.");
            text.Append(value);
        }

        FlushText();
        return steps;
    }
}
