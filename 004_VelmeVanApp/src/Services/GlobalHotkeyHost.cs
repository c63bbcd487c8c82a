using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// System-wide chords, handed to the platform's registrar. The modifier mask
    /// is checked through <see cref="HotkeyGesture.TryTranslate" />.
    /// </summary>
    public static class GlobalHotkeyHost
    {
        /// <summary>
        /// Goes to the registrar of the running system: MacGlobalHotkey on macOS,
        /// WindowsGlobalHotkey on Windows; elsewhere nothing registers and the answer says so.
        /// onPressed runs when the chord is pressed.
        /// </summary>
        public static HotkeyRegistration Register(GlobalHotkey which, PhysicalKey key,
            KeyModifiers modifiers, Action onPressed)
        {
            if (OperatingSystem.IsMacOS())
                return MacGlobalHotkey.Register(which, key, modifiers, onPressed);
            if (OperatingSystem.IsWindows())
                return WindowsGlobalHotkey.Register(which, key, modifiers, onPressed);
            return HotkeyRegistration.Failed("HotkeyNichtUnterstuetzt");
        }

        /// <summary>
        /// Withdraws a registered chord.
        /// </summary>
        public static void Unregister(GlobalHotkey which)
        {
            if (OperatingSystem.IsMacOS())
                MacGlobalHotkey.Unregister(which);
            else if (OperatingSystem.IsWindows())
                WindowsGlobalHotkey.Unregister(which);
        }

        /// <summary>
        /// Withdraws every chord registered through this host.
        /// </summary>
        public static void UnregisterAll()
        {
            if (OperatingSystem.IsMacOS())
                MacGlobalHotkey.UnregisterAll();
            else if (OperatingSystem.IsWindows())
                WindowsGlobalHotkey.UnregisterAll();
        }

        /// <summary>
        /// Whether the key with these modifiers translates into a chord the
        /// registrar can take.
        /// </summary>
        public static bool CanTranslate(PhysicalKey key, KeyModifiers modifiers) =>
            HotkeyGesture.TryTranslate(key, modifiers, out _, out _);

        /// <summary>
        /// Names whatever already reserves this key with its modifiers, as
        /// <see cref="HotkeyGesture.ReservedBy" /> reports it.
        /// </summary>
        public static string? ReservedBy(PhysicalKey key, KeyModifiers modifiers) =>
            HotkeyGesture.ReservedBy(key, modifiers);
    }
}
