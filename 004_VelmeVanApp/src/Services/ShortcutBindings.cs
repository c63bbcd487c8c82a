/*
 * Holds the keyboard shortcuts for the vault actions: built-in gestures per platform, localised
 * labels, and an effective table that lays user overrides over those defaults. Effective starts
 * from Default for every Editable action and then applies each override whose action name and
 * gesture text both parse. Conflict and Equal check a proposed gesture against such a table, and
 * CanBind filters keys captured while recording. Display and KeyName turn a gesture into the text
 * shown beside it, with symbols on macOS and words elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

public static class ShortcutBindings
{
    /// <summary>
    /// The actions a user may rebind; Effective creates one entry for each and ignores overrides
    /// naming any other action.
    /// </summary>
    public static readonly IReadOnlyList<VaultShortcut> Editable =
    [
        VaultShortcut.NewEntry, VaultShortcut.NewGroup, VaultShortcut.DuplicateEntry,
        VaultShortcut.EditEntry, VaultShortcut.RevealInVault, VaultShortcut.Save,
        VaultShortcut.FocusSearch, VaultShortcut.AdvancedSearch, VaultShortcut.CopyUserName,
        VaultShortcut.CopyPassword, VaultShortcut.CopyTotp, VaultShortcut.OpenUrl,
        VaultShortcut.AutoType, VaultShortcut.AutoTypePasswordOnly,
    ];

    /// <param name="isMacOS">Ob hier mit der macOS-Konvention gebunden wird (Befehlstaste statt Strg).</param>
    public static KeyGesture Default(VaultShortcut action, bool isMacOS)
    {
        // The main modifier is Command (Meta) on macOS and Ctrl elsewhere, so Save becomes
        // Command+S on a Mac and Ctrl+S otherwise; variants add Shift, e.g. AdvancedSearch is
        // Ctrl+Shift+F.
        var m = isMacOS ? KeyModifiers.Meta : KeyModifiers.Control;
        // Every Editable action has a case here, so Effective can call this for the whole list;
        // any other value throws.
        return action switch
        {
            VaultShortcut.NewEntry => new KeyGesture(Key.N, m),
            VaultShortcut.NewGroup => new KeyGesture(Key.G, m),
            VaultShortcut.DuplicateEntry => new KeyGesture(Key.K, m),
            VaultShortcut.EditEntry => new KeyGesture(Key.E, m),
            VaultShortcut.RevealInVault => new KeyGesture(Key.Return, m),
            VaultShortcut.Save => new KeyGesture(Key.S, m),
            VaultShortcut.FocusSearch => new KeyGesture(Key.F, m),
            VaultShortcut.AdvancedSearch => new KeyGesture(Key.F, m | KeyModifiers.Shift),
            VaultShortcut.CopyUserName => new KeyGesture(Key.U, m),
            VaultShortcut.CopyPassword => new KeyGesture(Key.C, m),
            VaultShortcut.CopyTotp => new KeyGesture(Key.T, m),
            VaultShortcut.OpenUrl => new KeyGesture(Key.U, m | KeyModifiers.Shift),
            VaultShortcut.AutoType => new KeyGesture(Key.V, m),
            VaultShortcut.AutoTypePasswordOnly => new KeyGesture(Key.V, m | KeyModifiers.Shift),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };
    }

    /// <summary>
    /// An action without its own case uses its enum name as the localisation key.
    /// </summary>
    public static string Label(VaultShortcut action) => action switch
    {
        VaultShortcut.NewEntry => Strings.Get("NeuerEintrag"),
        VaultShortcut.NewGroup => Strings.Get("NeueGruppe"),
        VaultShortcut.DuplicateEntry => Strings.Get("EintragDuplizieren"),
        VaultShortcut.EditEntry => Strings.Get("EintragBearbeitenDialog"),
        VaultShortcut.RevealInVault => Strings.Get("ImTresorZeigen"),
        VaultShortcut.Save => Strings.Get("Speichern"),
        VaultShortcut.FocusSearch => Strings.Get("SuchfeldAnsteuern"),
        VaultShortcut.AdvancedSearch => Strings.Get("DetailsucheOffnen"),
        VaultShortcut.CopyUserName => Strings.Get("BenutzernameKopieren"),
        VaultShortcut.CopyPassword => Strings.Get("KennwortKopieren"),
        VaultShortcut.CopyTotp => Strings.Get("OTPKopieren"),
        VaultShortcut.OpenUrl => Strings.Get("URLOffnen"),
        VaultShortcut.AutoType => Strings.Get("AutoTypeAusfuhren"),
        VaultShortcut.AutoTypePasswordOnly => Strings.Get("AutoTypeNurKennwort"),
        _ => Strings.Get(action.ToString()),
    };

    /// <summary>
    /// Die wirksame Belegung: Voreinstellungen, von den Überschreibungen verdrängt.
    /// Was nicht als Aktion gelesen werden kann, fällt auf den Standard zurück.
    /// </summary>
    public static Dictionary<VaultShortcut, KeyGesture> Effective(
        IEnumerable<ShortcutOverride> overrides, bool isMacOS)
    {
        // Defaults are written first, so an action with no valid override keeps a gesture; a null
        // overrides sequence counts as empty.
        var table = new Dictionary<VaultShortcut, KeyGesture>();
        foreach (var a in Editable) table[a] = Default(a, isMacOS);
        foreach (var o in overrides ?? [])
        {
            // Skips names that are not enum members and actions outside Editable, which have no
            // default entry to replace.
            if (!Enum.TryParse<VaultShortcut>(o.Action, out var a) || !table.ContainsKey(a)) continue;
            // An unparsable gesture keeps the default; with several overrides for one action, the
            // last parseable one wins.
            if (TryParse(o.Gesture, out var g)) table[a] = g;
        }
        return table;
    }

    public static bool TryParse(string text, out KeyGesture gesture)
    {
        gesture = null;
        // Blank input is rejected before parsing; format and argument errors return false with
        // gesture null, while other exceptions propagate.
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { gesture = KeyGesture.Parse(text); return true; }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Die andere Aktion, der diese Tastenkombination schon gilt, oder null.
    /// Zwei Aktionen auf dem gleichen Kürzel wären nicht unterscheidbar.
    /// </summary>
    public static VaultShortcut? Conflict(
        IReadOnlyDictionary<VaultShortcut, KeyGesture> table, VaultShortcut action, KeyGesture gesture)
    {
        // The edited action itself is excluded, so keeping its own gesture is no conflict. If
        // nothing matches, FirstOrDefault gives a default pair whose key is the enum's zero value,
        // which is returned as null.
        var other = table.FirstOrDefault(p => p.Key != action && Equal(p.Value, gesture)).Key;
        return other == default ? null : other;
    }

    /// <summary>
    /// Compares only key and modifiers, so two separately parsed "Ctrl+S" gestures are equal.
    /// </summary>
    public static bool Equal(KeyGesture a, KeyGesture b) =>
        a.Key == b.Key && a.KeyModifiers == b.KeyModifiers;

    /// <summary>Wie die Kombination vor der Zeile steht: mit Symbolen auf dem Mac, sonst in Worten.</summary>
    public static string Display(KeyGesture gesture, bool isMacOS)
    {
        // On macOS the symbols are joined without separators in the order Control, Option, Shift,
        // Command, so Meta|Shift with F shows as ⇧⌘F.
        var m = gesture.KeyModifiers;
        if (isMacOS)
            return (m.HasFlag(KeyModifiers.Control) ? "⌃" : "")
                 + (m.HasFlag(KeyModifiers.Alt) ? "⌥" : "")
                 + (m.HasFlag(KeyModifiers.Shift) ? "⇧" : "")
                 + (m.HasFlag(KeyModifiers.Meta) ? "⌘" : "")
                 + KeyName(gesture.Key, isMacOS);

        // Elsewhere the modifiers are words joined with "+", and Meta is written as "Win", so
        // Control|Shift with F gives "Ctrl+Shift+F".
        var parts = new List<string>();
        if (m.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (m.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (m.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (m.HasFlag(KeyModifiers.Meta)) parts.Add("Win");
        parts.Add(KeyName(gesture.Key, isMacOS));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Wie die Taste beschriftet ist. Bei Ziffern und Satzzeichen verrät der
    /// Name der Taste (D2, OemComma) das Zeichen nicht.
    /// </summary>
    private static string KeyName(Key key, bool isMacOS) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + key - Key.D0)).ToString(),
        Key.Space => "Leertaste",
        Key.Return => isMacOS ? "⏎" : "Enter",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        _ => key.ToString(),
    };

    /// <summary>Taste und Umschalter, die festgehalten sein müssen, damit es eine Tastenkombination ist.</summary>
    public static bool CanBind(Key key, KeyModifiers modifiers)
    {
        // A key with no modifier held is never bindable.
        if (modifiers == KeyModifiers.None) return false;
        // Rejects modifier keys themselves plus None, Tab and Escape; for example Ctrl with
        // LeftShift gives false, while Ctrl with K gives true.
        return key is not (Key.None or Key.Tab or Key.Escape or Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt);
    }
}
