#pragma warning disable 105
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using FluentAvalonia.Styling;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Data.Converters;
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    public partial class oq
    {
        private partial class XamlClosure_7
        {
            public static object Build_2(IServiceProvider p)
            {
                XamlIlContext.Context<Styles> context = CreateContext(p);
                context.IntermediateRoot = new StackPanel();
                object intermediateRoot_ = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize) intermediateRoot_).BeginInit();
                StackPanel stackpanelLocal_ = (StackPanel) intermediateRoot_;
                context.PushParent(stackpanelLocal_);
                object parentOfIntermediateRoot_ = intermediateRoot_;
                StackPanel instance = stackpanelLocal_;
                instance.SetValue<Orientation>(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                instance.SetValue<double>(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
                instance.SetValue<IBrush>(Panel.BackgroundProperty, new ImmutableSolidColorBrush(16777215U), BindingPriority.Template);
                Controls children = instance.Children;
                Border localBorder_ = new Border();
                Border localBorderInstance2_ = localBorder_;
                ((System.ComponentModel.ISupportInitialize) localBorder_).BeginInit();
                children.Add(localBorder_);
                Border localborderinstance_ = localBorderInstance2_;
                Border instance2 = localborderinstance_;
                context.PushParent(instance2);
                Border instance3 = instance2;
                instance2.Name = "Box";
                object obj = instance2;
                context.AvaloniaNameScope.Register("Box", obj);
                // Set '<Border Name="Box">'
                instance3.SetValue<double>(Layoutable.WidthProperty, 22.0, BindingPriority.Template);
                // Set '<Border Name="Box">'
                instance3.SetValue<double>(Layoutable.HeightProperty, 22.0, BindingPriority.Template);
                // Set '<Border Name="Box">'
                instance3.SetValue<CornerRadius>(Border.CornerRadiusProperty, new CornerRadius(6.0, 6.0, 6.0, 6.0), BindingPriority.Template);
                // Set '<Border Name="Box">'
                instance3.SetValue<bool>(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
                // Set '<Border Name="Box">'
                instance3.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // Set '<Border Name="Box">'
                context.ProvideTargetProperty = Border.BackgroundProperty;
                BindingBase offBrush = new DynamicResourceExtension("SkinCheckBoxOffBrush").ProvideValue(context);
                context.ProvideTargetProperty = null;
                instance3.Bind((AvaloniaProperty) Border.BackgroundProperty, offBrush);
                // Set '<Border Name="Box">'
                instance3.SetValue<Thickness>(Border.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0), BindingPriority.Template);
                // Set '<Border Name="Box">'
                context.ProvideTargetProperty = Border.BorderBrushProperty;
                BindingBase rimBrush = new DynamicResourceExtension("SkinCheckBoxRimBrush").ProvideValue(context);
                context.ProvideTargetProperty = null;
                instance3.Bind((AvaloniaProperty) Border.BorderBrushProperty, rimBrush);
                Border instance4 = instance3;
                Panel panelInstance = new Panel();
                Panel panelInstance2_ = panelInstance;
                ((System.ComponentModel.ISupportInitialize) panelInstance).BeginInit();
                instance4.Child = panelInstance;
                Panel panelinstance_ = panelInstance2_;
                Panel instance5 = panelinstance_;
                context.PushParent(instance5);
                Panel panel = instance5;
                Panel instance6 = instance5;
                Controls children2 = instance6.Children;
                Border border2Instance = new Border();
                Border border2Instance2 = border2Instance;
                ((System.ComponentModel.ISupportInitialize) border2Instance).BeginInit();
                children2.Add(border2Instance);
                Border border2instance_ = border2Instance2;
                Border instance7 = border2instance_;
                context.PushParent(instance7);
                Border instance8 = instance7;
                // Set '<Border>'
                instance8.SetValue<double>(Layoutable.HeightProperty, 10.0, BindingPriority.Template);
                // Set '<Border>'
                instance8.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                // Set '<Border>'
                context.ProvideTargetProperty = Border.BackgroundProperty;
                BindingBase sheenBrush = new DynamicResourceExtension("SkinCheckBoxSheenBrush").ProvideValue(context);
                context.ProvideTargetProperty = null;
                instance8.Bind((AvaloniaProperty) Border.BackgroundProperty, sheenBrush);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize) border2instance_).EndInit();
                Controls children3 = panel.Children;
                Path pathInstance = new Path();
                Path pathInstance2_ = pathInstance;
                ((System.ComponentModel.ISupportInitialize) pathInstance).BeginInit();
                children3.Add(pathInstance);
                Path pathinstance_ = pathInstance2_;
                Path instance9 = pathInstance2_;
                Path instance10 = instance9;
                instance9.Name = "Tick";
                obj = instance9;
                context.AvaloniaNameScope.Register("Tick", obj);
                // Set '<Path Name="Tick">'
                instance10.SetValue<bool>(Visual.IsVisibleProperty, false, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<Stretch>(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<double>(Layoutable.WidthProperty, 12.0, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<double>(Layoutable.HeightProperty, 12.0, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<IBrush>(Shape.StrokeProperty, new ImmutableSolidColorBrush(uint.MaxValue), BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<double>(Shape.StrokeThicknessProperty, 2.0, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<PenLineCap>(Shape.StrokeLineCapProperty, PenLineCap.Round, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<PenLineJoin>(Shape.StrokeJoinProperty, PenLineJoin.Round, BindingPriority.Template);
                // Set '<Path Name="Tick">'
                instance10.SetValue<Geometry>(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse("M1,6 L4.5,9.5 L11,2"), BindingPriority.Template);
                ((System.ComponentModel.ISupportInitialize) pathinstance_).EndInit();
                Controls children4 = instance6.Children;
                Rectangle rectangleInstance = new Rectangle();
                Rectangle rectangleInstance2_ = rectangleInstance;
                ((System.ComponentModel.ISupportInitialize) rectangleInstance).BeginInit();
                children4.Add(rectangleInstance);
                Rectangle rectangleinstance_ = rectangleInstance2_;
                Rectangle instance11 = rectangleInstance2_;
                Rectangle instance12 = instance11;
                instance11.Name = "Dash";
                obj = instance11;
                context.AvaloniaNameScope.Register("Dash", obj);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<bool>(Visual.IsVisibleProperty, false, BindingPriority.Template);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<double>(Layoutable.WidthProperty, 10.0, BindingPriority.Template);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<double>(Layoutable.HeightProperty, 2.0, BindingPriority.Template);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<IBrush>(Shape.FillProperty, new ImmutableSolidColorBrush(uint.MaxValue), BindingPriority.Template);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                // Set '<Rectangle Name="Dash">'
                instance12.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                ((System.ComponentModel.ISupportInitialize) rectangleinstance_).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize) panelinstance_).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize) localborderinstance_).EndInit();
                Controls children5 = instance.Children;
                ContentPresenter contentPresenter2Instance = new ContentPresenter();
                ContentPresenter contentPresenter2Instance2 = contentPresenter2Instance;
                ((System.ComponentModel.ISupportInitialize) contentPresenter2Instance).BeginInit();
                children5.Add(contentPresenter2Instance);
                ContentPresenter presenter = contentPresenter2Instance2;
                ContentPresenter instance13 = contentPresenter2Instance2;
                ContentPresenter instance14 = instance13;
                instance13.Name = "PART_ContentPresenter";
                obj = instance13;
                context.AvaloniaNameScope.Register("PART_ContentPresenter", obj);
                // Set '<ContentPresenter Name="PART_ContentPresenter">'
                instance14.Bind((AvaloniaProperty) ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                // Set '<ContentPresenter Name="PART_ContentPresenter">'
                instance14.Bind((AvaloniaProperty) ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue());
                // Set '<ContentPresenter Name="PART_ContentPresenter">'
                instance14.Bind((AvaloniaProperty) ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty).ProvideValue());
                // Set '<ContentPresenter Name="PART_ContentPresenter">'
                instance14.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                ((System.ComponentModel.ISupportInitialize) presenter).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize) parentOfIntermediateRoot_).EndInit();
                return intermediateRoot_;
            }
        }
        internal partial class pb : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pb();
        }

        internal partial class pc : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pc();
        }

        internal partial class pd : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pd();
        }

        internal partial class pf : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pf();
        }

        internal partial class pg : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pg();
        }

        internal partial class ph : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new ph();
        }

        internal partial class pi : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pi();
        }

        internal partial class pj : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pj();
        }

        internal partial class pk : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pk();
        }

        internal partial class pl : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pl();
        }

        internal partial class pm : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pm();
        }

        internal partial class pn : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pn();
        }

        internal partial class po : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new po();
        }

        internal partial class pp : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pp();
        }

        internal partial class pq : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pq();
        }

        internal partial class pr : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pr();
        }

        internal partial class ps : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new ps();
        }

        internal partial class pt : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pt();
        }

        internal partial class pu : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pu();
        }

        internal partial class pv : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new pv();
        }
    }
}
#pragma warning restore 1591
