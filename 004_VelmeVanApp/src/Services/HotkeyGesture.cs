using System.Collections.Generic;
using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>
/// Conversion from Avalonia keys and modifiers to the Carbon key codes and modifier masks a global hotkey is registered with.
/// </summary>
public static class HotkeyGesture
{
    /// <summary>The supported keys and their Carbon key codes.</summary>
    private static readonly Dictionary<PhysicalKey, uint> Codes = new()
    {
        [PhysicalKey.A] = 0x00, [PhysicalKey.S] = 0x01, [PhysicalKey.D] = 0x02, [PhysicalKey.F] = 0x03,
        [PhysicalKey.H] = 0x04, [PhysicalKey.G] = 0x05, [PhysicalKey.Z] = 0x06, [PhysicalKey.X] = 0x07,
        [PhysicalKey.C] = 0x08, [PhysicalKey.V] = 0x09, [PhysicalKey.B] = 0x0B, [PhysicalKey.Q] = 0x0C,
        [PhysicalKey.W] = 0x0D, [PhysicalKey.E] = 0x0E, [PhysicalKey.R] = 0x0F, [PhysicalKey.Y] = 0x10,
        [PhysicalKey.T] = 0x11, [PhysicalKey.O] = 0x1F, [PhysicalKey.U] = 0x20, [PhysicalKey.I] = 0x22,
        [PhysicalKey.P] = 0x23, [PhysicalKey.L] = 0x25, [PhysicalKey.J] = 0x26, [PhysicalKey.K] = 0x28,
        [PhysicalKey.N] = 0x2D, [PhysicalKey.M] = 0x2E,
        // Ziffern.
        [PhysicalKey.Digit1] = 0x12, [PhysicalKey.Digit2] = 0x13, [PhysicalKey.Digit3] = 0x14, [PhysicalKey.Digit4] = 0x15,
        [PhysicalKey.Digit6] = 0x16, [PhysicalKey.Digit5] = 0x17, [PhysicalKey.Digit9] = 0x19, [PhysicalKey.Digit7] = 0x1A,
        [PhysicalKey.Digit8] = 0x1C, [PhysicalKey.Digit0] = 0x1D,
        // Sonderzeichen.
        [PhysicalKey.Equal] = 0x18, [PhysicalKey.Minus] = 0x1B, [PhysicalKey.BracketRight] = 0x1E,
        [PhysicalKey.BracketLeft] = 0x21, [PhysicalKey.Quote] = 0x27, [PhysicalKey.Semicolon] = 0x29,
        [PhysicalKey.Backslash] = 0x2A, [PhysicalKey.Comma] = 0x2B, [PhysicalKey.Slash] = 0x2C,
        [PhysicalKey.Period] = 0x2F, [PhysicalKey.Backquote] = 0x32, [PhysicalKey.Enter] = 0x24,
        [PhysicalKey.Space] = 0x31, [PhysicalKey.Backspace] = 0x33,
        // Navigation.
        [PhysicalKey.Delete] = 0x75, [PhysicalKey.Help] = 0x72, [PhysicalKey.Home] = 0x73, [PhysicalKey.End] = 0x77,
        [PhysicalKey.PageUp] = 0x74, [PhysicalKey.PageDown] = 0x79, [PhysicalKey.ArrowLeft] = 0x7B,
        [PhysicalKey.ArrowRight] = 0x7C, [PhysicalKey.ArrowDown] = 0x7D, [PhysicalKey.ArrowUp] = 0x7E,
        // Function keys — usable as a global, even if rather unwieldy.
        [PhysicalKey.F1] = 0x7A, [PhysicalKey.F2] = 0x78, [PhysicalKey.F3] = 0x63, [PhysicalKey.F4] = 0x76,
        [PhysicalKey.F5] = 0x60, [PhysicalKey.F6] = 0x61, [PhysicalKey.F7] = 0x62, [PhysicalKey.F8] = 0x64,
        [PhysicalKey.F9] = 0x65, [PhysicalKey.F10] = 0x6D, [PhysicalKey.F11] = 0x67, [PhysicalKey.F12] = 0x6F,
        [PhysicalKey.F13] = 0x69, [PhysicalKey.F14] = 0x6B, [PhysicalKey.F15] = 0x71, [PhysicalKey.F16] = 0x6A,
        [PhysicalKey.F17] = 0x40, [PhysicalKey.F18] = 0x4F, [PhysicalKey.F19] = 0x50, [PhysicalKey.F20] = 0x5A,
    };

    /// <summary>The default combination: Command+Shift+Space.</summary>
    public static KeyGesture DefaultGesture => new(Key.Space, KeyModifiers.Meta | KeyModifiers.Shift);

    /// <summary>The default generator combination: Command+Shift+G.</summary>
    public static KeyGesture GeneratorGesture => new(Key.G, KeyModifiers.Meta | KeyModifiers.Shift);

    /// <summary>The default auto-type combination: Command+Control+Option+A.</summary>
    public static KeyGesture AutoTypeGesture => new(Key.A, KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>Whether the combination can become a Carbon hotkey.</summary>
    /// <remarks>
    /// Fails for an unknown key and for a key without a modifier — such a hotkey would take the key
    /// away system-wide.
    /// </remarks>
    public static bool TryTranslate(PhysicalKey key, KeyModifiers modifiers, out uint keyCode, out uint carbonModifiers)
    {
        // The outputs are zeroed first so that every false return leaves both at 0.
        keyCode = 0;
        carbonModifiers = 0;

        // Keys missing from Codes, such as Tab or Escape, can never be registered.
        if (!Codes.TryGetValue(key, out var code)) { return false; }

        // Carbon modifier masks: cmdKey, shiftKey, optionKey, controlKey.
        var mods = 0u;
        // The masks combine by bitwise OR. For example, Command+Shift gives 256 | 512 = 768.
        if (modifiers.HasFlag(KeyModifiers.Meta)) { mods |= 256u; }
        if (modifiers.HasFlag(KeyModifiers.Shift)) { mods |= 512u; }
        if (modifiers.HasFlag(KeyModifiers.Alt)) { mods |= 2048u; }
        if (modifiers.HasFlag(KeyModifiers.Control)) { mods |= 4096u; }
        // A key without any of these four modifiers is refused, because registering it would
        // capture the key system-wide.
        if (mods == 0) { return false; }

        // The outputs are assigned only once both checks have passed.
        keyCode = code;
        carbonModifiers = mods;
        return true;
    }

    /// <summary>
    /// The localisation key naming the macOS function that reserves the combination, or <c>null</c> if none does.
    /// </summary>
    /// <param name="key">The key that was pressed.</param>
    /// <param name="modifiers">The modifiers held at the same time.</param>
    /// <returns>The key of the note to display, or <c>null</c> if nothing speaks against the combination.</returns>
    public static string? ReservedBy(PhysicalKey key, KeyModifiers modifiers)
    {
        var s = modifiers.HasFlag(KeyModifiers.Meta);
        var a = modifiers.HasFlag(KeyModifiers.Alt);
        var c = modifiers.HasFlag(KeyModifiers.Control);
        var sh = modifiers.HasFlag(KeyModifiers.Shift);

        // macOS reserves: Command+Option+Space for the Finder search, Command+Space alone for Spotlight,
        // Control+Space for switching input sources, Command+Tab for the app switcher, Command+Q for quitting
        // and Command+Shift+3/4/5 for screenshots.
        if (key == PhysicalKey.Space && s && a && !c) { return "ReserviertFinderSuche"; }
        // Command+Shift+Space stays allowed. Command+Option+Space was already caught above as the
        // Finder search.
        if (key == PhysicalKey.Space && s && !a && !c && !sh) { return "ReserviertSpotlight"; }
        // This matches every Control+Space without Command, with or without Shift or Option.
        if (key == PhysicalKey.Space && c && !s) { return "ReserviertEingabequelle"; }
        // Every Command+Tab is refused, whatever else is held. Tab is not in Codes, so this case
        // only supplies the explanatory note.
        if (key == PhysicalKey.Tab && s) { return "ReserviertProgrammwechsler"; }
        // Command+Shift+Q still counts as quitting. Only Option or Control lift the reservation.
        if (key == PhysicalKey.Q && s && !a && !c) { return "ReserviertBeenden"; }
        // The or-pattern applies to key alone, so the test reads: Command and Shift are held, and
        // the key is 3, 4 or 5.
        if (s && sh && key is PhysicalKey.Digit3 or PhysicalKey.Digit4 or PhysicalKey.Digit5) { return "ReserviertBildschirmfoto"; }

        // A null result only means no known reservation applies. Whether the key can be registered
        // is still decided by TryTranslate.
        return null;
    }
}
