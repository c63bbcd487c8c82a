using System.Collections.Generic;
using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>Which vault shortcut a key press stands for, given the entry it would act on. Pulled out of the
/// window code-behind so that the mapping and the guards around it are testable.</summary>
public static class VaultShortcuts
{
    /// <param name="bindings">The shortcut set, in effect — built-in defaults overlaid with the user's choices.</param>
    public static VaultShortcut Resolve(
        Key key,
        KeyModifiers modifiers,
        IReadOnlyDictionary<VaultShortcut, KeyGesture> bindings,
        bool hasSelectedEntry,
        bool isTextInputFocused)
    {
        VaultShortcut resolved = VaultShortcut.None;
        // The first shortcut in Editable order whose gesture matches wins when two share a
        // gesture.
        foreach (VaultShortcut shortcut in ShortcutBindings.Editable)
        {
            if (bindings.TryGetValue(shortcut, out KeyGesture? gesture) &&
                gesture.Key == key && gesture.KeyModifiers == modifiers)
            {
                resolved = shortcut;
                break;
            }
        }

        // Shortcuts not listed below still fire with no selection or while a text field has focus.
        return resolved switch
        {
            // Entry-targeted shortcuts must not fire while the user is editing a field.
            VaultShortcut.DuplicateEntry or VaultShortcut.CopyUserName or VaultShortcut.CopyPassword
                or VaultShortcut.CopyTotp or VaultShortcut.OpenUrl or VaultShortcut.AutoType
                or VaultShortcut.AutoTypePasswordOnly or VaultShortcut.EditEntry or VaultShortcut.RevealInVault
                when !hasSelectedEntry || isTextInputFocused => VaultShortcut.None,
            _ => resolved,
        };
    }
}
