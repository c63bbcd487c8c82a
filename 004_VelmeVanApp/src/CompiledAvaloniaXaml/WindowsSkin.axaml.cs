/*
 * Builds the light and dark skin resources for an Avalonia resource dictionary.
 * PopulateWindowsSkin fills a caller-supplied dictionary with a light and a dark theme dictionary,
 * each holding the same 33 keys. Each key is registered with a deferred factory taken from
 * XamlClosure_6, so no value is built until that key is first looked up. The same method also adds
 * a few fixed values that do not change with the theme. BuildWindowsSkin is the entry point that
 * starts from a new, empty dictionary.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
namespace CompiledAvaloniaXaml
{
    public partial class oq
    {
        /// <summary>
        /// Adds entries with Add, so the target dictionary must not already hold these keys or
        /// theme variants.
        /// </summary>
        public static void PopulateWindowsSkin(IServiceProvider services, ResourceDictionary skin)
        {
            // Wraps each builder so that when the resource is resolved, it receives the services
            // passed to PopulateWindowsSkin. The provider handed in by AddDeferred is discarded.
            void Defer(ResourceDictionary target, string key, Func<IServiceProvider, object> build)
            {
                // The factory runs on first lookup of the key, not here.
                target.AddDeferred(key, _ => build(services));
            }

            // Avalonia picks a value from this dictionary only while the Light theme variant is
            // active.
            ResourceDictionary light = new ResourceDictionary();
            ((IThemeVariantProvider)light).Key = ThemeVariant.Light;
            // The light and dark blocks register identical key names in the same order. Only the
            // builder differs, so a lookup gets the same key in either theme. A key added to one
            // block and not the other would resolve only under that one theme.
            Defer(light, "SkinBackgroundBrush", XamlClosure_6.Build_1);
            Defer(light, "SkinDecorTemplate", XamlClosure_6.Build_2);
            Defer(light, "SkinCardBackgroundBrush", XamlClosure_6.Build_4);
            Defer(light, "SkinCardBorderBrush", XamlClosure_6.Build_5);
            Defer(light, "SkinCardRuleBrush", XamlClosure_6.Build_6);
            Defer(light, "SkinBannerBrush", XamlClosure_6.Build_7);
            Defer(light, "SkinBannerRuleBrush", XamlClosure_6.Build_8);
            Defer(light, "SkinGlyphBoxBrush", XamlClosure_6.Build_9);
            Defer(light, "SkinGlyphBrush", XamlClosure_6.Build_10);
            Defer(light, "SkinBadgeBrush", XamlClosure_6.Build_11);
            Defer(light, "SkinSuccessBrush", XamlClosure_6.Build_12);
            Defer(light, "SkinWarningBrush", XamlClosure_6.Build_13);
            Defer(light, "SkinTextBrush", XamlClosure_6.Build_14);
            Defer(light, "SkinSubtleTextBrush", XamlClosure_6.Build_15);
            Defer(light, "SkinBannerTextBrush", XamlClosure_6.Build_16);
            Defer(light, "SkinBannerSubtleTextBrush", XamlClosure_6.Build_17);
            Defer(light, "SkinAccentBrush", XamlClosure_6.Build_18);
            Defer(light, "SkinAccentForegroundBrush", XamlClosure_6.Build_19);
            Defer(light, "SkinSecondaryButtonBrush", XamlClosure_6.Build_20);
            Defer(light, "SkinSecondaryButtonBorderBrush", XamlClosure_6.Build_21);
            Defer(light, "SkinButtonSheenBrush", XamlClosure_6.Build_22);
            Defer(light, "SkinButtonTopLightBrush", XamlClosure_6.Build_23);
            Defer(light, "SkinButtonRimBrush", XamlClosure_6.Build_24);
            Defer(light, "SkinCheckBoxOffBrush", XamlClosure_6.Build_25);
            Defer(light, "SkinCheckBoxOnBrush", XamlClosure_6.Build_26);
            Defer(light, "SkinCheckBoxRimBrush", XamlClosure_6.Build_27);
            Defer(light, "SkinCheckBoxSheenBrush", XamlClosure_6.Build_28);
            Defer(light, "SkinPaneBrush", XamlClosure_6.Build_29);
            Defer(light, "SkinFlyoutBrush", XamlClosure_6.Build_30);
            Defer(light, "SkinFlyoutSubtleTextBrush", XamlClosure_6.Build_31);
            Defer(light, "SkinFlyoutPlaceholderBrush", XamlClosure_6.Build_32);
            Defer(light, "SkinFlyoutChipBrush", XamlClosure_6.Build_33);
            Defer(light, "SkinAccentButtonBrush", XamlClosure_6.Build_34);
            // The Key is assigned before the dictionary is attached, so the variant is set by the
            // time it is added.
            skin.ThemeDictionaries.Add(ThemeVariant.Light, light);

            // This dictionary mirrors the light one and is used while the Dark theme variant is
            // active.
            ResourceDictionary dark = new ResourceDictionary();
            ((IThemeVariantProvider)dark).Key = ThemeVariant.Dark;
            Defer(dark, "SkinBackgroundBrush", XamlClosure_6.Build_35);
            Defer(dark, "SkinDecorTemplate", XamlClosure_6.Build_36);
            Defer(dark, "SkinCardBackgroundBrush", XamlClosure_6.Build_38);
            Defer(dark, "SkinCardBorderBrush", XamlClosure_6.Build_39);
            Defer(dark, "SkinCardRuleBrush", XamlClosure_6.Build_40);
            Defer(dark, "SkinBannerBrush", XamlClosure_6.Build_41);
            Defer(dark, "SkinBannerRuleBrush", XamlClosure_6.Build_42);
            Defer(dark, "SkinGlyphBoxBrush", XamlClosure_6.Build_43);
            Defer(dark, "SkinGlyphBrush", XamlClosure_6.Build_44);
            Defer(dark, "SkinBadgeBrush", XamlClosure_6.Build_45);
            Defer(dark, "SkinSuccessBrush", XamlClosure_6.Build_46);
            Defer(dark, "SkinWarningBrush", XamlClosure_6.Build_47);
            Defer(dark, "SkinTextBrush", XamlClosure_6.Build_48);
            Defer(dark, "SkinSubtleTextBrush", XamlClosure_6.Build_49);
            Defer(dark, "SkinBannerTextBrush", XamlClosure_6.Build_50);
            Defer(dark, "SkinBannerSubtleTextBrush", XamlClosure_6.Build_51);
            Defer(dark, "SkinAccentBrush", XamlClosure_6.Build_52);
            Defer(dark, "SkinAccentForegroundBrush", XamlClosure_6.Build_53);
            Defer(dark, "SkinSecondaryButtonBrush", XamlClosure_6.Build_54);
            Defer(dark, "SkinSecondaryButtonBorderBrush", XamlClosure_6.Build_55);
            Defer(dark, "SkinButtonSheenBrush", XamlClosure_6.Build_56);
            Defer(dark, "SkinButtonTopLightBrush", XamlClosure_6.Build_57);
            Defer(dark, "SkinButtonRimBrush", XamlClosure_6.Build_58);
            Defer(dark, "SkinCheckBoxOffBrush", XamlClosure_6.Build_59);
            Defer(dark, "SkinCheckBoxOnBrush", XamlClosure_6.Build_60);
            Defer(dark, "SkinCheckBoxRimBrush", XamlClosure_6.Build_61);
            Defer(dark, "SkinCheckBoxSheenBrush", XamlClosure_6.Build_62);
            Defer(dark, "SkinPaneBrush", XamlClosure_6.Build_63);
            Defer(dark, "SkinFlyoutBrush", XamlClosure_6.Build_64);
            Defer(dark, "SkinFlyoutSubtleTextBrush", XamlClosure_6.Build_65);
            Defer(dark, "SkinFlyoutPlaceholderBrush", XamlClosure_6.Build_66);
            Defer(dark, "SkinFlyoutChipBrush", XamlClosure_6.Build_67);
            Defer(dark, "SkinAccentButtonBrush", XamlClosure_6.Build_68);
            skin.ThemeDictionaries.Add(ThemeVariant.Dark, dark);

            // The entries from here on sit directly in the skin, outside the theme dictionaries,
            // so they resolve the same in light and dark. Both corner-radius keys get 4 on every
            // corner, while cards get 8.
            skin.Add("ControlCornerRadius", new CornerRadius(4, 4, 4, 4));
            skin.Add("SkinControlCornerRadius", new CornerRadius(4, 4, 4, 4));
            skin.Add("SkinCardCornerRadius", new CornerRadius(8, 8, 8, 8));
            // A zero thickness on all four sides, so any element using this key draws no rule by
            // default.
            skin.Add("SkinCardRuleThickness", new Thickness(0, 0, 0, 0));
            // Packed as ARGB: the leading 0xFF is the alpha byte, so the colour is fully opaque.
            skin.Add("SkinAccentColor", Color.FromUInt32(0xFF0067C0));
            // The card overlay template is deferred like the themed entries, but it is shared by
            // both variants.
            Defer(skin, "SkinCardOverlayTemplate", XamlClosure_6.Build_69);
        }
        /// <summary>
        /// Returns a new dictionary that has already been populated, so each call yields an
        /// independent set of resources built with the given services.
        /// </summary>
        public static ResourceDictionary BuildWindowsSkin(IServiceProvider services)
        {
            ResourceDictionary skin = new ResourceDictionary();
            PopulateWindowsSkin(services, skin);
            return skin;
        }
    }
}
