using Avalonia.Input;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>One editable shortcut row in settings.</summary>
public sealed partial class ShortcutRowViewModel : ViewModelBase
{
    /// <summary>True while a chord is being recorded — the button shows the
    /// recording prompt until something lands.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonText))]
    private bool _isRecording;

    /// <summary>The platform-formatted chord — or, while recording, what has been
    /// pressed so far.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonText))]
    private string _display = string.Empty;

    public VaultShortcut Action { get; }

    public string Label { get; }

    public KeyGesture Gesture { get; private set; }

    /// <summary>What the button reads — the chord, or the recording prompt.</summary>
    public string ButtonText => IsRecording ? Strings.Get("TasteDrucken") : Display;

    /// <summary>True while the binding is the default.</summary>
    [ObservableProperty]
    private bool _isDefault;

    public ShortcutRowViewModel(VaultShortcut action, KeyGesture gesture, bool isMacOS)
    {
        // The initial state is written to the backing fields directly, so no change notifications
        // fire before the view binds.
        Action = action;
        Label = ShortcutBindings.Label(action);
        Gesture = gesture;
        _display = ShortcutBindings.Display(gesture, isMacOS);
        _isDefault = ShortcutBindings.Equal(gesture, ShortcutBindings.Default(action, isMacOS));
    }

    /// <summary>
    /// Rebinding refreshes Display and IsDefault together, so the button text and the default
    /// marker never lag behind the new gesture.
    /// </summary>
    public void Set(KeyGesture gesture, bool isMacOS)
    {
        Gesture = gesture;
        Display = ShortcutBindings.Display(gesture, isMacOS);
        // Compared against the default for the current platform, so the same gesture can count as
        // default on one OS and not on another.
        IsDefault = ShortcutBindings.Equal(gesture, ShortcutBindings.Default(Action, isMacOS));
    }
}
