using System;
using Avalonia.Controls;
using Avalonia.Input;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// One app-wide shortcut's wiring, declared in <see cref="GlobalHotkeys" />.
    /// It keeps the toggle, the rebind and the reset in one place. It also phrases
    /// the registration answer before that answer reaches a screen.
    /// </summary>
    public sealed class GlobalHotkeyCommands
    {
        private readonly HotkeyStorage _storage;
        private readonly Action<Window> _run;
        private readonly (KeyGesture gesture, PhysicalKey key) _windowsDefault;

        public GlobalHotkeyCommands(GlobalHotkey which, string labelKey,
            string explanationKey, (KeyGesture gesture, PhysicalKey key) macDefault,
            (KeyGesture gesture, PhysicalKey key) windowsDefault,
            HotkeyStorage storage, Action<Window> run)
        {
            Which = which;
            LabelKey = labelKey;
            ExplanationKey = explanationKey;
            MacDefault = macDefault;
            _windowsDefault = windowsDefault;
            _storage = storage;
            _run = run;
        }

        public GlobalHotkey Which { get; }

        public string LabelKey { get; }

        public string ExplanationKey { get; }

        public (KeyGesture gesture, PhysicalKey key) MacDefault { get; }

        public KeyGesture DefaultGesture => MacDefault.gesture;

        public PhysicalKey DefaultPhysicalKey => MacDefault.key;

        public HotkeyRegistration LastResult { get; private set; } = HotkeyRegistration.Success;

        public bool IsEnabled
        {
            get => _storage.IsEnabled(AppSettingsStore.Current);
            set => _storage.SetEnabled(AppSettingsStore.Current, value);
        }

        /// <summary>
        /// The chord in use: the chosen key, or the default when nothing valid is
        /// stored.
        /// </summary>
        public (KeyGesture gesture, PhysicalKey key) Current()
        {
            // Both stored forms must parse before either is used. If one is missing or invalid,
            // both fall back to the default together, so a stored gesture is never paired with the
            // default key. PhysicalKey.None and the empty strings left by Reset count as invalid.
            var s = AppSettingsStore.Current;
            var validGesture = ShortcutBindings.TryParse(
                _storage.Gesture(s), out var gesture) && gesture != null;
            var validKey = System.Enum.TryParse(
                _storage.PhysicalKey(s), out PhysicalKey key) && key != PhysicalKey.None;
            return validGesture && validKey ? (gesture, key)
                : (DefaultGesture, DefaultPhysicalKey);
        }

        /// <summary>
        /// Whether the chord is the default rather than a rebinding.
        /// </summary>
        public bool IsDefault()
        {
            // This compares the chord in use, so an unparsable stored chord also counts as the
            // default.
            var (gesture, key) = Current();
            return ShortcutBindings.Equal(gesture, DefaultGesture) && key == DefaultPhysicalKey;
        }

        /// <summary>
        /// (Re-)registers the chord, or withdraws it when switched off, and
        /// remembers what the system said. What to do with a failed registration
        /// is left to the callers.
        /// </summary>
        public HotkeyRegistration Apply(Window mainWindow)
        {
            // A switched-off shortcut records success, so an earlier failure is not shown for a
            // shortcut that is no longer wanted.
            if (!IsEnabled)
            {
                GlobalHotkeyHost.Unregister(Which);
                LastResult = HotkeyRegistration.Success;
                return LastResult;
            }
            var (gesture, key) = Current();
            // The callback captures mainWindow, so the action runs against the window passed in
            // here.
            LastResult = GlobalHotkeyHost.Register(Which, key, gesture.KeyModifiers,
                () => _run(mainWindow));
            return LastResult;
        }

        /// <summary>
        /// Registers the physical key with the given modifier mask without storing
        /// it and reports the system's answer. The dialogue uses this answer to
        /// validate a recorded chord before it is committed. The callback installed
        /// is the same one <see cref="Apply" /> installs.
        /// </summary>
        public HotkeyRegistration TryRegister(Window mainWindow, PhysicalKey key, KeyModifiers modifiers)
        {
            // LastResult is overwritten by this trial even though nothing is stored, so a later
            // Describe(LastResult) reports the trial's answer.
            LastResult = GlobalHotkeyHost.Register(Which, key, modifiers, () => _run(mainWindow));
            return LastResult;
        }

        /// <summary>
        /// Stores the recorded chord in its two forms: the gesture's spelling and
        /// the physical key. The enabled switch is left to the caller.
        /// </summary>
        public void Store(KeyGesture gesture, PhysicalKey key)
        {
            var s = AppSettingsStore.Current;
            // This spelling is what Current later parses back through ShortcutBindings.TryParse;
            // the key is kept by its enum name for Enum.TryParse.
            _storage.SetGesture(s, gesture.ToString()!);
            _storage.SetPhysicalKey(s, key.ToString());
            AppSettingsStore.Save();
        }

        /// <summary>
        /// Returns to the default chord. The stored spelling and the recorded key
        /// are both emptied.
        /// </summary>
        public void Reset()
        {
            var s = AppSettingsStore.Current;
            // Empty strings fail both parses in Current, which then returns the default chord.
            _storage.SetGesture(s, string.Empty);
            _storage.SetPhysicalKey(s, string.Empty);
            AppSettingsStore.Save();
        }

        /// <summary>
        /// What an unregistered chord says to the user. Known reasons are
        /// localised; everything else is handed over as it stands.
        /// </summary>
        public static string Describe(HotkeyRegistration result)
        {
            if (result.Ok)
            {
                return string.Empty;
            }
            // A reason reads "code" or "code:detail", split at the first colon. For example,
            // "HotkeyBelegt:X" gives code "HotkeyBelegt" and detail "X". Without a colon, the
            // detail is empty.
            var key = result.Reason;
            var separator = key.IndexOf(':');
            var detail = separator < 0 ? string.Empty : key[(separator + 1)..];
            var code = separator < 0 ? key : key[..separator];
            return code switch
            {
                "HotkeyNichtUnterstuetzt" => Strings.Get("HotkeyNichtUnterstuetzt"),
                "HotkeyTasteNichtGeeignet" => Strings.Get("HotkeyTasteNichtGeeignet"),
                "HotkeyKeinEventTarget" => Strings.Get("HotkeyKeinEventTarget"),
                "HotkeyBelegt" => Strings.Format("HotkeyBelegt", detail),
                "HotkeyHandlerFehlgeschlagen" => Strings.Format("HotkeyHandlerFehlgeschlagen", detail),
                _ => key
            };
        }
    }
}
