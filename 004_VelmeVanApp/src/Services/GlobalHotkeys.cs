using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// The three app-wide shortcuts, each declared in one place. Each declaration
    /// gives the settings fields and gestures the shortcut reads, and what it does.
    /// <see cref="ApplyAll" /> brings them onto the system at startup.
    /// </summary>
    public static class GlobalHotkeys
    {
        /// <summary>
        /// Static initialisers run in textual order. All is declared below these three fields and
        /// reads them, so moving it above would fill it with nulls. Each declaration gives the
        /// shortcut, its label and explanation keys, two default chords, the settings accessors,
        /// and the action.
        /// </summary>
        public static readonly GlobalHotkeyCommands QuickSearch = new(
            GlobalHotkey.QuickSearch, "SchnellsucheSystemweitOffnen",
            "SchnellsucheErklaerung",
            (HotkeyGesture.DefaultGesture, PhysicalKey.Space),
            (WindowsHotkeyGesture.QuickSearchGesture, PhysicalKey.K),
            new HotkeyStorage(
                settings => settings.IsQuickSearchHotkeyEnabled,
                (settings, value) => settings.IsQuickSearchHotkeyEnabled = value,
                settings => settings.QuickSearchHotkey,
                (settings, value) => settings.QuickSearchHotkey = value,
                settings => settings.QuickSearchHotkeyPhysicalKey,
                (settings, value) => settings.QuickSearchHotkeyPhysicalKey = value),
            QuickSearchCommands.Toggle);

        public static readonly GlobalHotkeyCommands PasswordGenerator = new(
            GlobalHotkey.PasswordGenerator, "GeneratorSystemweitOffnen",
            "GeneratorKuerzelErklaerung",
            (HotkeyGesture.GeneratorGesture, PhysicalKey.G),
            (WindowsHotkeyGesture.GeneratorGesture, PhysicalKey.G),
            new HotkeyStorage(
                settings => settings.IsPasswordGeneratorHotkeyEnabled,
                (settings, value) => settings.IsPasswordGeneratorHotkeyEnabled = value,
                settings => settings.PasswordGeneratorHotkey,
                (settings, value) => settings.PasswordGeneratorHotkey = value,
                settings => settings.PasswordGeneratorHotkeyPhysicalKey,
                (settings, value) => settings.PasswordGeneratorHotkeyPhysicalKey = value),
            // The generated word goes to the clipboard on its own: the user may
            // be in another app entirely, so the copy is the whole point of the
            // shortcut.
            main => PasswordGeneratorCommands.OpenAndCopyAsync(main));

        /// <summary>
        /// The stored values are read through these accessors on every call, so a settings change
        /// takes effect at the next Apply without rebuilding the declaration.
        /// </summary>
        public static readonly GlobalHotkeyCommands AutoType = new(
            GlobalHotkey.AutoType, "AutoTypeSystemweit", "AutoTypeKuerzelErklaerung",
            (HotkeyGesture.AutoTypeGesture, PhysicalKey.A),
            (WindowsHotkeyGesture.AutoTypeGesture, PhysicalKey.A),
            new HotkeyStorage(
                settings => settings.IsAutoTypeHotkeyEnabled,
                (settings, value) => settings.IsAutoTypeHotkeyEnabled = value,
                settings => settings.AutoTypeHotkey,
                (settings, value) => settings.AutoTypeHotkey = value,
                settings => settings.AutoTypeHotkeyPhysicalKey,
                (settings, value) => settings.AutoTypeHotkeyPhysicalKey = value),
            AutoTypeHotkeyCommands.Run);

        /// <summary>
        /// This order is the order in which ApplyAll registers the shortcuts.
        /// </summary>
        public static IReadOnlyList<GlobalHotkeyCommands> All { get; } =
        [
            QuickSearch,
            PasswordGenerator,
            AutoType,
        ];

        /// <summary>
        /// Switches on whichever of the shortcuts are enabled and withdraws the rest.
        /// </summary>
        public static void ApplyAll(Window mainWindow)
        {
            // Results are not checked here. One failed registration does not stop the rest, and
            // each outcome stays in that shortcut's LastResult for later display.
            foreach (var command in All)
            {
                command.Apply(mainWindow);
            }
        }
    }
}
