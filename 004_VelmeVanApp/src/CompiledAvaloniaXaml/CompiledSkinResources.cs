/*
 * Builds a skin's brushes and control templates through static factory methods. Each method takes
 * an IServiceProvider and returns a newly created object typed as object. Most of them return a
 * SolidColorBrush made from one packed 32-bit color. Two return a LinearGradientBrush whose stops
 * are placed along relative coordinates. The two template factories wrap a panel factory in a
 * FuncControlTemplate<ContentControl>, so the panel is built each time the template is applied,
 * not once when the template is created.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace CompiledAvaloniaXaml;

public partial class CompiledSkinResources
{
    private partial class SkinBrushBuilders
    {
        /// <summary>
        /// Every call allocates a new brush, so two callers never share an instance unless the
        /// caller caches the result and hands the same one out.
        /// </summary>
        public static object CreateDarkSlateBrush(IServiceProvider ctx)
        {
            // Color.FromUInt32 reads the value as AARRGGBB, with the alpha channel in the most
            // significant byte.
            return new SolidColorBrush { Color = Color.FromUInt32(4279836193u) };
        }

        public static object CreateSlateBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4280955188u) };
        }

        public static object CreateLightGrayBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4293068308u) };
        }

        public static object CreateContentControlTemplate(IServiceProvider ctx)
        {
            // The lambda ignores both the templated control and the name scope it is given. It
            // calls CreateTemplatePanel with the ctx captured here, so each control the template
            // is applied to gets its own new Panel. Sharing one panel would fail, because a
            // control can have only one visual parent.
            return new FuncControlTemplate<ContentControl>((_, _) => (Control)CreateTemplatePanel(ctx));
        }

        public static object CreateTemplatePanel(IServiceProvider ctx)
        {
            // The panel has no children or properties set. It exists only as the template's empty
            // root.
            var panel = new Panel();
            ((ISupportInitialize)panel).BeginInit();
            ((ISupportInitialize)panel).EndInit();
            return panel;
        }

        public static object CreateHorizontalGradientBrush(IServiceProvider ctx)
        {
            // The points use RelativeUnit.Relative, so they are fractions of the painted element's
            // bounds. For a 200 by 100 control, the end point (1,1) resolves to (200,100), so the
            // gradient runs diagonally from the top-left corner to the bottom-right.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
            };
            // The stops are added in increasing offset order, 0, 0.55 and 1. The middle color
            // therefore sits just past halfway along the diagonal.
            brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Color.FromUInt32(4278322955u) });
            brush.GradientStops.Add(new GradientStop { Offset = 0.55, Color = Color.FromUInt32(4279309848u) });
            brush.GradientStops.Add(new GradientStop { Offset = 1, Color = Color.FromUInt32(4280947736u) });
            return brush;
        }

        public static object CreateMistBrush(IServiceProvider ctx)
        {
            // This returns the same packed color as CreateLightGrayBrush, but as a separate
            // instance. Changing one brush's Color leaves the other unchanged.
            return new SolidColorBrush { Color = Color.FromUInt32(4293068308u) };
        }

        public static object CreateDarkSlateBrushAlt(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4279836193u) };
        }

        public static object CreateSilverBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4293068308u) };
        }

        public static object CreateSlateBlueBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4280955188u) };
        }

        public static object CreateLightBlueBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4283356287u) };
        }

        public static object CreatePaleBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4294091276u) };
        }

        public static object CreateWhiteBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4294967295u) };
        }

        public static object CreateSteelBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4288324519u) };
        }

        public static object CreateOpaqueWhiteBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4294967295u) };
        }

        public static object CreateSteelBrushAlt(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4288324519u) };
        }

        public static object CreateLightGrayBrushAlt(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4293068308u) };
        }

        public static object CreateWhiteOverlayBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4294967295u) };
        }

        public static object CreateMutedBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4280428587u) };
        }

        public static object CreateAmberBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4281613376u) };
        }

        public static object CreateTransparentBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0u) };
        }

        public static object CreateTransparentBrushAlt(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0u) };
        }

        public static object CreateAmberBrushAlt(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4281613376u) };
        }

        public static object CreateTransparentBrushAlt2(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0u) };
        }

        public static object CreateLightGrayBrushAlt2(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4293068308u) };
        }

        public static object CreateGraphiteBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4283060823u) };
        }

        public static object CreateTransparentBrushAlt3(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0u) };
        }

        public static object CreateOliveBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(3422882059u) };
        }

        public static object CreateForestBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(2819099920u) };
        }

        public static object CreateTealBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(3657433087u) };
        }

        public static object CreateNavyBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(2583691263u) };
        }

        public static object CreateDeepBlueBrush(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(620756991u) };
        }

        public static object CreateVerticalGradientBrush(IServiceProvider ctx)
        {
            // The start and end points share x = 0, so the color changes only from top to bottom.
            // On a control 100 units high, the stops fall at y = 0 and y = 100.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
            };
            brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Color.FromUInt32(4294054946u) });
            brush.GradientStops.Add(new GradientStop { Offset = 1, Color = Color.FromUInt32(4289725456u) });
            return brush;
        }
    }

    private partial class SkinTemplateBuilders
    {
        /// <summary>
        /// This is built the same way as the solid brushes above, from a packed AARRGGBB value, and
        /// returns a new instance on each call.
        /// </summary>
        public static object CreateDarkSlateBrushBase(IServiceProvider ctx)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(4278914833u) };
        }

        public static object CreateSkinTemplate(IServiceProvider ctx)
        {
            // Like CreateContentControlTemplate, this defers building the content until the
            // template is applied. CreateSkinTemplatePanel runs once per application with the
            // captured ctx.
            return new FuncControlTemplate<ContentControl>((_, _) => (Control)CreateSkinTemplatePanel(ctx));
        }
    }
}
