/*
 * Builds a decorative backdrop as a Panel holding three stacked layers: a rectangle filled with an
 * off-centre radial glow, a clipped Canvas of faint grid lines, and a rectangle filled with an
 * edge-darkening radial vignette. Build_3 takes the service provider, makes a context whose
 * intermediate root is the panel, then creates each layer in draw order. Every element is wrapped
 * in BeginInit/EndInit so its properties are set as one batch. The local helper AddGridLine shares
 * the method's single priority value, so every property in the tree, lines included, is set at
 * BindingPriority.Template. The finished panel is returned as object.
 */
namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class XamlGeneratedNamespace
    {
        private partial class XamlClosure_4
        {
            /// <summary>
            /// Returns the root Panel. The layers go into root.Children in the order glow, grid,
            /// vignette, and a Panel draws later children over earlier ones when their ZIndex is
            /// equal. The vignette therefore shades both the glow and the grid lines, and
            /// reordering the three blocks changes which layer covers which.
            /// </summary>
            public static object Build_3(global::System.IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Controls.Panel root = new global::Avalonia.Controls.Panel();
                // Set before BeginInit and before any child exists, so the context refers to the
                // panel for the whole time its content is being built.
                context.IntermediateRoot = root;
                root.BeginInit();

                // Template priority ranks below a local value, so a value later set directly on
                // one of these elements replaces the one set here.
                global::Avalonia.Data.BindingPriority priority = global::Avalonia.Data.BindingPriority.Template;

                // Adds one line to the given collection and styles it. Each call makes a new Line
                // and a new brush, so the 33 calls in this method yield 33 independent elements.
                // The line is attached to the collection inside its BeginInit/EndInit bracket,
                // before its properties are set.
                void AddGridLine(global::Avalonia.Controls.Controls children, global::Avalonia.Point start, global::Avalonia.Point end)
                {
                    global::Avalonia.Controls.Shapes.Line line = new global::Avalonia.Controls.Shapes.Line();
                    line.BeginInit();
                    children.Add(line);
                    line.SetValue<global::Avalonia.Point>(global::Avalonia.Controls.Shapes.Line.StartPointProperty, start, priority);
                    line.SetValue<global::Avalonia.Point>(global::Avalonia.Controls.Shapes.Line.EndPointProperty, end, priority);
                    // Each line gets its own immutable solid brush. Together with the 1-unit
                    // thickness and the 0.04 opacity below, this keeps every line a faint trace
                    // over the layers beneath it.
                    line.SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue), priority);
                    line.SetValue<double>(global::Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 1d, priority);
                    line.SetValue<double>(global::Avalonia.Visual.OpacityProperty, 0.04, priority);
                    line.EndInit();
                }

                global::Avalonia.Controls.Shapes.Rectangle glow = new global::Avalonia.Controls.Shapes.Rectangle();
                glow.BeginInit();
                root.Children.Add(glow);
                global::Avalonia.Media.RadialGradientBrush glowBrush = new global::Avalonia.Media.RadialGradientBrush();
                // Center and GradientOrigin get the same point, 82% across and 12% down the
                // rectangle. The gradient therefore spreads evenly outward from one spot near the
                // top-right corner instead of being skewed to one side.
                glowBrush.SetValue<global::Avalonia.RelativePoint>(global::Avalonia.Media.RadialGradientBrush.CenterProperty, new global::Avalonia.RelativePoint(0.8200000000000001, 0.12, global::Avalonia.RelativeUnit.Relative), priority);
                glowBrush.SetValue<global::Avalonia.RelativePoint>(global::Avalonia.Media.RadialGradientBrush.GradientOriginProperty, new global::Avalonia.RelativePoint(0.8200000000000001, 0.12, global::Avalonia.RelativeUnit.Relative), priority);
                // Radii are percentages of the rectangle's size, so the glow scales with the area
                // it fills. On a 1000×800 area, the ellipse reaches 600 units sideways and 520
                // units vertically from its centre.
                glowBrush.SetValue<global::Avalonia.RelativeScalar>(global::Avalonia.Media.RadialGradientBrush.RadiusXProperty, global::Avalonia.RelativeScalar.Parse("60%"), priority);
                glowBrush.SetValue<global::Avalonia.RelativeScalar>(global::Avalonia.Media.RadialGradientBrush.RadiusYProperty, global::Avalonia.RelativeScalar.Parse("65%"), priority);
                global::Avalonia.Media.GradientStop glowInner = new global::Avalonia.Media.GradientStop();
                // Offset 0 gives the colour at the centre and offset 1 the colour at the radius
                // edge, and the brush blends between these two stops along the way.
                glowInner.SetValue<double>(global::Avalonia.Media.GradientStop.OffsetProperty, 0d, priority);
                glowInner.SetValue<global::Avalonia.Media.Color>(global::Avalonia.Media.GradientStop.ColorProperty, global::Avalonia.Media.Color.FromUInt32(652412436u), priority);
                glowBrush.GradientStops.Add(glowInner);
                global::Avalonia.Media.GradientStop glowOuter = new global::Avalonia.Media.GradientStop();
                glowOuter.SetValue<double>(global::Avalonia.Media.GradientStop.OffsetProperty, 1d, priority);
                glowOuter.SetValue<global::Avalonia.Media.Color>(global::Avalonia.Media.GradientStop.ColorProperty, global::Avalonia.Media.Color.FromUInt32(14878228u), priority);
                glowBrush.GradientStops.Add(glowOuter);
                glow.SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.FillProperty, glowBrush, priority);
                glow.EndInit();

                global::Avalonia.Controls.Canvas grid = new global::Avalonia.Controls.Canvas();
                grid.BeginInit();
                root.Children.Add(grid);
                // The lines run to x=4000 and y=2600, far beyond a typical view, so clipping to
                // the canvas bounds keeps them from painting outside the panel area.
                grid.SetValue<bool>(global::Avalonia.Visual.ClipToBoundsProperty, true, priority);
                // Horizontal lines start at y=120 and step by 140 up to 2500, which gives
                // (2500−120)/140+1 = 18 lines, each spanning the full 0–4000 width. Keep the 140
                // step when adding a row so the spacing stays even.
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 120d), new global::Avalonia.Point(4000d, 120d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 260d), new global::Avalonia.Point(4000d, 260d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 400d), new global::Avalonia.Point(4000d, 400d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 540d), new global::Avalonia.Point(4000d, 540d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 680d), new global::Avalonia.Point(4000d, 680d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 820d), new global::Avalonia.Point(4000d, 820d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 960d), new global::Avalonia.Point(4000d, 960d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1100d), new global::Avalonia.Point(4000d, 1100d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1240d), new global::Avalonia.Point(4000d, 1240d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1380d), new global::Avalonia.Point(4000d, 1380d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1520d), new global::Avalonia.Point(4000d, 1520d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1660d), new global::Avalonia.Point(4000d, 1660d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1800d), new global::Avalonia.Point(4000d, 1800d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 1940d), new global::Avalonia.Point(4000d, 1940d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 2080d), new global::Avalonia.Point(4000d, 2080d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 2220d), new global::Avalonia.Point(4000d, 2220d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 2360d), new global::Avalonia.Point(4000d, 2360d));
                AddGridLine(grid.Children, new global::Avalonia.Point(0d, 2500d), new global::Avalonia.Point(4000d, 2500d));
                // Vertical lines start at x=180 and step by 270 up to 3960, which gives
                // (3960−180)/270+1 = 15 lines, each spanning the full 0–2600 height. With the 18
                // rows above, the canvas holds 33 lines.
                AddGridLine(grid.Children, new global::Avalonia.Point(180d, 0d), new global::Avalonia.Point(180d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(450d, 0d), new global::Avalonia.Point(450d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(720d, 0d), new global::Avalonia.Point(720d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(990d, 0d), new global::Avalonia.Point(990d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(1260d, 0d), new global::Avalonia.Point(1260d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(1530d, 0d), new global::Avalonia.Point(1530d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(1800d, 0d), new global::Avalonia.Point(1800d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(2070d, 0d), new global::Avalonia.Point(2070d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(2340d, 0d), new global::Avalonia.Point(2340d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(2610d, 0d), new global::Avalonia.Point(2610d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(2880d, 0d), new global::Avalonia.Point(2880d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(3150d, 0d), new global::Avalonia.Point(3150d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(3420d, 0d), new global::Avalonia.Point(3420d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(3690d, 0d), new global::Avalonia.Point(3690d, 2600d));
                AddGridLine(grid.Children, new global::Avalonia.Point(3960d, 0d), new global::Avalonia.Point(3960d, 2600d));
                grid.EndInit();

                global::Avalonia.Controls.Shapes.Rectangle vignette = new global::Avalonia.Controls.Shapes.Rectangle();
                vignette.BeginInit();
                root.Children.Add(vignette);
                global::Avalonia.Media.RadialGradientBrush vignetteBrush = new global::Avalonia.Media.RadialGradientBrush();
                // The vignette is centred in the middle with an 80% radius in both directions. On
                // a non-square area the shading therefore follows an ellipse that matches the
                // area's aspect ratio.
                vignetteBrush.SetValue<global::Avalonia.RelativePoint>(global::Avalonia.Media.RadialGradientBrush.CenterProperty, new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative), priority);
                vignetteBrush.SetValue<global::Avalonia.RelativePoint>(global::Avalonia.Media.RadialGradientBrush.GradientOriginProperty, new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative), priority);
                vignetteBrush.SetValue<global::Avalonia.RelativeScalar>(global::Avalonia.Media.RadialGradientBrush.RadiusXProperty, global::Avalonia.RelativeScalar.Parse("80%"), priority);
                vignetteBrush.SetValue<global::Avalonia.RelativeScalar>(global::Avalonia.Media.RadialGradientBrush.RadiusYProperty, global::Avalonia.RelativeScalar.Parse("80%"), priority);
                global::Avalonia.Media.GradientStop vignetteInner = new global::Avalonia.Media.GradientStop();
                // The inner stop sits at offset 0.5, so the inner half of the radius keeps the
                // inner colour unchanged. The blend toward the outer colour happens only across
                // the outer half: with an 80% radius on a 1000-wide area, shading begins about 400
                // units from the centre.
                vignetteInner.SetValue<double>(global::Avalonia.Media.GradientStop.OffsetProperty, 0.5, priority);
                vignetteInner.SetValue<global::Avalonia.Media.Color>(global::Avalonia.Media.GradientStop.ColorProperty, global::Avalonia.Media.Color.FromUInt32(0u), priority);
                vignetteBrush.GradientStops.Add(vignetteInner);
                global::Avalonia.Media.GradientStop vignetteOuter = new global::Avalonia.Media.GradientStop();
                vignetteOuter.SetValue<double>(global::Avalonia.Media.GradientStop.OffsetProperty, 1d, priority);
                vignetteOuter.SetValue<global::Avalonia.Media.Color>(global::Avalonia.Media.GradientStop.ColorProperty, global::Avalonia.Media.Color.FromUInt32(1711276032u), priority);
                vignetteBrush.GradientStops.Add(vignetteOuter);
                vignette.SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.FillProperty, vignetteBrush, priority);
                vignette.EndInit();

                // Closes the panel's initialization only after all three layers are complete,
                // matching the BeginInit issued at the start.
                root.EndInit();
                return root;
            }
        }
    }
}
