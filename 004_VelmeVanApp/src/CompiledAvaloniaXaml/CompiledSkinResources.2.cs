/*
 * Static builders that make skin resources on demand: solid color brushes, horizontal linear
 * gradient brushes and ControlTemplates for ContentControl. Each builder takes an IServiceProvider
 * and returns a new object on every call. ClassicSkinBuilders and BrushBuilders each have their
 * own CreateContext, which wraps the provider, a namespace-info singleton and a base URI into a
 * context tied to the root ResourceDictionary. Template builders do not build their visual tree
 * straight away; they pass a function pointer to a panel builder into a deferred factory, so each
 * panel is built later, once for each templated control. Panels and their children are set up
 * between BeginInit and EndInit pairs, with each child's pair nested inside its parent's pair.
 * Colors are 32-bit ARGB values handed to Color.FromUInt32.
 */
#pragma warning disable 1591
#pragma warning disable 0105
#pragma warning disable 0169
#pragma warning disable 0414
#pragma warning disable 0618
#pragma warning disable 1573
using global::System;
using global::System.Collections;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Metadata;
using global::VelmeVan.App.Skins;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using FluentIcons.Avalonia;
namespace CompiledAvaloniaXaml
{
    public partial class CompiledSkinResources
    {
        private partial class SkinTemplateBuilders
        {
            /// <summary>
            /// Color.FromUInt32 reads the value as ARGB. For example, 4279573021 is 0xFF151A1D:
            /// alpha 0xFF (fully opaque), red 0x15, green 0x1A, blue 0x1D. The builder returns a
            /// new mutable SolidColorBrush on every call, so two lookups never hand out the same
            /// brush instance.
            /// </summary>
            public static object CreateBrushFF151A1D(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4279573021u)};
            }

            /// <summary>
            /// 4280626224 is 0xFF252C30, an opaque color with red 0x25, green 0x2C and blue 0x30.
            /// </summary>
            public static object CreateBrushFF252C30(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4280626224u)};
            }

            /// <summary>
            /// 4293068308 is 0xFF40614 read as 0xFFE30614, which is opaque. The Second through
            /// Sixth builders below repeat this exact value, but each of them returns its own
            /// brush. Changing the Color of one resource therefore leaves the others unchanged.
            /// </summary>
            public static object CreateBrushFFE30614(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }

            /// <summary>
            /// Returns a ControlTemplate for ContentControl whose Content is a deferred factory,
            /// not a ready control. The method must be unsafe because it takes the address of
            /// CreateContentPanel as a managed function pointer. The factory calls that builder
            /// with the captured context each time the template is built, so every templated
            /// control gets its own fresh Panel and no control shares one.
            /// </summary>
            public unsafe static object CreateContentTemplate(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Markup.Xaml.Templates.ControlTemplate
                {
                    TargetType = typeof(Avalonia.Controls.ContentControl),
                    Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((IntPtr)(delegate* managed<global::System.IServiceProvider, object>)&CreateContentPanel, context)
                };
            }

            /// <summary>
            /// Builds the empty Panel that forms the template's root. The panel is recorded on the
            /// context as IntermediateRoot, the object under construction, before it is
            /// initialized.
            /// </summary>
            public static object CreateContentPanel(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                context.IntermediateRoot = new Avalonia.Controls.Panel
                {
                };
                // BeginInit followed at once by EndInit still completes the initialization cycle,
                // so the panel reports itself initialized before it is returned.
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// A StartPoint of (0,0) and an EndPoint of (1,0) in relative units run the gradient
            /// left to right across whatever bounds it paints, with no change from top to bottom.
            /// The stops sit at 0, 0.8 and 1. The first two colors blend across the left 80% of the
            /// width, and the shift to the third color is packed into the last 20%. On an element
            /// 200 pixels wide, the middle stop lands at x = 160.
            /// </summary>
            public static object CreateHorizontalGradientBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                var brush = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0d,0d,RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1d,0d,RelativeUnit.Relative)
                };
                // The cast to AvaloniaList gives access to Add. The stops are added in rising
                // offset order.
                var gradient = brush;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Media.GradientStop>)gradient.GradientStops).Add(new Avalonia.Media.GradientStop{Offset = 0d, Color = Avalonia.Media.Color.FromUInt32(4278914833u)});
                ((Avalonia.Collections.AvaloniaList<Avalonia.Media.GradientStop>)gradient.GradientStops).Add(new Avalonia.Media.GradientStop{Offset = 0.8d, Color = Avalonia.Media.Color.FromUInt32(4279507485u)});
                ((Avalonia.Collections.AvaloniaList<Avalonia.Media.GradientStop>)gradient.GradientStops).Add(new Avalonia.Media.GradientStop{Offset = 1d, Color = Avalonia.Media.Color.FromUInt32(4281993744u)});
                return brush;
            }

            /// <summary>
            /// This repeats the value of CreateBrushFFE30614 as a separate resource, with its own
            /// brush instance.
            /// </summary>
            public static object CreateBrushFFE30614Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }

            /// <summary>
            /// This repeats the opaque 0xFF151A1D of CreateBrushFF151A1D as a separate, independent
            /// brush.
            /// </summary>
            public static object CreateBrushFF151A1DSecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4279573021u)};
            }

            /// <summary>
            /// This is a third independent brush with the 0xFFE30614 value.
            /// </summary>
            public static object CreateBrushFFE30614Third(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }

            /// <summary>
            /// 4280560431 is 0xFF242B2F, exactly one step darker in each channel than the
            /// 0xFF252C30 brush: red 0x24 against 0x25, green 0x2B against 0x2C, blue 0x2F against
            /// 0x30.
            /// </summary>
            public static object CreateBrushFF242B2F(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4280560431u)};
            }

            /// <summary>
            /// 4283356287 is 0xFF4ED47F, which is opaque.
            /// </summary>
            public static object CreateBrushFF4ED47F(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4283356287u)};
            }

            /// <summary>
            /// 4294091276 is 0xFFF2A20C, which is opaque.
            /// </summary>
            public static object CreateBrushFFF2A20C(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294091276u)};
            }

            /// <summary>
            /// 4294967295 is uint.MaxValue, 0xFFFFFFFF: every channel is at full value, giving
            /// opaque white.
            /// </summary>
            public static object CreateWhiteBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// 4287469209 is 0xFF8D9699, an opaque color with close red, green and blue values.
            /// </summary>
            public static object CreateBrushFF8D9699(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4287469209u)};
            }

            /// <summary>
            /// This is a second independent opaque white brush.
            /// </summary>
            public static object CreateWhiteBrushSecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// This repeats the 0xFF8D9699 value as its own brush.
            /// </summary>
            public static object CreateBrushFF8D9699Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4287469209u)};
            }

            /// <summary>
            /// This is a fourth independent brush with the 0xFFE30614 value.
            /// </summary>
            public static object CreateBrushFFE30614Fourth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }

            /// <summary>
            /// This is a third independent opaque white brush.
            /// </summary>
            public static object CreateWhiteBrushThird(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// A value of 0u sets every channel to zero, alpha included, so the brush paints
            /// nothing visible. It is still a brush and not null. Where it is used as a background,
            /// Avalonia still hit-tests the area, which it would not do with a null brush.
            /// </summary>
            public static object CreateTransparentBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// 4281613376 is 0xFF343C40, which is opaque.
            /// </summary>
            public static object CreateBrushFF343C40(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4281613376u)};
            }

            /// <summary>
            /// This is another fully transparent brush with all channels at zero.
            /// </summary>
            public static object CreateTransparentBrushSecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// This is another fully transparent brush, separate from the ones above.
            /// </summary>
            public static object CreateTransparentBrushThird(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// This repeats the 0xFF343C40 value as its own brush.
            /// </summary>
            public static object CreateBrushFF343C40Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4281613376u)};
            }

            /// <summary>
            /// This is another fully transparent brush.
            /// </summary>
            public static object CreateTransparentBrushFourth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// This is a fifth independent brush with the 0xFFE30614 value.
            /// </summary>
            public static object CreateBrushFFE30614Fifth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }

            /// <summary>
            /// 4283060823 is 0xFF4A5257, which is opaque.
            /// </summary>
            public static object CreateBrushFF4A5257(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4283060823u)};
            }

            /// <summary>
            /// This is another fully transparent brush.
            /// </summary>
            public static object CreateTransparentBrushFifth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// 3423079438 is 0xCC080C0E. The alpha is 0xCC, which is 204 out of 255, or 80%
            /// opacity, so content behind it shows through faintly.
            /// </summary>
            public static object CreateBrushCC080C0E(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(3423079438u)};
            }

            /// <summary>
            /// 2819231763 is 0xA80A1013. The alpha is 0xA8, which is 168 out of 255, or about 66%
            /// opacity.
            /// </summary>
            public static object CreateBrushA80A1013(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(2819231763u)};
            }

            /// <summary>
            /// 3657433087 is 0xD9FFFFFF: white at alpha 0xD9, which is 217 out of 255, or about
            /// 85%.
            /// </summary>
            public static object CreateBrushD9FFFFFF(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(3657433087u)};
            }

            /// <summary>
            /// 2583691263 is 0x99FFFFFF: white at alpha 0x99, which is 153 out of 255, or 60%.
            /// </summary>
            public static object CreateBrush99FFFFFF(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(2583691263u)};
            }

            /// <summary>
            /// 620756991 is 0x24FFFFFF: white at alpha 0x24, which is 36 out of 255, or about 14%,
            /// a faint overlay.
            /// </summary>
            public static object CreateBrush24FFFFFF(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(620756991u)};
            }

            /// <summary>
            /// This is a sixth independent brush with the 0xFFE30614 value.
            /// </summary>
            public static object CreateBrushFFE30614Sixth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4293068308u)};
            }
        }

        internal partial class WindowsClassicNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// This is a single shared instance, created before the class is first used.
            /// ClassicSkinBuilders.CreateContext passes this same object into every context it
            /// builds.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new WindowsClassicNamespaceInfoProvider();
        }

        /// <summary>
        /// Holds the builders whose contexts carry WindowsClassicNamespaceInfoProvider. This class
        /// is not partial, so all of its members, including its own CreateContext, are declared
        /// here.
        /// </summary>
        private class ClassicSkinBuilders
        {
            /// <summary>
            /// 4282019493 is 0xFF3A6EA5, which is opaque.
            /// </summary>
            public static object BuildBrushFF3A6EA5(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4282019493u)};
            }

            /// <summary>
            /// Wraps prov in a context typed to ResourceDictionary. The namespace-info singleton is
            /// the only extra service object, and the context also carries this skin file's base
            /// URI. A null prov is accepted and leaves RootObject unset. A provider with no
            /// IRootObjectProvider leaves it unset as well. When a root provider is found, its root
            /// is cast to ResourceDictionary. That cast throws InvalidCastException if the root is
            /// any other type, while a null root passes the cast.
            /// </summary>
            public static XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider prov)
            {
                var rv = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(prov, new object[] {
                            CompiledSkinResources.WindowsClassicNamespaceInfoProvider.Singleton
                        },
                        "avares://VelmeVan.App/Skins/WindowsClassicSkin.axaml");
                // The null check has to come first because GetService is an instance call. The
                // pattern match then handles two cases in one test: a missing service, which
                // returns null, and a service of some other type.
                if (prov != null)
                    if (prov.GetService(typeof(Avalonia.Markup.Xaml.IRootObjectProvider)) is Avalonia.Markup.Xaml.IRootObjectProvider rootProvider)
                        rv.RootObject = (Avalonia.Controls.ResourceDictionary)rootProvider.RootObject;
                return rv;
            }

            /// <summary>
            /// Works the same way as CreateContentTemplate, but the deferred factory points at
            /// BuildPlainPanel and captures this class's context.
            /// </summary>
            public unsafe static object BuildPlainTemplate(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Markup.Xaml.Templates.ControlTemplate
                {
                    TargetType = typeof(Avalonia.Controls.ContentControl),
                    Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((IntPtr)(delegate* managed<global::System.IServiceProvider, object>)&BuildPlainPanel, context)
                };
            }

            /// <summary>
            /// Builds an empty Panel for each application of the plain template. It goes through
            /// the same set-root-then-init steps as CreateContentPanel.
            /// </summary>
            public static object BuildPlainPanel(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                context.IntermediateRoot = new Avalonia.Controls.Panel
                {
                };
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// 4292137160 is 0xFFD4D0C8, an opaque light color. This value is repeated by four more
            /// builders below.
            /// </summary>
            public static object BuildBrushFFD4D0C8(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292137160u)};
            }

            /// <summary>
            /// 4282400832 is 0xFF404040, an opaque dark grey with all three channels equal.
            /// </summary>
            public static object BuildBrushFF404040(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4282400832u)};
            }

            /// <summary>
            /// 4278854762 is 0xFF0A246A, which is opaque. The same value also starts the gradient
            /// in BuildHorizontalGradientBrush.
            /// </summary>
            public static object BuildBrushFF0A246A(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }

            /// <summary>
            /// Returns a ContentControl template whose deferred content calls BuildBeveledPanel
            /// once for each templated control.
            /// </summary>
            public unsafe static object BuildBeveledTemplate(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Markup.Xaml.Templates.ControlTemplate
                {
                    TargetType = typeof(Avalonia.Controls.ContentControl),
                    Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((IntPtr)(delegate* managed<global::System.IServiceProvider, object>)&BuildBeveledPanel, context)
                };
            }

            /// <summary>
            /// Builds a Panel that holds two overlapping Borders, which together draw a one-pixel
            /// frame: a light edge on the top and left, and a grey edge on the right and bottom.
            /// </summary>
            public static object BuildBeveledPanel(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                context.IntermediateRoot = new Avalonia.Controls.Panel
                {
                };
                // The root's BeginInit opens before any child exists, and its EndInit is the last
                // call before the return. The panel therefore finishes initializing only after
                // both borders have finished theirs.
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                var rootInit = root;
                var panel = rootInit;
                // A Panel arranges every child over its full bounds. Both borders therefore cover
                // the same rectangle and do not take space from each other.
                var highlightChildren = ((Avalonia.Controls.Panel)panel).Children;
                // The highlight border is added to Children while it is between its own BeginInit
                // and EndInit, and its properties are set after it joins the panel.
                var highlightBorder = new Avalonia.Controls.Border
                {
                };
                var highlight = highlightBorder;
                ((global::System.ComponentModel.ISupportInitialize)highlightBorder).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)highlightChildren).Add(highlightBorder);
                var highlightInit = highlight;
                // Thickness takes left, top, right and bottom, so (1,1,0,0) draws only the left
                // and top edges, in opaque white 0xFFFFFFFF. Values set at Template priority are
                // overridden by local values on the border but not by style setters.
                var highlightTarget = highlight;
                ((Avalonia.AvaloniaObject)highlightTarget).SetValue(Avalonia.Controls.Border.BorderThicknessProperty, new Avalonia.Thickness(1d, 1d, 0d, 0d), global::Avalonia.Data.BindingPriority.Template);
                ((Avalonia.AvaloniaObject)highlightTarget).SetValue(Avalonia.Controls.Border.BorderBrushProperty, (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush((uint)4294967295u), global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)highlightInit).EndInit();
                // This is the same Children collection again. The shadow becomes the second child,
                // so it is drawn after and on top of the highlight.
                var shadowChildren = ((Avalonia.Controls.Panel)panel).Children;
                var shadowBorder = new Avalonia.Controls.Border
                {
                };
                var shadow = shadowBorder;
                ((global::System.ComponentModel.ISupportInitialize)shadowBorder).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)shadowChildren).Add(shadowBorder);
                var shadowInit = shadow;
                // (0,0,1,1) draws only the right and bottom edges, in 4286611584, which is
                // 0xFF808080, an opaque mid grey. The white top edge and the grey right edge share
                // the top-right pixel, and the left and bottom edges share the bottom-left pixel.
                // Because the shadow renders later, grey shows at both of those corners.
                var shadowTarget = shadow;
                ((Avalonia.AvaloniaObject)shadowTarget).SetValue(Avalonia.Controls.Border.BorderThicknessProperty, new Avalonia.Thickness(0d, 0d, 1d, 1d), global::Avalonia.Data.BindingPriority.Template);
                ((Avalonia.AvaloniaObject)shadowTarget).SetValue(Avalonia.Controls.Border.BorderBrushProperty, (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush((uint)4286611584u), global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)shadowInit).EndInit();
                ((global::System.ComponentModel.ISupportInitialize)rootInit).EndInit();
                // The root is returned only after its own EndInit, so callers receive a fully
                // initialized panel with both borders attached.
                return root;
            }

            /// <summary>
            /// Like CreateHorizontalGradientBrush, this runs left to right, but it has only two
            /// stops, at 0 and 1. The blend is therefore spread evenly: at half the width each
            /// color contributes 50%. The start color is the opaque 0xFF0A246A value.
            /// </summary>
            public static object BuildHorizontalGradientBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                var brush = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0d,0d,RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1d,0d,RelativeUnit.Relative)
                };
                // The stops are added through AvaloniaList.Add in offset order, 0 and then 1.
                var gradient = brush;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Media.GradientStop>)gradient.GradientStops).Add(new Avalonia.Media.GradientStop{Offset = 0d, Color = Avalonia.Media.Color.FromUInt32(4278854762u)});
                ((Avalonia.Collections.AvaloniaList<Avalonia.Media.GradientStop>)gradient.GradientStops).Add(new Avalonia.Media.GradientStop{Offset = 1d, Color = Avalonia.Media.Color.FromUInt32(4289121008u)});
                return brush;
            }

            /// <summary>
            /// This repeats the 0xFF0A246A value as a separate brush instance.
            /// </summary>
            public static object BuildBrushFF0A246ASecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }

            /// <summary>
            /// This repeats the 0xFFD4D0C8 value as a separate brush instance.
            /// </summary>
            public static object BuildBrushFFD4D0C8Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292137160u)};
            }

            /// <summary>
            /// This is a third independent brush with the 0xFF0A246A value.
            /// </summary>
            public static object BuildBrushFF0A246AThird(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }

            /// <summary>
            /// 872415231 is 0x33FFFFFF: white at alpha 0x33, which is 51 out of 255, or 20%.
            /// </summary>
            public static object BuildBrush33FFFFFF(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(872415231u)};
            }

            /// <summary>
            /// 4282376319 is 0xFF3FE07F, which is opaque.
            /// </summary>
            public static object BuildBrushFF3FE07F(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4282376319u)};
            }

            /// <summary>
            /// 4290805760 is 0xFFC08000, an opaque color with a zero blue channel.
            /// </summary>
            public static object BuildBrushFFC08000(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4290805760u)};
            }

            /// <summary>
            /// 4278190080 is 0xFF000000: full alpha with all color channels at zero, giving opaque
            /// black.
            /// </summary>
            public static object BuildBlackBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278190080u)};
            }

            /// <summary>
            /// 4283848278 is 0xFF565656, an opaque grey with all three channels equal.
            /// </summary>
            public static object BuildBrushFF565656(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4283848278u)};
            }

            /// <summary>
            /// This returns opaque white, 0xFFFFFFFF.
            /// </summary>
            public static object BuildWhiteBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// 4292404468 is 0xFFD8E4F4, which is opaque.
            /// </summary>
            public static object BuildBrushFFD8E4F4(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292404468u)};
            }

            /// <summary>
            /// This is a fourth independent brush with the 0xFF0A246A value.
            /// </summary>
            public static object BuildBrushFF0A246AFourth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }

            /// <summary>
            /// This is a second independent opaque white brush.
            /// </summary>
            public static object BuildWhiteBrushSecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// This is a third independent brush with the 0xFFD4D0C8 value.
            /// </summary>
            public static object BuildBrushFFD4D0C8Third(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292137160u)};
            }

            /// <summary>
            /// This repeats the 0xFF404040 grey as its own brush.
            /// </summary>
            public static object BuildBrushFF404040Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4282400832u)};
            }

            /// <summary>
            /// Returns a fully transparent brush, because a value of 0 sets alpha to zero.
            /// </summary>
            public static object BuildTransparentBrush(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// This is a third independent opaque white brush.
            /// </summary>
            public static object BuildWhiteBrushThird(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// This is the same 0xFF808080 grey as the bevel's shadow edge. It is a mutable
            /// SolidColorBrush resource, while the bevel builds its own immutable brush inline.
            /// </summary>
            public static object BuildBrushFF808080(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4286611584u)};
            }

            /// <summary>
            /// This is a fourth independent opaque white brush.
            /// </summary>
            public static object BuildWhiteBrushFourth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294967295u)};
            }

            /// <summary>
            /// This is a fifth independent brush with the 0xFF0A246A value.
            /// </summary>
            public static object BuildBrushFF0A246AFifth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }

            /// <summary>
            /// This repeats the 0xFF808080 grey as a separate brush.
            /// </summary>
            public static object BuildBrushFF808080Second(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4286611584u)};
            }

            /// <summary>
            /// This is a second fully transparent brush.
            /// </summary>
            public static object BuildTransparentBrushSecond(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(0u)};
            }

            /// <summary>
            /// This is a fourth independent brush with the 0xFFD4D0C8 value.
            /// </summary>
            public static object BuildBrushFFD4D0C8Fourth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292137160u)};
            }

            /// <summary>
            /// This is a fifth independent brush with the 0xFFD4D0C8 value.
            /// </summary>
            public static object BuildBrushFFD4D0C8Fifth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4292137160u)};
            }

            /// <summary>
            /// 2566914048 is 0x99000000: black at alpha 153 out of 255, or 60%.
            /// </summary>
            public static object BuildBrush99000000(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(2566914048u)};
            }

            /// <summary>
            /// 1929379840 is 0x73000000: black at alpha 115 out of 255, or about 45%.
            /// </summary>
            public static object BuildBrush73000000(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(1929379840u)};
            }

            /// <summary>
            /// 520093696 is 0x1F000000: black at alpha 31 out of 255, or about 12%, a light shade.
            /// </summary>
            public static object BuildBrush1F000000(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(520093696u)};
            }

            /// <summary>
            /// This is a sixth independent brush with the 0xFF0A246A value.
            /// </summary>
            public static object BuildBrushFF0A246ASixth(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278854762u)};
            }
        }

        internal partial class WindowsNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// This is the shared instance that BrushBuilders.CreateContext puts into every context
            /// it builds. It is kept apart from the classic provider's singleton.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new WindowsNamespaceInfoProvider();
        }

        private partial class BrushBuilders
        {
            /// <summary>
            /// 4294177779 is 0xFFF3F3F3, a near-white opaque grey with all three channels equal.
            /// </summary>
            public static object BuildBrushFFF3F3F3(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294177779u)};
            }

            /// <summary>
            /// Follows the same steps as ClassicSkinBuilders.CreateContext, with the same null and
            /// cast rules. It passes WindowsNamespaceInfoProvider and a different skin file's base
            /// URI, so resources built here carry a different context from classic ones even when
            /// the two produce identical brushes.
            /// </summary>
            public static XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider prov)
            {
                var rv = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(prov, new object[] {
                            CompiledSkinResources.WindowsNamespaceInfoProvider.Singleton
                        },
                        "avares://VelmeVan.App/Skins/WindowsSkin.axaml");
                // A null prov or a missing root provider both leave RootObject unset. A root of
                // any type other than ResourceDictionary makes the cast throw.
                if (prov != null)
                    if (prov.GetService(typeof(Avalonia.Markup.Xaml.IRootObjectProvider)) is Avalonia.Markup.Xaml.IRootObjectProvider rootProvider)
                        rv.RootObject = (Avalonia.Controls.ResourceDictionary)rootProvider.RootObject;
                return rv;
            }

            /// <summary>
            /// Returns a ContentControl template whose deferred content calls BuildGradientPanel
            /// with this class's context each time the template is applied.
            /// </summary>
            public unsafe static object BuildGradientPanelTemplate(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                return new Avalonia.Markup.Xaml.Templates.ControlTemplate
                {
                    TargetType = typeof(Avalonia.Controls.ContentControl),
                    Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((IntPtr)(delegate* managed<global::System.IServiceProvider, object>)&BuildGradientPanel, context)
                };
            }
        }
    }
}
