using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace VelmeVan.App.Controls;

/// <summary>
/// Selectable read-only password with adjustable per-class colours.
/// A SelectableTextBlock can't hold per-character colour via binding, so this
/// subclass rebuilds Inlines from the <see cref="Password"/> property every time
/// the string / foreground / digit+symbol brushes / colouring flag change: runs are
/// coalesced per class (letter / digit / symbol) so the result is a handful of Run
/// elements, not one per character. Copy (selection) keeps working — the block stays
/// a SelectableTextBlock.
/// IsColorized=false collapses everything into a single run built at
/// TextBlock.Foreground. Digit and symbol brushes fall back to Foreground when unset
/// and can be set per use by binding DigitBrush / SymbolBrush.
/// </summary>
public class ColoredPasswordBlock : SelectableTextBlock
{
    public static readonly StyledProperty<string?> PasswordProperty =
        AvaloniaProperty.Register<ColoredPasswordBlock, string?>(nameof(Password));

    /// <summary>Brush applied to digit runs. Null → Foreground.</summary>
    public static readonly StyledProperty<IBrush?> DigitBrushProperty =
        AvaloniaProperty.Register<ColoredPasswordBlock, IBrush?>(nameof(DigitBrush));

    /// <summary>Brush applied to symbol runs. Null → Foreground.</summary>
    public static readonly StyledProperty<IBrush?> SymbolBrushProperty =
        AvaloniaProperty.Register<ColoredPasswordBlock, IBrush?>(nameof(SymbolBrush));

    /// <summary>False → one run at TextBlock.Foreground (monochrome mode).</summary>
    public static readonly StyledProperty<bool> IsColorizedProperty =
        AvaloniaProperty.Register<ColoredPasswordBlock, bool>(nameof(IsColorized), defaultValue: true);

    static ColoredPasswordBlock()
    {
        // Every input that affects colouring triggers a full rebuild, so Inlines always reflect
        // the current property values.
        PasswordProperty.Changed.AddClassHandler<ColoredPasswordBlock>((c, _) => c.Rebuild());
        DigitBrushProperty.Changed.AddClassHandler<ColoredPasswordBlock>((c, _) => c.Rebuild());
        SymbolBrushProperty.Changed.AddClassHandler<ColoredPasswordBlock>((c, _) => c.Rebuild());
        IsColorizedProperty.Changed.AddClassHandler<ColoredPasswordBlock>((c, _) => c.Rebuild());
        // Foreground is watched too because letter runs, the monochrome run and unset digit or
        // symbol brushes all copy it at build time.
        TextBlock.ForegroundProperty.Changed.AddClassHandler<ColoredPasswordBlock>((c, _) => c.Rebuild());
    }

    /// <summary>The password whose characters get coloured.</summary>
    public string? Password => GetValue(PasswordProperty);

    public IBrush? DigitBrush => GetValue(DigitBrushProperty);

    public IBrush? SymbolBrush => GetValue(SymbolBrushProperty);

    public bool IsColorized => GetValue(IsColorizedProperty);

    private void Rebuild()
    {
        string? password = Password ?? string.Empty;
        // Clearing first keeps old runs from piling up when the password changes.
        Inlines?.Clear();
        if (password.Length == 0)
        {
            // Keep Text and Inlines consistent (Text empty when nothing is shown).
            Text = string.Empty;
            return;
        }

        if (!IsColorized)
        {
            Inlines?.Add(new Run(password) { Foreground = Foreground });
            return;
        }

        int runStart = 0;
        var runKind = KindOf(password[0]);
        // The loop runs one step past the end so the last run is flushed; the Letter kind used
        // there is only a placeholder and never emitted.
        for (int i = 1; i <= password.Length; i++)
        {
            PasswordCharKind kind = i < password.Length ? KindOf(password[i]) : PasswordCharKind.Letter;
            // A run closes on a change of kind, so "ab12!" yields three runs: "ab", "12" and "!".
            if (i >= password.Length || kind != runKind)
            {
                Inlines?.Add(new Run(password.Substring(runStart, i - runStart)) { Foreground = BrushFor(runKind) });
                runStart = i;
                runKind = kind;
            }
        }
    }

    /// <summary>
    /// Letters always use Foreground; digits and symbols use their own brush when set.
    /// </summary>
    private IBrush? BrushFor(PasswordCharKind kind) => kind switch
    {
        PasswordCharKind.Digit => DigitBrush ?? Foreground,
        PasswordCharKind.Symbol => SymbolBrush ?? Foreground,
        _ => Foreground,
    };

    /// <summary>
    /// Classifies one character for the password colouring: digit, letter, or
    /// symbol (any other non-letter).
    /// </summary>
    public static PasswordCharKind KindOf(char c)
    {
        // Digits are checked before letters; anything that is neither, including spaces and
        // non-Latin punctuation, counts as a symbol.
        if (char.IsDigit(c))
        {
            return PasswordCharKind.Digit;
        }

        if (char.IsLetter(c))
        {
            return PasswordCharKind.Letter;
        }

        return PasswordCharKind.Symbol;
    }
}
