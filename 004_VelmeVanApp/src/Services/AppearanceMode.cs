using Avalonia.Styling;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// Light/dark appearance resolution, independent of Avalonia's runtime: the
/// user's choice is one of the supported ids, and "auto" maps to Avalonia's
/// Default theme variant, which follows the OS.
/// </summary>
public static class AppearanceMode
{
    /// <summary>
    /// The supported ids in display order. Stored settings may carry other
    /// ids; those resolve to "auto" rather than failing to start.
    /// </summary>
    public static readonly string[] Supported = { "auto", "light", "dark" };

    public static bool IsSupported(string id)
    {
        // Matching is ordinal and case-sensitive, so "Dark" is not supported and resolves to
        // "auto".
        return id is not null && Array.IndexOf(Supported, id) >= 0;
    }

    public static string Resolve(string id)
    {
        return IsSupported(id) ? id : "auto";
    }

    /// <summary>
    /// What actually renders: a skin that renders one fixed appearance
    /// (<see cref="SkinManager.SkinDefinition.FixedAppearance"/>) wins over the
    /// user's preference; otherwise the user's choice stands. The preference
    /// itself is left untouched - the dropdown keeps showing what was chosen,
    /// and switching to a skin without a fixed appearance restores it.
    /// </summary>
    public static string Effective(string skinId, string appearanceId)
    {
        // A skin's fixed appearance is not passed through Resolve, so it is used as the skin gives
        // it.
        return SkinManager.Resolve(skinId).FixedAppearance
            ?? Resolve(appearanceId);
    }

    /// <summary>
    /// Avalonia theme variant: "auto" pins nothing (Default, which on
    /// macOS follows the OS appearance), light/dark pin that theme.
    /// </summary>
    public static ThemeVariant Variant(string id)
    {
        return Resolve(id) switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    public static string DisplayName(string id)
    {
        // Unknown ids show the "auto" name, matching how Resolve treats them.
        return id switch
        {
            "light" => Strings.Get("ErscheinungsbildHell"),
            "dark" => Strings.Get("ErscheinungsbildDunkel"),
            _ => Strings.Get("ErscheinungsbildAutomatisch"),
        };
    }
}

/// <summary>
/// One row of the Settings appearance picker.
/// </summary>
public sealed record AppearanceChoice(string Id, string Name)
{
    /// <summary>
    /// Id has only a getter, so a `with` expression cannot change it.
    /// </summary>
    public string Id { get; } = Id;

    /// <summary>
    /// The selectable appearances in display order; the single place any
    /// appearance dialogue enumerates them.
    /// </summary>
    public static readonly IReadOnlyList<AppearanceChoice> All =
        AppearanceMode.Supported
            .Select(id => new AppearanceChoice(id, AppearanceMode.DisplayName(id)))
            .ToList();

    /// <summary>
    /// The choice for an appearance id, falling back to "auto" for unknown
    /// ids - mirroring <see cref="AppearanceMode.Resolve"/>.
    /// </summary>
    public static AppearanceChoice For(string id)
    {
        // An unknown id returns the first entry, which is "auto" because Supported lists it first.
        return All.FirstOrDefault(c => c.Id == id) ?? All[0];
    }
}
