/*
 * Builds the brushes, glow panels and a ContentControl template used as skin resources. Every
 * public builder creates a new object on each call and returns it as object. Solid brushes take a
 * packed ARGB uint through Color.FromUInt32, and the linear brushes blend between two stops from
 * top to bottom. BuildGradientPanel and BuildTemplateGradientPanel each stack two radial glows
 * made by CreateGlowRectangle, which uses CreateGlowStop for its stops, so the glow shape is
 * defined once and only centers, radii and colors change. BuildContentControlTemplate wraps
 * BuildTemplateGradientPanel so each templated ContentControl gets its own panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
namespace CompiledAvaloniaXaml
{
    public partial class CompiledSkinResources
    {
        private partial class BrushBuilders
        {
            /// <summary>
            /// Makes one stop for a glow brush. Offset and color are set at Template priority, so a
            /// local value set later on the same stop takes precedence over them.
            /// </summary>
            private static global::Avalonia.Media.GradientStop CreateGlowStop(double offset, uint color)
            {
                var stop = new global::Avalonia.Media.GradientStop();
                stop.SetValue(global::Avalonia.Media.GradientStop.OffsetProperty, offset, global::Avalonia.Data.BindingPriority.Template);
                // FromUInt32 reads the highest byte as alpha. The outer colors passed by both
                // panel builders are below 0x01000000, so their alpha byte is zero and that stop
                // is fully transparent.
                stop.SetValue(global::Avalonia.Media.GradientStop.ColorProperty, global::Avalonia.Media.Color.FromUInt32(color), global::Avalonia.Data.BindingPriority.Template);
                return stop;
            }
            /// <summary>
            /// Builds a rectangle filled with a radial glow that runs from innerColor at the center
            /// to outerColor at the radius. centerX and centerY are fractions of the rectangle's
            /// bounds. radiusX and radiusY are relative-scalar strings such as "70%".
            /// </summary>
            private static global::Avalonia.Controls.Shapes.Rectangle CreateGlowRectangle(double centerX, double centerY, string radiusX, string radiusY, uint innerColor, uint outerColor)
            {
                // The same RelativePoint is used for both Center and GradientOrigin, so the
                // gradient spreads evenly from the center and not from an offset focus. For
                // example, (0.22, 0.14) sits 22% across and 14% down the rectangle.
                var center = new global::Avalonia.RelativePoint(centerX, centerY, global::Avalonia.RelativeUnit.Relative);
                var brush = new global::Avalonia.Media.RadialGradientBrush();
                brush.SetValue(global::Avalonia.Media.RadialGradientBrush.CenterProperty, center, global::Avalonia.Data.BindingPriority.Template);
                brush.SetValue(global::Avalonia.Media.RadialGradientBrush.GradientOriginProperty, center, global::Avalonia.Data.BindingPriority.Template);
                // The two radii are parsed separately and measured against the rectangle's width
                // and height. The glow is therefore elliptical unless both resolve to the same
                // length, as with "70%" against "75%" on a square area.
                brush.SetValue(global::Avalonia.Media.RadialGradientBrush.RadiusXProperty, global::Avalonia.RelativeScalar.Parse(radiusX), global::Avalonia.Data.BindingPriority.Template);
                brush.SetValue(global::Avalonia.Media.RadialGradientBrush.RadiusYProperty, global::Avalonia.RelativeScalar.Parse(radiusY), global::Avalonia.Data.BindingPriority.Template);
                // Offset 0.0 carries the center color and offset 1.0 the color at the radius edge,
                // so the glow shades from the first to the second.
                brush.GradientStops.Add(CreateGlowStop(0.0, innerColor));
                brush.GradientStops.Add(CreateGlowStop(1.0, outerColor));
                // No size is set, so inside a Panel the stretch-aligned rectangle fills the
                // panel's whole area and the brush is laid over those bounds.
                var rectangle = new global::Avalonia.Controls.Shapes.Rectangle();
                rectangle.SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, brush, global::Avalonia.Data.BindingPriority.Template);
                return rectangle;
            }
            /// <summary>
            /// Stacks two glows in one Panel. Later children draw on top, so the bottom-right glow
            /// covers the top-left one where they overlap. New rectangles and brushes are made per
            /// call because a control can have only one parent.
            /// </summary>
            public static object BuildGradientPanel(global::System.IServiceProvider p1)
            {
                var panel = new global::Avalonia.Controls.Panel();
                // Top-left glow centered 22% across and 14% down. Its outer color 26560 is below
                // 2^24, so it fades to fully transparent at the radius.
                panel.Children.Add(CreateGlowRectangle(0.22, 0.14, "70%", "75%", 335570880, 26560));
                // Bottom-right glow at 84% and 88%, with slightly smaller radii than the first.
                panel.Children.Add(CreateGlowRectangle(0.84, 0.88, "65%", "70%", 243953624, 9072600));
                return panel;
            }
            /// <summary>
            /// uint.MaxValue is 0xFFFFFFFF, so alpha, red, green and blue are all 255 and the brush
            /// is opaque white. Callers get object back and must cast if they need the brush type.
            /// </summary>
            public static object BuildWhiteBrush(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
                };
            }
            /// <summary>
            /// The hex in the name is the packed ARGB value: 0xFFE1E1E1 equals 4292993505, an
            /// opaque light gray.
            /// </summary>
            public static object BuildBrushFFE1E1E1(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4292993505)
                };
            }
            /// <summary>
            /// Traced: 0xFF000000 (4278190080) plus 0x0067C0 (26560) gives 4278216640, full alpha
            /// with zero red, 0x67 green and 0xC0 blue.
            /// </summary>
            public static object BuildBrushFF0067C0(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                };
            }
            public static object BuildBrushFFFAFAFA(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4294638330)
                };
            }
            /// <summary>
            /// Builds a separate brush with the same color as BuildBrushFF0067C0, so changing one
            /// instance leaves the other untouched.
            /// </summary>
            public static object BuildBrushFF0067C0Second(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                };
            }
            public static object BuildBrushFFEAF2FB(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4293587707)
                };
            }
            /// <summary>
            /// Another independent 0xFF0067C0 brush. Changing this color here does not change the
            /// other builders that use the same value.
            /// </summary>
            public static object BuildBrushFF0067C0Third(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                };
            }
            /// <summary>
            /// 301989888 is 0x12000000: black at alpha 18 of 255, which is about 7% opaque.
            /// </summary>
            public static object BuildBrushAlpha12000000(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(301989888)
                };
            }
            public static object BuildBrushFF0F7B0F(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4279204623)
                };
            }
            public static object BuildBrushFF9D5D00(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4288503040)
                };
            }
            /// <summary>
            /// 0xFF1A1A1A, an opaque near-black whose three color bytes are equal.
            /// </summary>
            public static object BuildBrushFF1A1A1A(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4279900698)
                };
            }
            public static object BuildBrushFF5D5D5D(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4284308829)
                };
            }
            /// <summary>
            /// Same value as BuildBrushFF1A1A1A, returned as a distinct instance.
            /// </summary>
            public static object BuildBrushFF1A1A1ASecond(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4279900698)
                };
            }
            /// <summary>
            /// Same opaque gray as BuildBrushFF5D5D5D, built as its own object.
            /// </summary>
            public static object BuildBrushFF5D5D5DSecond(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4284308829)
                };
            }
            public static object BuildBrushFF0067C0Fourth(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                };
            }
            /// <summary>
            /// Second opaque white factory, which also creates a new brush each time it is called.
            /// </summary>
            public static object BuildWhiteBrushSecond(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
                };
            }
            public static object BuildBrushFFFCFCFC(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4294769916)
                };
            }
            public static object BuildBrushFFD2D2D2(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4292006610)
                };
            }
            /// <summary>
            /// Relative points (0,0) to (0,1) run from the top edge to the bottom edge at any size,
            /// with no horizontal change. Through FromUInt32 the stops are 0x26FFFFFF (white at
            /// alpha 38) and 0x0A000000 (black at alpha 10).
            /// </summary>
            public static object BuildLinearBrushWhiteToBlack(global::System.IServiceProvider p1)
            {
                global::Avalonia.Media.LinearGradientBrush p2 = new global::Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
                    EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
                };
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    // Offset 0 is at the StartPoint, the top edge.
                    Offset = 0.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(654311423)
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    // Offset 1 is at the EndPoint, the bottom edge. Colors between the two stops
                    // are interpolated.
                    Offset = 1.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(167772160)
                });
                return p2;
            }
            /// <summary>
            /// 0xB3FFFFFF is white at alpha 179 of 255, about 70% opaque.
            /// </summary>
            public static object BuildBrushB3FFFFFF(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(3019898879)
                };
            }
            /// <summary>
            /// Uses the same top-to-bottom geometry as BuildLinearBrushWhiteToBlack, but both stops
            /// are black. Alpha rises from 0x1F (31) at the top to 0x33 (51) at the bottom, so the
            /// shade deepens downward.
            /// </summary>
            public static object BuildLinearBrushAlpha1FToAlpha33(global::System.IServiceProvider p1)
            {
                global::Avalonia.Media.LinearGradientBrush p2 = new global::Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
                    EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
                };
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    Offset = 0.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(520093696)
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    Offset = 1.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(855638016)
                });
                return p2;
            }
            /// <summary>
            /// Same color value as the bottom stop of BuildLinearBrushWhiteToBlack, here as a solid
            /// fill.
            /// </summary>
            public static object BuildBrushAlpha0A000000(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(167772160)
                };
            }
            public static object BuildBrushFF0067C0Fifth(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                };
            }
            /// <summary>
            /// 0x8A7A7A7A is a mid gray at alpha 138 of 255.
            /// </summary>
            public static object BuildBrush8A7A7A7A(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(2323282554)
                };
            }
            public static object BuildBrush1AFFFFFF(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(452984831)
                };
            }
            /// <summary>
            /// Translucent near-white at alpha 0xA8 (168). BuildBrushA8F7F7F7Second creates an
            /// equal but separate instance.
            /// </summary>
            public static object BuildBrushA8F7F7F7(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(2834823159)
                };
            }
            public static object BuildBrushA8F7F7F7Second(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(2834823159)
                };
            }
            /// <summary>
            /// 0xA6000000 is black at alpha 166, about 65% opaque. The next builder uses alpha 140,
            /// so it is lighter.
            /// </summary>
            public static object BuildBrushA6000000(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(2785017856)
                };
            }
            public static object BuildBrush8C000000(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(2348810240)
                };
            }
            /// <summary>
            /// 0x14000000 is black at alpha 20, a faint shade.
            /// </summary>
            public static object BuildBrush14000000(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(335544320)
                };
            }
            /// <summary>
            /// Blends top to bottom from 0xFF1275CE to 0xFF0067C0. The bottom stop matches the
            /// solid FF0067C0 brushes, so the gradient ends on that flat color.
            /// </summary>
            public static object BuildLinearBrushFF1275CEToFF0067C0(global::System.IServiceProvider p1)
            {
                global::Avalonia.Media.LinearGradientBrush p2 = new global::Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
                    EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
                };
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    Offset = 0.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(4279399886)
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)p2).GradientStops).Add(new global::Avalonia.Media.GradientStop
                {
                    Offset = 1.0,
                    Color = global::Avalonia.Media.Color.FromUInt32(4278216640)
                });
                return p2;
            }
            public static object BuildBrushFF202020(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4280295456)
                };
            }
            /// <summary>
            /// The template lambda ignores the templated control and its name scope. It calls
            /// BuildTemplateGradientPanel with the captured p1 and casts the object result to
            /// Control, so each application gets a fresh panel. One shared panel could not serve
            /// two controls, because a control has only one visual parent. The built tree holds
            /// only the two glow rectangles.
            /// </summary>
            public static object BuildContentControlTemplate(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Controls.Templates.FuncControlTemplate<global::Avalonia.Controls.ContentControl>(
                    (control, scope) => (global::Avalonia.Controls.Control)BuildTemplateGradientPanel(p1));
            }
            /// <summary>
            /// Uses the same centers and radii as BuildGradientPanel with different colors. Its
            /// outer colors, 5030655 and 10980351, are both below 2^24, so both glows fade to
            /// transparent at their radius.
            /// </summary>
            public static object BuildTemplateGradientPanel(global::System.IServiceProvider p1)
            {
                var panel = new global::Avalonia.Controls.Panel();
                panel.Children.Add(CreateGlowRectangle(0.22, 0.14, "70%", "75%", 474792703, 5030655));
                panel.Children.Add(CreateGlowRectangle(0.84, 0.88, "65%", "70%", 346524671, 10980351));
                return panel;
            }
            /// <summary>
            /// 0xFF2C2C2C and the next builder's 0xFF3D3D3D are opaque grays with equal color
            /// bytes.
            /// </summary>
            public static object BuildBrushFF2C2C2C(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4281084972)
                };
            }
            public static object BuildBrushFF3D3D3D(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4282203453)
                };
            }
            /// <summary>
            /// 0xFF4CC2FF is an opaque light blue. BuildBrushFF4CC2FFSecond and Third create equal
            /// but separate instances.
            /// </summary>
            public static object BuildBrushFF4CC2FF(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4283220735)
                };
            }
            public static object BuildBrushFF272727(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4280756007)
                };
            }
            public static object BuildBrushFF4CC2FFSecond(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4283220735)
                };
            }
            /// <summary>
            /// 0xFF164A4A, an opaque dark teal.
            /// </summary>
            public static object BuildBrushFF164A4A(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4279645258)
                };
            }
            public static object BuildBrushFF4CC2FFThird(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4283220735)
                };
            }
            /// <summary>
            /// Same translucent white as BuildBrush1AFFFFFF, at alpha 26 of 255, returned as a new
            /// object.
            /// </summary>
            public static object BuildBrush1AFFFFFFSecond(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(452984831)
                };
            }
            public static object BuildBrushFF6CCB5F(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4285320031)
                };
            }
            /// <summary>
            /// Traced: 0xFF000000 plus 0xFFC83D (16762941) gives 4294953021, an opaque yellow.
            /// </summary>
            public static object BuildBrushFFFFC83D(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4294953021)
                };
            }
            /// <summary>
            /// 0xFFF2F2F2 equals 4294111986, an opaque light gray with all three color bytes at
            /// 242.
            /// </summary>
            public static object BuildBrushFFF2F2F2(global::System.IServiceProvider p1)
            {
                return (object)new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4294111986)
                };
            }
        }
    }
}
