/*
 * Builds the brushes, one path shape and the ContentControl templates of a resource dictionary,
 * with one static factory per resource that takes an IServiceProvider and returns a newly
 * constructed object. Every factory first creates a XamlIlContext for the dictionary; the
 * CreateContext in SkinBrushBuilders fills it with the shared namespace-info singleton and, when
 * the provider offers an IRootObjectProvider, with the root ResourceDictionary. Solid brushes
 * carry one packed ARGB color. Gradient brushes add their stops in ascending offset order along a
 * line given in coordinates relative to the painted area. The two template factories build no
 * visuals themselves: they hand a function pointer and the context to a deferred factory, which
 * calls that method later to create the content tree.
 */
namespace CompiledAvaloniaXaml
{
	public partial class CompiledSkinResources
	{
		private partial class ThemeBrushBuilders
		{
			/// <summary>
			/// Gradient line runs from the top-left corner to 60% across the bottom edge, so it is
			/// steeper than a corner-to-corner diagonal. A stop at offset t sits at relative point
			/// (0.6·t, t); the 0.45 stop below lands at (0.27, 0.45). The colors are packed ARGB
			/// with alpha in the top byte: 788529151 is 0x2EFFFFFF, so the first stop is white at
			/// alpha 0x2E and the later stops are whiter but fainter.
			/// </summary>
			public static object SteepGradientBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					// Relative units make both points fractions of the target's bounds, so the
					// same brush stretches with whatever size it paints.
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(0.6, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(788529151u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					// Stops are added in ascending offset order (0, 0.45, 1.0), and colors between
					// two stops are interpolated along the line.
					Offset = 0.45,
					Color = global::Avalonia.Media.Color.FromUInt32(352321535u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(184549375u)
				});
				return obj;
			}

			/// <summary>
			/// Corner-to-corner diagonal from top-left (0,0) to bottom-right (1,1). It starts at
			/// 0x80FFFFFF (half-alpha white, 2164260863) and passes 0x20FFFFFF at the midpoint.
			/// </summary>
			public static object DiagonalGradientBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(1.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(2164260863u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.5,
					Color = global::Avalonia.Media.Color.FromUInt32(553648127u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					// 1440941588 is 0x55E30614: the same RGB as the SolidBrushLight color
					// 0xFFE30614 (4293068308), but at alpha 0x55, so the gradient ends in a
					// translucent version of that tint.
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(1440941588u)
				});
				return obj;
			}

			/// <summary>
			/// Opaque solid brush; 4293068308 is 0xFFE30614. SolidBrushPale and SolidBrushPaleAlt
			/// use the identical value, yet each call still returns its own new SolidColorBrush.
			/// </summary>
			public static object SolidBrushLight(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4293068308u)
				};
			}

			/// <summary>
			/// ControlTemplate for ContentControl whose Content is a deferred factory over
			/// CurvePathShape; the context is passed along so that method receives it when the
			/// template's content is built.
			/// </summary>
			public unsafe static object ContentControlTemplate(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
				{
					// The pointer cast to delegate*<IServiceProvider, object> matches
					// CurvePathShape's signature exactly; changing that method's parameters or
					// return type would break this reference at compile time.
					TargetType = typeof(global::Avalonia.Controls.ContentControl),
					Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((System.IntPtr)(delegate*<global::System.IServiceProvider, object>)(&CurvePathShape), ctx)
				};
			}

			/// <summary>
			/// Builds a translucent white Path (0x18FFFFFF, 419430399) pinned to the top of its
			/// container at 190 units tall. All properties are set at Template priority, so a local
			/// value on the Path overrides them.
			/// </summary>
			public static object CurvePathShape(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				// The new Path is stored as the context's intermediate root before it is
				// configured, so the context refers to it while it is being built.
				ctx.IntermediateRoot = new global::Avalonia.Controls.Shapes.Path();
				// BeginInit/EndInit bracket the property sets as one initialization batch. The
				// geometry starts at 0,0, runs right to x=390, down to y=120, then follows a cubic
				// curve with control points (260,190) and (130,190) back to (0,120) and closes.
				// The curve's lowest point, at t=0.5, is 0.125·120 + 0.375·190 + 0.375·190 +
				// 0.125·120 = 172.5, and Stretch.Fill scales that drawing to the Path's size
				// instead of drawing it at 390 units wide.
				global::Avalonia.Controls.Shapes.Path path = (global::Avalonia.Controls.Shapes.Path)ctx.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)path).BeginInit();
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(419430399u), global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Media.Stretch>(global::Avalonia.Controls.Shapes.Shape.StretchProperty, global::Avalonia.Media.Stretch.Fill, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<double>(global::Avalonia.Layout.Layoutable.HeightProperty, 190.0, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Layout.VerticalAlignment>(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Top, global::Avalonia.Data.BindingPriority.Template);
				((global::Avalonia.AvaloniaObject)path).SetValue<global::Avalonia.Media.Geometry>(global::Avalonia.Controls.Shapes.Path.DataProperty, global::Avalonia.Media.Geometry.Parse("M0,0 H390 V120 C260,190 130,190 0,120 Z"), global::Avalonia.Data.BindingPriority.Template);
				((global::System.ComponentModel.ISupportInitialize)path).EndInit();
				return path;
			}

			/// <summary>
			/// Opaque diagonal gradient: each stop value is at least 4278190080 (0xFF000000), so
			/// alpha is 0xFF at every stop and only the RGB changes. The middle stop is at 0.55, so
			/// the first segment covers slightly more than half the diagonal.
			/// </summary>
			public static object GreenGradientBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(1.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4278519818u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.55,
					Color = global::Avalonia.Media.Color.FromUInt32(4279836450u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4281995285u)
				});
				return obj;
			}

			/// <summary>
			/// Same color value as SolidBrushLight and SolidBrushPaleAlt (4293068308, 0xFFE30614),
			/// returned as a separate instance.
			/// </summary>
			public static object SolidBrushPale(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4293068308u)
				};
			}

			public static object SolidBrushDark(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4279902243u)
				};
			}

			public static object SolidBrushRose(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4294920788u)
				};
			}

			/// <summary>
			/// 870516244 is 0x33E30614: the RGB of SolidBrushLight at alpha 0x33, so the painted
			/// result depends heavily on what lies beneath.
			/// </summary>
			public static object SolidBrushTranslucentDark(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(870516244u)
				};
			}

			public static object SolidBrushAzure(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4283356287u)
				};
			}

			public static object SolidBrushBlush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4294091276u)
				};
			}

			/// <summary>
			/// uint.MaxValue is 0xFFFFFFFF, opaque white. SolidBrushWhiteFill and
			/// SolidBrushWhiteOutline build the same color.
			/// </summary>
			public static object SolidBrushWhite(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
				};
			}

			public static object SolidBrushSilver(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4289311414u)
				};
			}

			/// <summary>
			/// Same opaque white as SolidBrushWhite and SolidBrushWhiteOutline. Because each is
			/// constructed here, changing one brush's Color at run time leaves the others
			/// unchanged.
			/// </summary>
			public static object SolidBrushWhiteFill(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
				};
			}

			public static object SolidBrushSilverAlt(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4289311414u)
				};
			}

			public static object SolidBrushPaleAlt(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(4293068308u)
				};
			}

			public static object SolidBrushWhiteOutline(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(uint.MaxValue)
				};
			}

			/// <summary>
			/// 452984831 is 0x1AFFFFFF, white at alpha 0x1A. SolidBrushMist (0x33FFFFFF) and
			/// SolidBrushHaze (0x66FFFFFF) are the same white at higher alpha.
			/// </summary>
			public static object SolidBrushFaint(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(452984831u)
				};
			}

			public static object SolidBrushMist(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(872415231u)
				};
			}

			/// <summary>
			/// Vertical gradient from top (0,0) to bottom (0,1). It starts as white at alpha 0x38
			/// (956301311 = 0x38FFFFFF) and passes through 0x0AFFFFFF at the middle.
			/// </summary>
			public static object VerticalFadeBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(956301311u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.5,
					Color = global::Avalonia.Media.Color.FromUInt32(184549375u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					// 637534208 is 0x26000000, black at alpha 0x26, so the brush goes from a faint
					// white highlight at the top to a faint dark shade at the bottom.
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(637534208u)
				});
				return obj;
			}

			public static object SolidBrushHaze(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(1728053247u)
				};
			}

			/// <summary>
			/// Two-stop vertical gradient from 0x70FFFFFF (1895825407) at the top to 0x18FFFFFF
			/// (419430399) at the bottom. The bottom value is the same one CurvePathShape uses for
			/// its fill.
			/// </summary>
			public static object VerticalBlueBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(1895825407u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(419430399u)
				});
				return obj;
			}

			public static object SolidBrushSlate(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(343968398u)
				};
			}

			/// <summary>
			/// 3303212564 is 0xC4E30614: the SolidBrushLight RGB again, here at alpha 0xC4.
			/// </summary>
			public static object SolidBrushSteel(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(3303212564u)
				};
			}

			public static object SolidBrushDusk(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(2056033432u)
				};
			}

			/// <summary>
			/// Vertical fade that keeps the RGB at white and only lowers alpha from 0x1E (520093695
			/// = 0x1EFFFFFF) to 0.
			/// </summary>
			public static object VerticalWhiteFadeBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(520093695u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					// 16777215 is 0x00FFFFFF: fully transparent white. Keeping white as the RGB
					// means the interpolated stops change only in alpha, so midway the color is
					// white at an alpha of about 0x0F.
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(16777215u)
				});
				return obj;
			}

			public static object SolidBrushOchre(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(3423209994u)
				};
			}

			public static object SolidBrushOlive(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(2819888148u)
				};
			}

			/// <summary>
			/// 3657433087 is 0xD9FFFFFF, a mostly opaque white; SolidBrushPlum (0x99FFFFFF) and
			/// SolidBrushTeal (0x24FFFFFF) are the same white at lower alpha.
			/// </summary>
			public static object SolidBrushSage(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(3657433087u)
				};
			}

			public static object SolidBrushPlum(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(2583691263u)
				};
			}

			public static object SolidBrushTeal(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Media.SolidColorBrush
				{
					Color = global::Avalonia.Media.Color.FromUInt32(620756991u)
				};
			}

			/// <summary>
			/// Opaque vertical gradient, since all three stop values are at least 0xFF000000. The
			/// midpoint stop splits the height into two equal interpolation segments.
			/// </summary>
			public static object VerticalRoseGradientBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(0.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4294253353u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.5,
					Color = global::Avalonia.Media.Color.FromUInt32(4292609299u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4289200909u)
				});
				return obj;
			}
		}

		internal partial class NamespaceInfoProvider2 : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
		{
			/// <summary>
			/// One shared instance that every context built by CreateContext receives in its object
			/// array, so no new provider is allocated per resource.
			/// </summary>
			public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new CompiledSkinResources.NamespaceInfoProvider2();
		}

		private partial class SkinBrushBuilders
		{
			/// <summary>
			/// Opaque top-left to bottom-right gradient (each stop is at least 0xFF000000). Its
			/// middle stop is at 0.55, like GreenGradientBrush.
			/// </summary>
			public static object DiagonalBlueGradientBrush(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				global::Avalonia.Media.LinearGradientBrush obj = new global::Avalonia.Media.LinearGradientBrush
				{
					StartPoint = new global::Avalonia.RelativePoint(0.0, 0.0, global::Avalonia.RelativeUnit.Relative),
					EndPoint = new global::Avalonia.RelativePoint(1.0, 1.0, global::Avalonia.RelativeUnit.Relative)
				};
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4278322955u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 0.55,
					Color = global::Avalonia.Media.Color.FromUInt32(4279309848u)
				});
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.GradientStop>)((global::Avalonia.Media.GradientBrush)obj).GradientStops).Add(new global::Avalonia.Media.GradientStop
				{
					Offset = 1.0,
					Color = global::Avalonia.Media.Color.FromUInt32(4279901986u)
				});
				return obj;
			}

			/// <summary>
			/// Builds the per-call context from the incoming provider, the namespace-info singleton
			/// and the dictionary's avares resource URI.
			/// </summary>
			public static XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(P_0, new object[1]
				{
					CompiledSkinResources.NamespaceInfoProvider2.Singleton
				}, "avares://VelmeVan.App/Skins/SignalSkin.axaml");
				// With a null provider the root lookup is skipped and RootObject is left unset;
				// the context is still returned.
				if (P_0 != null)
				{
					object? service = P_0.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
					if (service != null)
						context.RootObject = (global::Avalonia.Controls.ResourceDictionary)((global::Avalonia.Markup.Xaml.IRootObjectProvider)service).RootObject;
				}
				// If the provider supplies an IRootObjectProvider whose RootObject is not a
				// ResourceDictionary, the cast above throws InvalidCastException before this
				// return.
				return context;
			}

			/// <summary>
			/// Same pattern as ContentControlTemplate, but the deferred content comes from
			/// ContentControlTemplateContent. That method must keep the (IServiceProvider) → object
			/// signature for the function-pointer cast to compile.
			/// </summary>
			public unsafe static object ContentControlTemplateRoot(global::System.IServiceProvider P_0)
			{
				XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(P_0);
				return new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
				{
					TargetType = typeof(global::Avalonia.Controls.ContentControl),
					Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((System.IntPtr)(delegate*<global::System.IServiceProvider, object>)(&ContentControlTemplateContent), ctx)
				};
			}
		}
	}
}
