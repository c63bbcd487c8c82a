#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    public partial class BackgroundScene {
        private partial class XamlClosure_3 {
            public static object Build_3(global::System.IServiceProvider param)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> resourceDictionary0Scope = null!;
                resourceDictionary0Scope = CreateContext(param);
                resourceDictionary0Scope.IntermediateRoot = (
                new global::Avalonia.Controls.Panel {
                    Children = {
                        new global::Avalonia.Controls.Shapes.Rectangle {Fill = new global::Avalonia.Media.RadialGradientBrush
                        {Center = new global::Avalonia.RelativePoint(0.72,(double)0.22,global::Avalonia.RelativeUnit.Relative),GradientOrigin = new global::Avalonia.RelativePoint(0.72,(double)0.22,global::Avalonia.RelativeUnit.Relative),RadiusX = global::Avalonia.RelativeScalar.Parse("65%"),RadiusY = global::Avalonia.RelativeScalar.Parse("70%"),GradientStops = {
                            new global::Avalonia.Media.GradientStop {Offset = 0,Color = global::Avalonia.Media.Color.FromUInt32(786630164u)},
                            new global::Avalonia.Media.GradientStop {Offset = (double)1,Color = global::Avalonia.Media.Color.FromUInt32(14878228u)},
                        }}},new global::Avalonia.Controls.Shapes.Rectangle {Fill = new global::Avalonia.Media.RadialGradientBrush
                        {Center = new global::Avalonia.RelativePoint(0.12,(double)0.86,global::Avalonia.RelativeUnit.Relative),GradientOrigin = new global::Avalonia.RelativePoint(0.12,(double)0.86,global::Avalonia.RelativeUnit.Relative),RadiusX = global::Avalonia.RelativeScalar.Parse("55%"),RadiusY = global::Avalonia.RelativeScalar.Parse("60%"),GradientStops = {
                            new global::Avalonia.Media.GradientStop {Offset = 0,Color = global::Avalonia.Media.Color.FromUInt32(572929082u)},
                            new global::Avalonia.Media.GradientStop {Offset = (double)1,Color = global::Avalonia.Media.Color.FromUInt32(2503738u)},
                        }}},new global::Avalonia.Controls.Viewbox {Stretch = global::Avalonia.Media.Stretch.Fill,Child = new global::Avalonia.Controls.Canvas {Width = (double)900,Height = (double)620,Children = {
                            new global::Avalonia.Controls.Shapes.Polyline {Points = new global::Avalonia.Point[] {new global::Avalonia.Point(620,60),new global::Avalonia.Point(780,150),new global::Avalonia.Point(700,300),new global::Avalonia.Point(620,60)},Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),StrokeThickness = 1.2,Opacity = 0.55,},new global::Avalonia.Controls.Shapes.Polyline {Points = new global::Avalonia.Point[] {new global::Avalonia.Point(700,300),new global::Avalonia.Point(830,360),new global::Avalonia.Point(780,150)},Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),StrokeThickness = 1.2,Opacity = 0.35,},new global::Avalonia.Controls.Shapes.Polyline {Points = new global::Avalonia.Point[] {new global::Avalonia.Point(120,430),new global::Avalonia.Point(240,520),new global::Avalonia.Point(60,560),new global::Avalonia.Point(120,430)},Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),StrokeThickness = 1.2,Opacity = 0.28,},new global::Avalonia.Controls.Shapes.Polyline {Points = new global::Avalonia.Point[] {new global::Avalonia.Point(60,120),new global::Avalonia.Point(190,60),new global::Avalonia.Point(240,180),new global::Avalonia.Point(60,120)},Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),StrokeThickness = 1.2,Opacity = 0.22,},new global::Avalonia.Controls.Shapes.Polyline {Points = new global::Avalonia.Point[] {new global::Avalonia.Point(700,470),new global::Avalonia.Point(860,520),new global::Avalonia.Point(790,600)},Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),StrokeThickness = 1.2,Opacity = 0.22,},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 616d,[global::Avalonia.Controls.Canvas.TopProperty] = 56d,Width = 8,Height = 8,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 776d,[global::Avalonia.Controls.Canvas.TopProperty] = 146d,Width = 8,Height = 8,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 696d,[global::Avalonia.Controls.Canvas.TopProperty] = 296d,Width = 8,Height = 8,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),Opacity = 0.7,},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 236d,[global::Avalonia.Controls.Canvas.TopProperty] = 516d,Width = 7,Height = 7,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),Opacity = 0.5,},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 186d,[global::Avalonia.Controls.Canvas.TopProperty] = 56d,Width = 7,Height = 7,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),Opacity = 0.45,},new global::Avalonia.Controls.Shapes.Ellipse {[global::Avalonia.Controls.Canvas.LeftProperty] = 856d,[global::Avalonia.Controls.Canvas.TopProperty] = 516d,Width = 7,Height = 7,Fill = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293068308u),Opacity = 0.4,},
                    },}
                },new global::Avalonia.Controls.Shapes.Rectangle {Fill = new global::Avalonia.Media.RadialGradientBrush
                        {Center = new global::Avalonia.RelativePoint(0.5,(double)0.5,global::Avalonia.RelativeUnit.Relative),GradientOrigin = new global::Avalonia.RelativePoint(0.5,(double)0.5,global::Avalonia.RelativeUnit.Relative),RadiusX = global::Avalonia.RelativeScalar.Parse("80%"),RadiusY = global::Avalonia.RelativeScalar.Parse("80%"),GradientStops = {
                            new global::Avalonia.Media.GradientStop {Offset = 0.5,Color = global::Avalonia.Media.Color.FromUInt32(0u)},
                            new global::Avalonia.Media.GradientStop {Offset = 1,Color = global::Avalonia.Media.Color.FromUInt32(1879048192u)},
                        }}},
                    }
                });
                return resourceDictionary0Scope.IntermediateRoot;
            }
        }
    }
}
#pragma warning restore 1591
