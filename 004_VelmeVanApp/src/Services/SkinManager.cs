/*
 * Lists the available skins and swaps the active one in the application's resources. Apply
 * resolves an id to a catalogue entry and looks up a resource dictionary already registered under
 * "Skin." plus that id. It then replaces the previously merged skin dictionary with that one and
 * pushes the skin's SkinAccentColor into the Fluent theme. The merged dictionary is remembered in
 * one static field, so the only merged dictionary this class removes is the one it added.
 * FollowThemeVariant repeats the accent step whenever the theme variant changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace VelmeVan.App.Services;

public sealed record SkinInfo(string Id, string Name, string Description, Uri Source, string? FixedAppearance = null)
{
    /// <summary>
    /// Id, Source and FixedAppearance are redeclared as get-only properties set from the
    /// parameters, so unlike Name and Description they have no init accessor.
    /// </summary>
    public string Id { get; } = Id;
    public Uri Source { get; } = Source;
    public string? FixedAppearance { get; } = FixedAppearance;
}

/// <summary>
/// Austauschbare Oberflächenhaut. Eine Haut ist ein Wörterbuch aus Steuerelement-
/// und Katalogvorgaben, die das Programm überall sonst nur nachschlägt.
/// </summary>
public static class SkinManager
{
    public static IReadOnlyList<SkinInfo> Catalogue { get; } = new SkinInfo[]
    {
        new("glass", "Glas", "Dunkles Glas auf feinem Raster - Standard",
            new Uri("avares://VelmeVan.App/Skins/GlassSkin.axaml"), FixedAppearance: "dark"),
        new("signal", "Signal", "Schwarz-rot mit Netzstruktur, nah an provider.example",
            new Uri("avares://VelmeVan.App/Skins/SignalSkin.axaml"), FixedAppearance: "dark"),
        new("systemhaus", "Systemhaus", "Technisch, Raster und rote Kante",
            new Uri("avares://VelmeVan.App/Skins/SystemhausSkin.axaml"), FixedAppearance: "dark"),
        new("win2000", "Windows Classic", "Grau, kantig, 3D - wie Windows 2000",
            new Uri("avares://VelmeVan.App/Skins/WindowsClassicSkin.axaml"), FixedAppearance: "light"),
        new("win11", "Windows", "Hell und gerundet - wie Windows 11",
            new Uri("avares://VelmeVan.App/Skins/WindowsSkin.axaml")),
    };

    /// <summary>
    /// A null or unknown id falls back to the "glass" entry.
    /// </summary>
    public static SkinInfo Resolve(string? id)
        => Catalogue.FirstOrDefault(s => s.Id == id) ?? Catalogue.First(s => s.Id == "glass");

    /// <summary>
    /// For example, "signal" becomes the resource key "Skin.signal".
    /// </summary>
    public static string ResourceKeyFor(string id) => "Skin." + id;

    private static IResourceProvider? _applied;

    /// <summary>
    /// Hängt die gewählte Haut in die Anwendungsressourcen ein und ersetzt
    /// die zuvor eingehängte.
    /// </summary>
    public static void Apply(string? id)
    {
        var app = global::Avalonia.Application.Current;
        if (app is null) return;

        var skin = Resolve(id);
        // If no resource with that key exists, or it is not a resource provider, Apply returns and
        // the current skin stays merged.
        if (!app.Resources.TryGetResource(ResourceKeyFor(skin.Id), null, out var loaded)
            || loaded is not IResourceProvider provider) return;

        // The old dictionary is removed before the new one is added, so at most one skin applied
        // here is merged at a time.
        if (_applied is not null) app.Resources.MergedDictionaries.Remove(_applied);
        app.Resources.MergedDictionaries.Add(provider);
        _applied = provider;
        ApplyAccentColour(app);
    }

    private static void ApplyAccentColour(Application app)
    {
        // The value must be a Color rather than a brush and is looked up for the current theme
        // variant; if it is missing, the accent stays as it was.
        if (!app.TryGetResource("SkinAccentColor", app.ActualThemeVariant, out var value)
            || value is not global::Avalonia.Media.Color colour) return;
        var theme = app.Styles.OfType<FluentAvalonia.Styling.FluentAvaloniaTheme>().FirstOrDefault();
        if (theme is not null) theme.CustomAccentColor = colour;
    }

    /// <summary>
    /// Zieht die Akzentfarbe nach, wenn die Themenart wechselt.
    /// </summary>
    public static void FollowThemeVariant(Application app)
    {
        // Each call adds another handler, so calling it twice runs the update twice per change.
        app.ActualThemeVariantChanged += (_, _) => ApplyAccentColour(app);
    }

    /// <summary>
    /// Alle Namen, die jede Haut eintragen muss.
    /// </summary>
    public static readonly string[] RequiredKeys =
    [
        "ControlCornerRadius", "SkinControlCornerRadius", "SkinBackgroundBrush", "SkinDecorTemplate",
        "SkinCardBackgroundBrush", "SkinCardBorderBrush", "SkinCardCornerRadius",
        "SkinCardRuleThickness", "SkinCardRuleBrush", "SkinCardOverlayTemplate",
        "SkinBannerBrush", "SkinBannerRuleBrush", "SkinGlyphBoxBrush", "SkinGlyphBrush",
        "SkinBadgeBrush", "SkinWarningBrush", "SkinSuccessBrush", "SkinTextBrush",
        "SkinSubtleTextBrush", "SkinBannerTextBrush", "SkinBannerSubtleTextBrush",
        "SkinAccentBrush", "SkinAccentForegroundBrush", "SkinSecondaryButtonBrush",
        "SkinSecondaryButtonBorderBrush", "SkinAccentColor", "SkinButtonSheenBrush",
        "SkinButtonTopLightBrush", "SkinButtonRimBrush", "SkinCheckBoxOffBrush",
        "SkinCheckBoxOnBrush", "SkinCheckBoxRimBrush", "SkinCheckBoxSheenBrush",
        "SkinPaneBrush", "SkinFlyoutBrush", "SkinFlyoutSubtleTextBrush",
        "SkinFlyoutPlaceholderBrush", "SkinFlyoutChipBrush", "SkinAccentButtonBrush",
    ];
}
