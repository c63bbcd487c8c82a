using System.Collections.Generic;
using Avalonia.Input;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>The label and scope of the binding a combination clashes with.</summary>
public sealed record HotkeyClash(string Label, HotkeyScope Scope);

/// <summary>
/// Finds clashes between system-wide hotkeys and in-window shortcuts and builds the matching hints.
/// </summary>
public static class HotkeyConflicts
{
    /// <summary>What a system-wide hotkey equal to <paramref name="gesture"/> clashes with — other system-wide hotkeys first (itself excluded), then in-window shortcuts.</summary>
    public static HotkeyClash? ForSystemWide(
        KeyGesture gesture,
        GlobalHotkey self,
        IEnumerable<(GlobalHotkey Id, string Label, KeyGesture? Gesture)> systemWide,
        IReadOnlyDictionary<VaultShortcut, KeyGesture?> inWindow)
    {
        // The order decides which clash is reported when a combination matches both kinds. A
        // system-wide hotkey wins over an in-window shortcut.
        foreach (var (id, label, otherGesture) in systemWide)
        {
            // Skipping the hotkey being edited keeps it from clashing with its own current binding
            // when the same combination is entered again.
            if (id == self) { continue; }
            if (ShortcutBindings.Equal(otherGesture, gesture)) { return new HotkeyClash(label, HotkeyScope.SystemWide); }
        }
        // In-window shortcuts are reached only when no other system-wide hotkey matches.
        foreach (var (shortcut, shortcutGesture) in inWindow)
        {
            if (ShortcutBindings.Equal(shortcutGesture, gesture))
            {
                return new HotkeyClash(ShortcutBindings.Label(shortcut), HotkeyScope.InWindow);
            }
        }
        return null;
    }

    /// <summary>Which system-wide hotkey an in-window shortcut matching <paramref name="gesture"/> clashes with.</summary>
    public static HotkeyClash? ForInWindow(
        KeyGesture gesture,
        IEnumerable<(GlobalHotkey Id, string Label, KeyGesture? Gesture)> systemWide)
    {
        // Only system-wide hotkeys are checked, so two in-window shortcuts that share a
        // combination are not reported here.
        foreach (var (_, label, otherGesture) in systemWide)
        {
            if (ShortcutBindings.Equal(otherGesture, gesture)) { return new HotkeyClash(label, HotkeyScope.SystemWide); }
        }
        return null;
    }

    /// <summary>The first overlap of a system-wide hotkey and an in-window shortcut on the same combination.</summary>
    public static HotkeyOverlap? FirstAcross(
        IEnumerable<(GlobalHotkey Id, string Label, KeyGesture? Gesture)> systemWide,
        IReadOnlyDictionary<VaultShortcut, KeyGesture?> inWindow)
    {
        // Only the first pair, in the enumeration order of both collections, is returned. Later
        // overlaps stay unreported until this one is resolved.
        foreach (var (_, label, gesture) in systemWide)
        {
            foreach (var (shortcut, shortcutGesture) in inWindow)
            {
                if (!ShortcutBindings.Equal(shortcutGesture, gesture)) { continue; }
                // The reported gesture is the system-wide one, which the check above has shown
                // equal to the in-window one.
                return new HotkeyOverlap(label, ShortcutBindings.Label(shortcut), gesture);
            }
        }
        return null;
    }

    /// <summary>The hint for a gesture that is already taken.</summary>
    /// <param name="clash">What the gesture clashes with.</param>
    /// <param name="gesture">The gesture, already formatted for display.</param>
    /// <returns>The localised hint.</returns>
    public static string Describe(HotkeyClash clash, string gesture)
    {
        // The gesture arrives already formatted for display, and the label is passed as the second
        // format argument.
        return clash.Scope == HotkeyScope.SystemWide
            ? Strings.Format("HinweisBelegtSystemweit", gesture, clash.Label)
            : Strings.Format("HinweisBelegtImFenster", gesture, clash.Label);
    }

    /// <summary>The hint that a system-wide hotkey and an in-window shortcut share one combination after a reset.</summary>
    public static string Describe(HotkeyOverlap overlap, string gesture)
    {
        return Strings.Format("HinweisDoppeltNachZuruecksetzen", gesture, overlap.SystemWideLabel, overlap.InWindowLabel);
    }
}
