/*
 * Builds a full-size decorative backdrop as an Avalonia Panel holding four layers, drawn in the
 * order they are added. The bottom layer is a clipped Canvas with a faint grid of horizontal and
 * vertical lines. Above it are three rectangles with radial gradient fills: a broad glow a little
 * below the middle, a smaller glow near the top-left corner, and an edge darkening whose
 * transparent middle leaves the layers beneath visible. Build_3 creates the root panel, wraps all
 * child setup between BeginInit and EndInit, and hands the finished panel back to its caller as an
 * object.
 */
#pragma warning disable 1591
namespace CompiledAvaloniaXaml
{
    public partial class oq
    {
            partial class XamlClosure_2
            {
                /// <summary>
                /// Takes the service provider, builds a context from it and stores a new Panel as
                /// the context's intermediate root before any child exists, so the half-built tree
                /// can be reached through the context while it is assembled. Children are then
                /// added in a fixed order, and that order is the z-order: each later child paints
                /// over the earlier ones, so reordering the blocks changes which layer sits on top.
                /// The Panel itself gives no child a position; each child is laid out over the
                /// panel's full area.
                /// </summary>
                public static object Build_3(global::System.IServiceProvider sp)
                { var __avaloniaXamlIlContext = CreateContext(sp); __avaloniaXamlIlContext.IntermediateRoot = new global::Avalonia.Controls.Panel(); { var __dummy = __avaloniaXamlIlContext.IntermediateRoot;
((global::System.ComponentModel.ISupportInitialize)__dummy).BeginInit();{ var now = __dummy;{ var typed = (global::Avalonia.Controls.Panel)(now);{
{ var controls = ((global::Avalonia.Controls.Panel)(typed)).Children; controls.Add(new global::Avalonia.Controls.Canvas()
{
// The Canvas stretches to fill the panel, but its Line children use absolute coordinates reaching
// 4000 across and 2600 down. ClipToBounds = true cuts them at the canvas edge so they never draw
// past the panel. Without it the grid could spill outside the panel's area. The fixed extents also
// set the largest area the grid can cover: a panel wider than 4000 or taller than 2600 shows bare
// space past those limits.
ClipToBounds = true, Children = {
new global::Avalonia.Controls.Shapes.Line
{
// Horizontal rules are spaced 70 units apart, at y = 70·k for k = 1 to 37, so they run from 70 to
// 2590. Each spans x from 0 to 4000 with a 1-unit stroke. Every line in the grid uses the same
// brush color, so only the Opacity value tells them apart.
StartPoint = new global::Avalonia.Point(0d, 70d), EndPoint = new global::Avalonia.Point(4000d, 70d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 140d), EndPoint = new global::Avalonia.Point(4000d, 140d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 210d), EndPoint = new global::Avalonia.Point(4000d, 210d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
// Every fourth horizontal rule is drawn at Opacity 0.06 instead of 0.025. These are k = 4, 8, 12
// and so on, that is y = 280, 560, 840, up to 2520, which makes a stronger line every 280 units.
// To change the spacing, both the coordinates and this every-fourth pattern have to be updated
// together.
StartPoint = new global::Avalonia.Point(0d, 280d), EndPoint = new global::Avalonia.Point(4000d, 280d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 350d), EndPoint = new global::Avalonia.Point(4000d, 350d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 420d), EndPoint = new global::Avalonia.Point(4000d, 420d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 490d), EndPoint = new global::Avalonia.Point(4000d, 490d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 560d), EndPoint = new global::Avalonia.Point(4000d, 560d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 630d), EndPoint = new global::Avalonia.Point(4000d, 630d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 700d), EndPoint = new global::Avalonia.Point(4000d, 700d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 770d), EndPoint = new global::Avalonia.Point(4000d, 770d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 840d), EndPoint = new global::Avalonia.Point(4000d, 840d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 910d), EndPoint = new global::Avalonia.Point(4000d, 910d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 980d), EndPoint = new global::Avalonia.Point(4000d, 980d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1050d), EndPoint = new global::Avalonia.Point(4000d, 1050d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1120d), EndPoint = new global::Avalonia.Point(4000d, 1120d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1190d), EndPoint = new global::Avalonia.Point(4000d, 1190d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1260d), EndPoint = new global::Avalonia.Point(4000d, 1260d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1330d), EndPoint = new global::Avalonia.Point(4000d, 1330d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1400d), EndPoint = new global::Avalonia.Point(4000d, 1400d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1470d), EndPoint = new global::Avalonia.Point(4000d, 1470d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1540d), EndPoint = new global::Avalonia.Point(4000d, 1540d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1610d), EndPoint = new global::Avalonia.Point(4000d, 1610d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1680d), EndPoint = new global::Avalonia.Point(4000d, 1680d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1750d), EndPoint = new global::Avalonia.Point(4000d, 1750d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1820d), EndPoint = new global::Avalonia.Point(4000d, 1820d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1890d), EndPoint = new global::Avalonia.Point(4000d, 1890d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 1960d), EndPoint = new global::Avalonia.Point(4000d, 1960d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2030d), EndPoint = new global::Avalonia.Point(4000d, 2030d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2100d), EndPoint = new global::Avalonia.Point(4000d, 2100d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2170d), EndPoint = new global::Avalonia.Point(4000d, 2170d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2240d), EndPoint = new global::Avalonia.Point(4000d, 2240d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2310d), EndPoint = new global::Avalonia.Point(4000d, 2310d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2380d), EndPoint = new global::Avalonia.Point(4000d, 2380d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2450d), EndPoint = new global::Avalonia.Point(4000d, 2450d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(0d, 2520d), EndPoint = new global::Avalonia.Point(4000d, 2520d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
// This is the last horizontal rule, at k = 37 (37 × 70 = 2590). It stays just inside the 2600
// height used by the vertical lines, so the two sets of lines cover the same area.
StartPoint = new global::Avalonia.Point(0d, 2590d), EndPoint = new global::Avalonia.Point(4000d, 2590d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
// Vertical rules are spaced 135 units apart, at x = 135·k for k = 1 to 29, so they run from 135 to
// 3915. Each spans y from 0 to 2600. The cells are therefore 135 wide by 70 tall rather than
// square.
StartPoint = new global::Avalonia.Point(135d, 0d), EndPoint = new global::Avalonia.Point(135d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(270d, 0d), EndPoint = new global::Avalonia.Point(270d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(405d, 0d), EndPoint = new global::Avalonia.Point(405d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
// The same every-fourth emphasis applies to the vertical rules. At k = 4 (x = 540), and then at
// 1080, 1620, 2160, 2700, 3240 and 3780, they are drawn at 0.06, giving stronger columns every 540
// units.
StartPoint = new global::Avalonia.Point(540d, 0d), EndPoint = new global::Avalonia.Point(540d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(675d, 0d), EndPoint = new global::Avalonia.Point(675d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(810d, 0d), EndPoint = new global::Avalonia.Point(810d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(945d, 0d), EndPoint = new global::Avalonia.Point(945d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1080d, 0d), EndPoint = new global::Avalonia.Point(1080d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1215d, 0d), EndPoint = new global::Avalonia.Point(1215d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1350d, 0d), EndPoint = new global::Avalonia.Point(1350d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1485d, 0d), EndPoint = new global::Avalonia.Point(1485d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1620d, 0d), EndPoint = new global::Avalonia.Point(1620d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1755d, 0d), EndPoint = new global::Avalonia.Point(1755d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(1890d, 0d), EndPoint = new global::Avalonia.Point(1890d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2025d, 0d), EndPoint = new global::Avalonia.Point(2025d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2160d, 0d), EndPoint = new global::Avalonia.Point(2160d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2295d, 0d), EndPoint = new global::Avalonia.Point(2295d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2430d, 0d), EndPoint = new global::Avalonia.Point(2430d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2565d, 0d), EndPoint = new global::Avalonia.Point(2565d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2700d, 0d), EndPoint = new global::Avalonia.Point(2700d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2835d, 0d), EndPoint = new global::Avalonia.Point(2835d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(2970d, 0d), EndPoint = new global::Avalonia.Point(2970d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3105d, 0d), EndPoint = new global::Avalonia.Point(3105d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3240d, 0d), EndPoint = new global::Avalonia.Point(3240d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3375d, 0d), EndPoint = new global::Avalonia.Point(3375d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3510d, 0d), EndPoint = new global::Avalonia.Point(3510d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3645d, 0d), EndPoint = new global::Avalonia.Point(3645d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
, 
new global::Avalonia.Controls.Shapes.Line
{
StartPoint = new global::Avalonia.Point(3780d, 0d), EndPoint = new global::Avalonia.Point(3780d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.06
}
, 
new global::Avalonia.Controls.Shapes.Line
{
// This is the last vertical rule: 29 × 135 = 3915, and the next step, 4050, would fall past the
// 4000-unit width of the horizontal rules.
StartPoint = new global::Avalonia.Point(3915d, 0d), EndPoint = new global::Avalonia.Point(3915d, 2600d), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u), StrokeThickness = 1d, Opacity = 0.025
}
}
}); }{ var controls = ((global::Avalonia.Controls.Panel)(typed)).Children; controls.Add(new global::Avalonia.Controls.Shapes.Rectangle
{
// This first gradient rectangle has no Width or Height, so it takes the whole panel area and
// paints over the grid. Its relative center and radii therefore scale with the panel and are not
// tied to the grid's fixed coordinates.
Fill = new global::Avalonia.Media.RadialGradientBrush
{
// Center and GradientOrigin are the same point, so the gradient spreads evenly outward in every
// direction from (0.5, 0.56). That point is horizontally centered and a little below the middle.
// The radii are parsed as percentages of the rectangle's own size, so the gradient is an ellipse.
// For a 1000 by 800 panel, the center lands at (500, 448) and the radii are 640 across and 576
// down. The three stops, at 0, 0.5 and 1, blend from the middle outward.
Center = new global::Avalonia.RelativePoint(0.5, 0.56, global::Avalonia.RelativeUnit.Relative), GradientOrigin = new global::Avalonia.RelativePoint(0.5, 0.56, global::Avalonia.RelativeUnit.Relative), RadiusX = global::Avalonia.RelativeScalar.Parse("64%"), RadiusY = global::Avalonia.RelativeScalar.Parse("72%"), GradientStops = { new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(786630164u), 0d)
, 
new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(316868116u), 0.5d)
, 
new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(14878228u), 1d)
}
}
}); }{ var controls = ((global::Avalonia.Controls.Panel)(typed)).Children; controls.Add(new global::Avalonia.Controls.Shapes.Rectangle
{
// This second overlay also fills the panel and paints above the first glow. Because both are
// separate elements, either one can be removed or reordered without touching the other's brush.
Fill = new global::Avalonia.Media.RadialGradientBrush
{
// This brush is centered near the top-left, at 12% across and 10% down, with radii of 50% of the
// width and 55% of the height. On a 1000 by 800 panel, its center sits at (120, 80) and it reaches
// 500 across and 440 down before hitting its last stop. Beyond that point the last stop's color
// continues across the rest of the panel. It has only two stops, so the blend runs straight from
// the center color to the edge color.
Center = new global::Avalonia.RelativePoint(0.12, 0.10, global::Avalonia.RelativeUnit.Relative), GradientOrigin = new global::Avalonia.RelativePoint(0.12, 0.10, global::Avalonia.RelativeUnit.Relative), RadiusX = global::Avalonia.RelativeScalar.Parse("50%"), RadiusY = global::Avalonia.RelativeScalar.Parse("55%"), GradientStops = { new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(480884412u), 0d)
, 
new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(11122364u), 1d)
}
}
}); }{ var controls = ((global::Avalonia.Controls.Panel)(typed)).Children; controls.Add(new global::Avalonia.Controls.Shapes.Rectangle
{
// The topmost layer is drawn over everything else. Its first stop starts at offset 0.45, so the
// middle of the panel keeps the first stop's color unchanged, and only the outer part blends
// toward the last stop.
Fill = new global::Avalonia.Media.RadialGradientBrush
{
// Both radii are 78% and are measured against the width and height separately, so on a non-square
// panel the ellipse follows the panel's shape. A corner sits at 0.5/0.78 ≈ 0.641 of the radius
// along each axis, which is a gradient position of about 0.641 × √2 ≈ 0.907. That is short of 1,
// so even the corners stop about (0.907 − 0.45)/0.55 ≈ 83% of the way toward the last color and
// never reach it fully. Changing the radii or the 0.45 stop moves how far in the edge effect
// reaches.
Center = new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative), GradientOrigin = new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative), RadiusX = global::Avalonia.RelativeScalar.Parse("78%"), RadiusY = global::Avalonia.RelativeScalar.Parse("78%"), GradientStops = { new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(0u), 0.45d)
, 
new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromUInt32(2516582400u), 1d)
}
}
}); }}}}; ((global::System.ComponentModel.ISupportInitialize)__dummy).EndInit();
// EndInit is called only after every child, brush and property has been set, and it closes the
// BeginInit started on the same panel. The BeginInit and EndInit calls have to stay paired, so
// adding an early return between them would leave the panel stuck in its initializing state. The
// panel is returned typed as object, so callers cast it to the type they need.
return __dummy;} }
            }
    }
}
#pragma warning restore 1591
