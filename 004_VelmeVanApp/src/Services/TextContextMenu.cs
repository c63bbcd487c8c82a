using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Styling;

namespace VelmeVan.App.Services;

/// <summary>
/// The context menu shared by every editable and copyable text surface in the
/// app.
///
/// One flyout per kind of surface, built once and shared: what a menu item
/// acts on is the flyout's current target, so handing it to many controls
/// allocates one flyout rather than one per text box in the app.
///
/// Shortcut display uses the platform hotkey configuration rather than a
/// hard-coded chord.
/// </summary>
public static class TextContextMenu
{
    /// <summary>
    /// Editable surfaces: cut, copy, paste, select all.
    /// </summary>
    public static IReadOnlyList<TextMenuAction> Editing { get; } =
        [
            TextMenuAction.Cut,
            TextMenuAction.Copy,
            TextMenuAction.Paste,
            TextMenuAction.SelectAll
        ];

    /// <summary>Read-only surfaces: there is nothing to cut or paste over.</summary>
    public static IReadOnlyList<TextMenuAction> ReadOnly { get; } =
        [
            TextMenuAction.Copy,
            TextMenuAction.SelectAll
        ];

    /// <summary>The Localisation key the item shows.</summary>
    public static string LabelKey(TextMenuAction action) => action switch
    {
        TextMenuAction.Cut => "Ausschneiden",
        TextMenuAction.Copy => "Kopieren",
        TextMenuAction.Paste => "Einfugen",
        _ => "AllesAuswahlen"
    };

    /// <summary>
    /// Installs one shared context-menu flyout for editable text boxes and one
    /// for selectable text blocks, built once.
    /// </summary>
    public static void Install(Avalonia.Application app)
    {
        var hotkeys = app.PlatformSettings?.HotkeyConfiguration;
        app.Styles.Add(StyleFor<TextBox>(BuildForTextBox(hotkeys)));
        app.Styles.Add(StyleFor<SelectableTextBlock>(BuildForSelectableText(hotkeys)));
    }

    /// <summary>
    /// Attaches the flyout to every control of <typeparamref name="T"/> that is
    /// not disabled. A disabled control accepts no focus, so a menu on it could
    /// not be used.
    /// </summary>
    private static Style StyleFor<T>(MenuFlyout flyout) where T : Control
    {
        // Matches only while the control is enabled; a control that becomes disabled loses the
        // menu.
        var style = new Style(x => x
            .Is<T>()
            .Not(y => y.Class(":disabled")));
        // Every matching control gets the same flyout instance, so the handlers must always read
        // Target rather than capture a control.
        style.Setters.Add(
            new Setter(Control.ContextFlyoutProperty, flyout));
        return style;
    }

    private static MenuFlyout BuildForTextBox(PlatformHotkeyConfiguration? hotkeys)
    {
        var flyout = new MenuFlyout();
        // Items are added in the order of Editing; Enable relies on that index order.
        foreach (var action in Editing)
        {
            var item = Entry(action, hotkeys);
            item.Click += (_, _) =>
            {
                // The flyout is shared, so what it acts on is wherever it is
                // open right now, not wherever it was first shown.
                if (flyout.Target is not TextBox box)
                {
                    return;
                }
                switch (action)
                {
                    case TextMenuAction.Cut:
                        box.Cut();
                        break;
                    case TextMenuAction.Copy:
                        box.Copy();
                        break;
                    case TextMenuAction.Paste:
                        box.Paste();
                        break;
                    default:
                        box.SelectAll();
                        break;
                }
            };
            flyout.Items.Add(item);
        }

        // Enabled by what the box can actually do now. Select All needs text.
        flyout.Opening += (_, _) =>
        {
            if (flyout.Target is not TextBox box)
            {
                return;
            }
            // This is re-evaluated at each opening, so the state follows the current selection and
            // clipboard rather than a state fixed at build time.
            Enable(flyout, Editing, action => action switch
            {
                TextMenuAction.Cut => box.CanCut,
                TextMenuAction.Copy => box.CanCopy,
                TextMenuAction.Paste => box.CanPaste,
                _ => !string.IsNullOrEmpty(box.Text)
            });
        };
        return flyout;
    }

    private static MenuFlyout BuildForSelectableText(PlatformHotkeyConfiguration? hotkeys)
    {
        var flyout = new MenuFlyout();
        foreach (var action in ReadOnly)
        {
            var item = Entry(action, hotkeys);
            item.Click += (_, _) =>
            {
                if (flyout.Target is not SelectableTextBlock text)
                {
                    return;
                }
                if (action == TextMenuAction.Copy)
                {
                    text.Copy();
                }
                else
                {
                    text.SelectAll();
                }
            };
            flyout.Items.Add(item);
        }

        // Copy needs an actual selection; Select All needs any text at all.
        flyout.Opening += (_, _) =>
        {
            if (flyout.Target is not SelectableTextBlock text)
            {
                return;
            }
            // Indexes line up with ReadOnly, the list used to build the items above.
            Enable(flyout, ReadOnly, action => action == TextMenuAction.Copy
                ? text.CanCopy
                : !string.IsNullOrEmpty(text.Text));
        };
        return flyout;
    }

    /// <summary>
    /// Labels are fixed at Install time, so a later language switch does not relabel these menus.
    /// </summary>
    private static MenuItem Entry(
        TextMenuAction action, PlatformHotkeyConfiguration? hotkeys) =>
        new()
        {
            // The label resolves through the active language when the flyout is built.
            Header = Localisation.Strings.Get(LabelKey(action)),
            InputGesture = Gesture(action, hotkeys)
        };

    private static void Enable(
        MenuFlyout flyout, IReadOnlyList<TextMenuAction> actions, Func<TextMenuAction, bool> canRun)
    {
        // Bounded by both counts, so a mismatch between the list and the items skips the extras
        // rather than throwing.
        for (var i = 0; i < actions.Count && i < flyout.Items.Count; i++)
        {
            if (flyout.Items[i] is MenuItem item)
            {
                item.IsEnabled = canRun(actions[i]);
            }
        }
    }

    /// <summary>
    /// The first of the platform's gestures for the action, or null when there
    /// is none.
    /// </summary>
    private static KeyGesture? Gesture(
        TextMenuAction action, PlatformHotkeyConfiguration? hotkeys)
    {
        var gestures = action switch
        {
            TextMenuAction.Cut => hotkeys?.Cut,
            TextMenuAction.Copy => hotkeys?.Copy,
            TextMenuAction.Paste => hotkeys?.Paste,
            _ => hotkeys?.SelectAll
        };
        // Null hotkeys, for example when PlatformSettings is missing, give a null gesture, so the
        // item shows no shortcut.
        return gestures?.FirstOrDefault();
    }
}
