using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>
/// Sichere Eingabe, solange das Textfeld für Kennwörter Fokus hat, und ihr
/// Ende, sobald ein anderes Feld ihn bekommt.
///
/// <para>
/// Sie gilt nur für maskierte Textboxen, also solche mit <c>PasswordChar</c>.
/// </para>
/// </summary>
public static class PasswordSecureInput
{
    private static readonly SecureInputHold Hold =
        new(MacSecureInput.Enable, MacSecureInput.Disable);
    private static TextBox? _box;
    private static Window? _window;

    /// <summary>
    /// Ans laufende Programm zu hängen.
    /// </summary>
    public static void Install()
    {
        InputElement.GotFocusEvent.AddClassHandler<TextBox>(
            (box, _) => Take(box));
        InputElement.LostFocusEvent.AddClassHandler<TextBox>(
            (box, _) =>
            {
                if (ReferenceEquals(box, _box))
                {
                    Drop();
                }
            });
    }

    public static bool IsMasked(char passwordChar) => passwordChar != '\0';

    private static void Take(TextBox box)
    {
        // Any earlier hold ends first, so at most one box holds secure input at a time.
        Drop();

        if (!IsMasked(box.PasswordChar))
        {
            return;
        }

        _box = box;
        // This is null when the box is not hosted in a Window; secure input is then taken at once
        // and no activation events are followed.
        _window = TopLevel.GetTopLevel(box) as Window;

        // If the box leaves the visual tree while focused, no LostFocus may follow, so detaching
        // also ends the hold.
        box.DetachedFromVisualTree += OnDetached;
        if (_window is not null)
        {
            _window.Activated += OnActivated;
            _window.Deactivated += OnDeactivated;
        }

        // A field focused in an inactive window is covered by Activated.
        if (_window?.IsActive ?? true)
        {
            Hold.Acquire();
        }
    }

    private static void Drop()
    {
        if (_box is not null)
        {
            _box.DetachedFromVisualTree -= OnDetached;
        }

        if (_window is not null)
        {
            _window.Activated -= OnActivated;
            _window.Deactivated -= OnDeactivated;
        }

        _box = null;
        _window = null;
        Hold.Release();
    }

    private static void OnActivated(object? sender, EventArgs e)
    {
        // Only a box that is still focused and still masked takes the hold again, because the mask
        // may have been removed in the meantime.
        if (_box is { IsFocused: true, PasswordChar: var mask } && IsMasked(mask))
        {
            Hold.Acquire();
        }
    }

    /// <summary>
    /// Leaving the window releases secure input without forgetting the box, so Activated can take
    /// it again.
    /// </summary>
    private static void OnDeactivated(object? sender, EventArgs e) => Hold.Release();

    private static void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => Drop();
}
