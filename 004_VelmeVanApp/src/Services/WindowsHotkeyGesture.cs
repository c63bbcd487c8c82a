using System.Collections.Generic;
using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>The app's own global gestures as KeyGestures, so hotkey bindings can be checked against them.</summary>
public static class WindowsHotkeyGesture
{
    /// <summary>Whole-vault search.</summary>
    public static KeyGesture QuickSearchGesture => new(Key.K, KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>The password generator.</summary>
    public static KeyGesture GeneratorGesture => new(Key.G, KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>Auto-type.</summary>
    public static KeyGesture AutoTypeGesture => new(Key.A, KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>
    /// The key to register: a character key by its set-1 scan code, which the active layout turns
    /// into a virtual key (<see cref="NeedsLayout"/>), every other key by its fixed virtual key.
    /// </summary>
    public readonly record struct HotkeyTarget(bool NeedsLayout, ushort ScanCode, uint VirtualKey);

    /// <summary>Character keys and their scan codes; what they produce depends on the layout.</summary>
    private static readonly Dictionary<PhysicalKey, ushort> ScanCodes = new()
    {
        [PhysicalKey.Q] = 0x10, [PhysicalKey.W] = 0x11, [PhysicalKey.E] = 0x12, [PhysicalKey.R] = 0x13,
        [PhysicalKey.T] = 0x14, [PhysicalKey.Y] = 0x15, [PhysicalKey.U] = 0x16, [PhysicalKey.I] = 0x17,
        [PhysicalKey.O] = 0x18, [PhysicalKey.P] = 0x19, [PhysicalKey.A] = 0x1E, [PhysicalKey.S] = 0x1F,
        [PhysicalKey.D] = 0x20, [PhysicalKey.F] = 0x21, [PhysicalKey.G] = 0x22, [PhysicalKey.H] = 0x23,
        [PhysicalKey.J] = 0x24, [PhysicalKey.K] = 0x25, [PhysicalKey.L] = 0x26, [PhysicalKey.Z] = 0x2C,
        [PhysicalKey.X] = 0x2D, [PhysicalKey.C] = 0x2E, [PhysicalKey.V] = 0x2F, [PhysicalKey.B] = 0x30,
        [PhysicalKey.N] = 0x31, [PhysicalKey.M] = 0x32,
        [PhysicalKey.Digit1] = 0x02, [PhysicalKey.Digit2] = 0x03, [PhysicalKey.Digit3] = 0x04, [PhysicalKey.Digit4] = 0x05,
        [PhysicalKey.Digit5] = 0x06, [PhysicalKey.Digit6] = 0x07, [PhysicalKey.Digit7] = 0x08, [PhysicalKey.Digit8] = 0x09,
        [PhysicalKey.Digit9] = 0x0A, [PhysicalKey.Digit0] = 0x0B,
        [PhysicalKey.Minus] = 0x0C, [PhysicalKey.Equal] = 0x0D, [PhysicalKey.BracketLeft] = 0x1A,
        [PhysicalKey.BracketRight] = 0x1B, [PhysicalKey.Semicolon] = 0x27, [PhysicalKey.Quote] = 0x28,
        [PhysicalKey.Backquote] = 0x29, [PhysicalKey.Backslash] = 0x2B, [PhysicalKey.Comma] = 0x33,
        [PhysicalKey.Period] = 0x34, [PhysicalKey.Slash] = 0x35,
    };

    /// <summary>Keys whose virtual key is the same on every layout.</summary>
    private static readonly Dictionary<PhysicalKey, uint> VirtualKeys = new()
    {
        [PhysicalKey.Enter] = 0x0D, [PhysicalKey.Space] = 0x20, [PhysicalKey.Backspace] = 0x08,
        [PhysicalKey.Delete] = 0x2E, [PhysicalKey.Help] = 0x2F, [PhysicalKey.Home] = 0x24, [PhysicalKey.End] = 0x23,
        [PhysicalKey.PageUp] = 0x21, [PhysicalKey.PageDown] = 0x22, [PhysicalKey.ArrowLeft] = 0x25,
        [PhysicalKey.ArrowUp] = 0x26, [PhysicalKey.ArrowRight] = 0x27, [PhysicalKey.ArrowDown] = 0x28,
        // VK_F1 (0x70) to VK_F20 (0x83).
        [PhysicalKey.F1] = 0x70, [PhysicalKey.F2] = 0x71, [PhysicalKey.F3] = 0x72, [PhysicalKey.F4] = 0x73,
        [PhysicalKey.F5] = 0x74, [PhysicalKey.F6] = 0x75, [PhysicalKey.F7] = 0x76, [PhysicalKey.F8] = 0x77,
        [PhysicalKey.F9] = 0x78, [PhysicalKey.F10] = 0x79, [PhysicalKey.F11] = 0x7A, [PhysicalKey.F12] = 0x7B,
        [PhysicalKey.F13] = 0x7C, [PhysicalKey.F14] = 0x7D, [PhysicalKey.F15] = 0x7E, [PhysicalKey.F16] = 0x7F,
        [PhysicalKey.F17] = 0x80, [PhysicalKey.F18] = 0x81, [PhysicalKey.F19] = 0x82, [PhysicalKey.F20] = 0x83,
    };

    /// <summary>Whether the combination can become a Win32 hotkey; the Windows twin of <see cref="HotkeyGesture.TryTranslate"/>.</summary>
    /// <remarks>
    /// Fails for an unknown key and for a key without a modifier, which would take the key away
    /// system-wide.
    /// </remarks>
    public static bool TryTranslate(PhysicalKey key, KeyModifiers modifiers, out HotkeyTarget target, out uint mods)
    {
        target = default;
        mods = 0;

        HotkeyTarget found;
        if (ScanCodes.TryGetValue(key, out var scanCode)) { found = new HotkeyTarget(true, scanCode, 0); }
        else if (VirtualKeys.TryGetValue(key, out var virtualKey)) { found = new HotkeyTarget(false, 0, virtualKey); }
        else { return false; }

        // MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN; Meta is the Windows key.
        var flags = 0u;
        if (modifiers.HasFlag(KeyModifiers.Alt)) { flags |= 0x1u; }
        if (modifiers.HasFlag(KeyModifiers.Control)) { flags |= 0x2u; }
        if (modifiers.HasFlag(KeyModifiers.Shift)) { flags |= 0x4u; }
        if (modifiers.HasFlag(KeyModifiers.Meta)) { flags |= 0x8u; }
        if (flags == 0) { return false; }

        target = found;
        mods = flags;
        return true;
    }
}
