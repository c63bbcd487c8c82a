namespace VelmeVan.App.Services;

/// <summary>
/// One button on an existing app dialog, decided from which captions are set.
///
/// The three captions are the whole dialog API: most callers set only a close
/// caption, and what it does next depends on which of the other two they left
/// out. That lay-out is decided here and nowhere else.
/// </summary>
/// <param name="Text">
/// Its caption. A destructive action spells out its outcome rather than
/// repeating "Yes"/"No".
/// </param>
/// <param name="Result">What the dialog reports as its result when it is chosen.</param>
/// <param name="IsAccent">The button drawn in the accent treatment.</param>
/// <param name="IsDefault">Activated by the Return key.</param>
/// <param name="IsCancel">Activated by the Escape key.</param>
public readonly record struct AppDialogButton(
    string? Text,
    AppDialogResult Result,
    bool IsAccent,
    bool IsDefault,
    bool IsCancel);

/// <summary>
/// Decides the buttons of an <see cref="AppDialog"/> from the captions it sets.
///
/// Pulled out of the window so the lay-out is a pure function: what a caution
/// carries (Return, Escape, accent) is worth a test of its own.
/// </summary>
public static class AppDialogButtons
{
    /// <param name="closeText">The close caption; null or empty when unset.</param>
    /// <param name="secondaryText">The secondary caption; null or empty when unset.</param>
    /// <param name="primaryText">The primary caption; null or empty when unset.</param>
    public static IReadOnlyList<AppDialogButton> Lay(
        string? closeText,
        string? secondaryText,
        string? primaryText)
    {
        // Empty captions count as absent, so "" and null lay out the same buttons.
        var hasPrimary = !string.IsNullOrEmpty(primaryText);
        var hasSecondary = !string.IsNullOrEmpty(secondaryText);
        var hasClose = !string.IsNullOrEmpty(closeText);

        // A close caption with nothing beside it carries the accent: it is a
        // confirmation answering for itself. Next to a secondary caption it
        // stays plain.
        var closeIsPrimary = hasClose && !hasPrimary && !hasSecondary;
        // Without a primary caption the close button answers Return as well as
        // Escape, so such a dialog needs nothing but a keyboard.
        var closeIsSole = !hasPrimary;

        // Buttons are added close, secondary, primary, so the primary ends up last; at most three.
        var buttons = new List<AppDialogButton>(3);

        if (hasClose)
        {
            // The close button always answers Escape and reports None.
            buttons.Add(new AppDialogButton(
                closeText, AppDialogResult.None, closeIsPrimary, closeIsSole, true));
        }

        if (hasSecondary)
        {
            buttons.Add(new AppDialogButton(
                secondaryText, AppDialogResult.Secondary, false, false, false));
        }

        if (hasPrimary)
        {
            // The primary always takes accent and Return, so when present it is the only default
            // button.
            buttons.Add(new AppDialogButton(
                primaryText, AppDialogResult.Primary, true, true, false));
        }

        // With no captions set the list is empty.
        return buttons;
    }
}
