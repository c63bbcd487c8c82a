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
}
