#pragma warning disable 1591, 169, 414, 649, 824

#pragma warning disable 1591
using System;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.ComponentModel;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Data;
using Avalonia;
using Avalonia.Controls.Metadata;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Controls.Templates;
using Avalonia.Controls;
using Avalonia.Media.Transformation;
using Avalonia.Animation;
using Avalonia.Media.Immutable;
using Avalonia.Input.GestureRecognizers;
using FluentAvalonia.UI.Media;
using FluentAvalonia.UI.Windowing;
using FluentAvalonia.UI.Navigation;
using FluentAvalonia.UI.Controls.Primitives;
namespace CompiledAvaloniaXaml
{
    public partial class CompiledSkinResources
    {
        private partial class BrushBuilders{ public static unsafe object CreateSolidBrushPrimary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4289111718u)};
return obj;
}
public static unsafe object CreateSolidBrushSecondary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4294111986u)};
return obj;
}
public static unsafe object CreateSolidBrushTertiary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4289111718u)};
return obj;
}
public static unsafe object CreateSolidBrushQuaternary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4283220735u)};
return obj;
}
public static unsafe object CreateSolidBrushQuinary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278852130u)};
return obj;
}
public static unsafe object CreateSolidBrushSenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4281545523u)};
return obj;
}
public static unsafe object CreateSolidBrushSeptenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4283058762u)};
return obj;
}
public static unsafe object CreateGradientBrushPrimary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.LinearGradientBrush{StartPoint = new Avalonia.RelativePoint(0.0,0.0, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0.0,1.0, Avalonia.RelativeUnit.Relative)};
var stops = obj.GradientStops;
{
var stop = new Avalonia.Media.GradientStop{Offset = 0.0, Color = Avalonia.Media.Color.FromUInt32(352321535u)};
((stops).Add(stop));
}
{
var stop = new Avalonia.Media.GradientStop{Offset = 1.0, Color = Avalonia.Media.Color.FromUInt32(335544320u)};
((stops).Add(stop));
}
return obj;
}
public static unsafe object CreateSolidBrushOctonary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(620756991u)};
return obj;
}
public static unsafe object CreateGradientBrushSecondary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.LinearGradientBrush{StartPoint = new Avalonia.RelativePoint(0.0,0.0, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0.0,1.0, Avalonia.RelativeUnit.Relative)};
var stops = obj.GradientStops;
{
var stop = new Avalonia.Media.GradientStop{Offset = 0.0, Color = Avalonia.Media.Color.FromUInt32(872415231u)};
((stops).Add(stop));
}
{
var stop = new Avalonia.Media.GradientStop{Offset = 1.0, Color = Avalonia.Media.Color.FromUInt32(452984831u)};
((stops).Add(stop));
}
return obj;
}
public static unsafe object CreateSolidBrushNonary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(352321535u)};
return obj;
}
public static unsafe object CreateSolidBrushDenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(4278221012u)};
return obj;
}
public static unsafe object CreateSolidBrushUndenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(2325387930u)};
return obj;
}
public static unsafe object CreateSolidBrushDuodenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(234881023u)};
return obj;
}
public static unsafe object CreateSolidBrushTredenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(3425446956u)};
return obj;
}
public static unsafe object CreateSolidBrushQuattuordenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(3425381163u)};
return obj;
}
public static unsafe object CreateSolidBrushQuindenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(3657433087u)};
return obj;
}
public static unsafe object CreateSolidBrushSedenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(2583691263u)};
return obj;
}
public static unsafe object CreateSolidBrushSeptendenary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.SolidColorBrush{Color = Avalonia.Media.Color.FromUInt32(620756991u)};
return obj;
}
public static unsafe object CreateGradientBrushTertiary(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Media.LinearGradientBrush{StartPoint = new Avalonia.RelativePoint(0.0,0.0, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0.0,1.0, Avalonia.RelativeUnit.Relative)};
var stops = obj.GradientStops;
{
var stop = new Avalonia.Media.GradientStop{Offset = 0.0, Color = Avalonia.Media.Color.FromUInt32(4284467711u)};
((stops).Add(stop));
}
{
var stop = new Avalonia.Media.GradientStop{Offset = 1.0, Color = Avalonia.Media.Color.FromUInt32(4282496752u)};
((stops).Add(stop));
}
return obj;
}
public static unsafe object CreateContentControlTemplate(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Markup.Xaml.Templates.ControlTemplate{TargetType = typeof(Avalonia.Controls.ContentControl), Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&CreateTemplateRootPanel, ctx)};
return obj;
}
public static unsafe object CreateTemplateRootPanel(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var obj = new Avalonia.Controls.Panel();
ctx.IntermediateRoot = obj;
((global::System.ComponentModel.ISupportInitialize)(obj)).BeginInit();
((global::System.ComponentModel.ISupportInitialize)(obj)).EndInit();
return obj;
}
}
        internal partial class NamespaceInfoProvider3: global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new NamespaceInfoProvider3();
        }

        private partial class GlassControlStyleFactory{ public static unsafe object BuildGlassControlStyles(global::System.IServiceProvider p)
        {var ctx = CreateContext(p);
        var root = (ctx.IntermediateRoot = new Avalonia.Controls.Panel());
((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
var rootPanel = (Avalonia.Controls.Panel)root;
ctx.PushParent(rootPanel);
var rootChildren = rootPanel.Children;
{
var body = new Avalonia.Controls.Border();
((global::System.ComponentModel.ISupportInitialize)(body)).BeginInit();
((rootChildren).Add(body));
ctx.PushParent(body);
body.Name = "Body";
ctx.AvaloniaNameScope.Register("Body", body);
body.Bind(Avalonia.Controls.Border.CornerRadiusProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
body.SetValue(Avalonia.Visual.ClipToBoundsProperty, (Boolean)(true), Avalonia.Data.BindingPriority.Template);
body.Bind(Avalonia.Controls.Border.BackgroundProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
{
var layers = new Avalonia.Controls.Panel();
((global::System.ComponentModel.ISupportInitialize)(layers)).BeginInit();
((body).Child = layers);
ctx.PushParent(layers);
var sheenChildren = layers.Children;
{
var sheen = new Avalonia.Controls.Border();
((global::System.ComponentModel.ISupportInitialize)(sheen)).BeginInit();
((sheenChildren).Add(sheen));
ctx.PushParent(sheen);
ctx.ProvideTargetProperty = Avalonia.Controls.Border.BackgroundProperty;
var sheenBrush = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SkinButtonSheenBrush").ProvideValue(ctx);
ctx.ProvideTargetProperty = null;
sheen.Bind(Avalonia.Controls.Border.BackgroundProperty, sheenBrush);
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(sheen)).EndInit();
}
var topLightChildren = layers.Children;
{
var topLight = new Avalonia.Controls.Border();
((global::System.ComponentModel.ISupportInitialize)(topLight)).BeginInit();
((topLightChildren).Add(topLight));
ctx.PushParent(topLight);
topLight.SetValue(Avalonia.Layout.Layoutable.HeightProperty, (Double)(1), Avalonia.Data.BindingPriority.Template);
topLight.SetValue(Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Top, Avalonia.Data.BindingPriority.Template);
ctx.ProvideTargetProperty = Avalonia.Controls.Border.BackgroundProperty;
var topLightBrush = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SkinButtonTopLightBrush").ProvideValue(ctx);
ctx.ProvideTargetProperty = null;
topLight.Bind(Avalonia.Controls.Border.BackgroundProperty, topLightBrush);
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(topLight)).EndInit();
}
var stateChildren = layers.Children;
{
var state = new Avalonia.Controls.Border();
((global::System.ComponentModel.ISupportInitialize)(state)).BeginInit();
((stateChildren).Add(state));
state.Name = "State";
ctx.AvaloniaNameScope.Register("State", state);
state.SetValue(Avalonia.Controls.Border.BackgroundProperty, (Avalonia.Media.IBrush)(new Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)), Avalonia.Data.BindingPriority.Template);
((global::System.ComponentModel.ISupportInitialize)(state)).EndInit();
}
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(layers)).EndInit();
}
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(body)).EndInit();
}
var rimChildren = rootPanel.Children;
{
var rim = new Avalonia.Controls.Border();
((global::System.ComponentModel.ISupportInitialize)(rim)).BeginInit();
((rimChildren).Add(rim));
ctx.PushParent(rim);
rim.Bind(Avalonia.Controls.Border.CornerRadiusProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
rim.SetValue(Avalonia.Controls.Border.BorderThicknessProperty, new Avalonia.Thickness(1.0, 1.0, 1.0, 1.0), Avalonia.Data.BindingPriority.Template);
ctx.ProvideTargetProperty = Avalonia.Controls.Border.BorderBrushProperty;
var rimBrush = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SkinButtonRimBrush").ProvideValue(ctx);
ctx.ProvideTargetProperty = null;
rim.Bind(Avalonia.Controls.Border.BorderBrushProperty, rimBrush);
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(rim)).EndInit();
}
var presenterChildren = rootPanel.Children;
{
var presenter = new Avalonia.Controls.Presenters.ContentPresenter();
((global::System.ComponentModel.ISupportInitialize)(presenter)).BeginInit();
((presenterChildren).Add(presenter));
presenter.Name = "PART_ContentPresenter";
ctx.AvaloniaNameScope.Register("PART_ContentPresenter", presenter);
XamlDynamicSetters.fbn(presenter, Avalonia.Data.BindingPriority.Template, new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
presenter.Bind(Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
presenter.Bind(Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
presenter.Bind(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty).ProvideValue());
presenter.SetValue(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, (Avalonia.Media.IBrush)(new Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)), Avalonia.Data.BindingPriority.Template);
presenter.SetValue(Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch, Avalonia.Data.BindingPriority.Template);
presenter.SetValue(Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Stretch, Avalonia.Data.BindingPriority.Template);
presenter.Bind(Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue());
presenter.Bind(Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty, new Avalonia.Data.TemplateBinding(Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue());
((global::System.ComponentModel.ISupportInitialize)(presenter)).EndInit();
}
ctx.PopParent();
((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
return root;
}
public static Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlContext.Context<Avalonia.Styling.Styles> CreateContext(global::System.IServiceProvider parentServiceProvider)
        {
            var rv = new global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlContext.Context<Avalonia.Styling.Styles>(parentServiceProvider, new object[]{NamespaceInfoProvider3.Singleton}, "avares://VelmeVan.App/Styles/GlassControls.axaml");
if (parentServiceProvider != null
&& parentServiceProvider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) is global::Avalonia.Markup.Xaml.IRootObjectProvider rootProvider)
            {
                var rootObject = rootProvider.RootObject;
                rv.RootObject = (Avalonia.Styling.Styles)rootObject;
            }
            return rv;
        }
    }
    }
}
#pragma warning restore 1591
