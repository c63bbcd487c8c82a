/*
 * Builds an Avalonia Styles collection that restyles buttons, accent buttons, selected DataGrid
 * rows, TabControl content and check boxes, either into a caller's collection (Populate) or a new
 * one (Build). Populate threads a single XAML context through every helper, and each helper pushes
 * onto and pops the context's parent stack, so pushes and pops must stay paired for
 * DynamicResource lookups to see the right parent. Fixed values go through StaticStyle, theme
 * resources through DynamicStyle and DynamicSetter, and templates through TemplateSetter. The
 * nested classes build a brush and a ContentControl template against a separate
 * resource-dictionary context and hold shared namespace-info instances.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    
    
    public partial class XamlIlHelper
    {
        /// <summary>
        /// Declared unsafe because it passes the addresses of static build methods as function
        /// pointers to TemplateSetter. The styles are only added to the given collection, never
        /// cleared first, so calling this twice on one collection adds every style twice.
        /// </summary>
        public static unsafe void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // RootObject and IntermediateRoot both point at the collection being filled, and
            // pushing it first makes it the outermost parent; the matching pop comes after the
            // last style.
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { GlassControlsNamespaceInfo.Singleton }, "avares://VelmeVan.App/Styles/GlassControls.axaml");
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            context.PushParent(styles);

            var buttonTemplateStyle = new Style();
            context.PushParent(buttonTemplateStyle);
            // PlainButton yields Button:not(.toolbar):not(.tabClose):not(#PART_FlyoutButton), so
            // toolbar buttons, tab-close buttons and the element named PART_FlyoutButton keep
            // whatever template they otherwise get.
            buttonTemplateStyle.Selector = PlainButton();
            buttonTemplateStyle.Add(TemplateSetter(context, &XamlClosure_7.Build_1));
            context.PopParent();
            styles.Add(buttonTemplateStyle);

            // Selector traced: PlainButton():pointerover, then /template/, then Border, then
            // #State. It reaches the Border named State inside the button's own template only
            // while the pointer is over the button. The uint is taken by the brush as a packed
            // colour.
            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(PlainButton(), ":pointerover")), typeof(Border)), "State"),
                Border.BackgroundProperty,
                new ImmutableSolidColorBrush(0x14FFFFFFu)));

            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(PlainButton(), ":pressed")), typeof(Border)), "State"),
                Border.BackgroundProperty,
                new ImmutableSolidColorBrush(0x26000000u)));

            // Dims the whole button while it carries the :disabled pseudoclass.
            styles.Add(StaticStyle(
                Selectors.Class(PlainButton(), ":disabled"),
                Visual.OpacityProperty,
                0.45));

            var buttonLayoutStyle = new Style();
            context.PushParent(buttonLayoutStyle);
            buttonLayoutStyle.Selector = PlainButton();
            // Corner radius comes from a dynamic resource, so it follows a theme change without
            // rebuilding these styles.
            buttonLayoutStyle.Add(DynamicSetter(context, TemplatedControl.CornerRadiusProperty, "SkinControlCornerRadius"));
            buttonLayoutStyle.Add(new Setter { Property = ContentControl.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center });
            buttonLayoutStyle.Add(new Setter { Property = ContentControl.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Center });
            context.PopParent();
            styles.Add(buttonLayoutStyle);

            // Matches Button.accent:not(.toolbar). Null as the first argument to Selectors.Class
            // makes .toolbar a standalone selector inside :not rather than a chain on another
            // selector.
            styles.Add(DynamicStyle(
                context,
                Selectors.Not(AccentButton(), Selectors.Class(null, "toolbar")),
                TemplatedControl.BackgroundProperty,
                "SkinAccentButtonBrush"));

            // Uses ButtonWithoutToolbarOrTabClose, not PlainButton, so unlike the styles above it
            // also reaches the element named PART_FlyoutButton. The :not(:disabled) stops it from
            // touching disabled buttons.
            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Not(ButtonWithoutToolbarOrTabClose(), Selectors.Class(null, ":disabled"))), typeof(ContentPresenter)), "PART_ContentPresenter"),
                ContentPresenter.BackgroundProperty,
                new ImmutableSolidColorBrush(0x00FFFFFFu)));

            // Accent foreground is applied to the template's PART_ContentPresenter only while the
            // button is enabled.
            styles.Add(DynamicStyle(
                context,
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Not(AccentButton(), Selectors.Class(null, ":disabled"))), typeof(ContentPresenter)), "PART_ContentPresenter"),
                ContentPresenter.ForegroundProperty,
                "SkinAccentForegroundBrush"));

            var selectedRowStyle = new Style();
            context.PushParent(selectedRowStyle);
            selectedRowStyle.Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(DataGridRow)), ":selected")), typeof(Border)), "RowBorder");
            // Thickness takes left, top, right and bottom, so (3,0,0,0) draws only a 3-unit bar on
            // the row's left edge.
            selectedRowStyle.Add(new Setter { Property = Border.BorderThicknessProperty, Value = new Thickness(3d, 0d, 0d, 0d) });
            selectedRowStyle.Add(DynamicSetter(context, Border.BorderBrushProperty, "SkinAccentBrush"));
            context.PopParent();
            styles.Add(selectedRowStyle);

            var tabContentStyle = new Style();
            context.PushParent(tabContentStyle);
            tabContentStyle.Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.OfType(null, typeof(TabControl))), typeof(ContentPresenter)), "PART_SelectedContentHost");
            // (0,1,0,0) leaves a single 1-unit line above the selected tab's content.
            tabContentStyle.Add(new Setter { Property = ContentPresenter.BorderThicknessProperty, Value = new Thickness(0d, 1d, 0d, 0d) });
            tabContentStyle.Add(DynamicSetter(context, ContentPresenter.BorderBrushProperty, "SurfaceStrokeColorDefaultBrush"));
            context.PopParent();
            styles.Add(tabContentStyle);

            var checkBoxStyle = new Style();
            context.PushParent(checkBoxStyle);
            checkBoxStyle.Selector = Selectors.OfType(null, typeof(CheckBox));
            // MinHeight is set beside the template so each check box keeps at least 24 units of
            // height.
            checkBoxStyle.Add(new Setter { Property = Layoutable.MinHeightProperty, Value = 24d });
            checkBoxStyle.Add(TemplateSetter(context, &XamlClosure_7.Build_2));
            context.PopParent();
            styles.Add(checkBoxStyle);

            styles.Add(DynamicStyle(
                context,
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), ":checked")), typeof(Border)), "Box"),
                Border.BackgroundProperty,
                "SkinCheckBoxOnBrush"));

            // Turns on the Path named Tick from the template only while :checked holds. The
            // Rectangle named Dash below works the same way for :indeterminate.
            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), ":checked")), typeof(Path)), "Tick"),
                Visual.IsVisibleProperty,
                true));

            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), ":indeterminate")), typeof(Rectangle)), "Dash"),
                Visual.IsVisibleProperty,
                true));

            styles.Add(StaticStyle(
                Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), ":pointerover")), typeof(Border)), "Box"),
                Border.BorderBrushProperty,
                new ImmutableSolidColorBrush(0x66FFFFFFu)));

            styles.Add(StaticStyle(
                Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), ":disabled"),
                Visual.OpacityProperty,
                0.45));

            // Pops the collection pushed at the start; the parent stack is balanced only if every
            // helper popped what it pushed.
            context.PopParent();
            // Called once after all styles are added, so every name registered during population
            // is in place first.
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Convenience entry that fills a new, empty collection.
        /// </summary>
        public static Styles Build(IServiceProvider serviceProvider)
        {
            var styles = new Styles();
            Populate(serviceProvider, styles);
            return styles;
        }

        private static Selector ButtonWithoutToolbarOrTabClose()
        {
            // Selectors.Not appends :not(argument) to the selector it wraps, giving
            // Button:not(.toolbar):not(.tabClose).
            return Selectors.Not(Selectors.Not(Selectors.OfType(null, typeof(Button)), Selectors.Class(null, "toolbar")), Selectors.Class(null, "tabClose"));
        }

        private static Selector PlainButton()
        {
            return Selectors.Not(ButtonWithoutToolbarOrTabClose(), Selectors.Name(null, "PART_FlyoutButton"));
        }

        private static Selector AccentButton()
        {
            return Selectors.Class(Selectors.OfType(null, typeof(Button)), "accent");
        }

        /// <summary>
        /// Needs no context because the value is a plain object and no markup extension has to
        /// resolve a parent or target.
        /// </summary>
        private static Style StaticStyle(Selector selector, AvaloniaProperty property, object value)
        {
            var style = new Style { Selector = selector };
            style.Add(new Setter { Property = property, Value = value });
            return style;
        }

        private static Style DynamicStyle(XamlIlContext.Context<Styles> context, Selector selector, AvaloniaProperty property, string resourceKey)
        {
            var style = new Style();
            context.PushParent(style);
            style.Selector = selector;
            style.Add(DynamicSetter(context, property, resourceKey));
            context.PopParent();
            return style;
        }

        /// <summary>
        /// The setter is pushed as parent and ProvideTargetProperty is pointed at Setter.Value
        /// before ProvideValue, so the DynamicResource extension sees which setter and property it
        /// feeds. The target is then cleared so a later ProvideValue call on this context does not
        /// inherit it.
        /// </summary>
        private static Setter DynamicSetter(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string resourceKey)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            var resource = new DynamicResourceExtension(resourceKey);
            context.ProvideTargetProperty = XamlIlHelpers.SetterValueTargetProperty();
            var value = resource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            setter.Value = value;
            context.PopParent();
            return setter;
        }

        /// <summary>
        /// The function pointer is cast to nint for DeferredTransformationFactoryV3, which keeps
        /// build and the context and runs build only when template content is needed, not while the
        /// style is added. The template is pushed as parent during that call so the factory records
        /// it as the enclosing object.
        /// </summary>
        private static unsafe Setter TemplateSetter(XamlIlContext.Context<Styles> context, delegate*<IServiceProvider, object> build)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = TemplatedControl.TemplateProperty;
            var template = new ControlTemplate();
            context.PushParent(template);
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)build, context);
            context.PopParent();
            setter.Value = template;
            context.PopParent();
            return setter;
        }

        private partial class XamlClosure_2
        {
            /// <summary>
            /// Builds a fresh SolidColorBrush on each call, its colour taken from a fixed packed
            /// uint.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider prov)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(prov);
                return new global::Avalonia.Media.SolidColorBrush
                {
                    Color = global::Avalonia.Media.Color.FromUInt32(4278783247U)
                };
            }
            
            /// <summary>
            /// With a null provider, or one that has no IRootObjectProvider, the context is
            /// returned with no RootObject. If a root object is present but is not a
            /// ResourceDictionary, the cast throws InvalidCastException.
            /// </summary>
            public static XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider prov)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(prov, new object[] {
                            ((global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider)global::CompiledAvaloniaXaml.XamlIlHelper.GlassSkinNamespaceInfo.Singleton)}, "avares://VelmeVan.App/Skins/GlassSkin.axaml");
                if ((prov != null))
                {
                    object service = prov.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if ((service != null))
                    {
                        service = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)(service)).RootObject;
                        context.RootObject = ((global::Avalonia.Controls.ResourceDictionary)(service));
                    }
                }
                return context;
            }
            
            /// <summary>
            /// Returns a ControlTemplate for ContentControl whose content is produced by Build_3
            /// later, through the same deferred factory that TemplateSetter uses.
            /// </summary>
            public static unsafe object Build_2(global::System.IServiceProvider prov)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(prov);
                return new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
                {
                    TargetType = typeof(global::Avalonia.Controls.ContentControl),
                    Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&Build_3), context)
                };
            }
        }
        
        internal partial class NamespaceInfo1 : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Filled by the static constructor below on first use of the type, then shared by
            /// every context that receives it. The field is public and not readonly, so other code
            /// can replace it.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
            
            static NamespaceInfo1()
            {
                Singleton = new global::CompiledAvaloniaXaml.XamlIlHelper.NamespaceInfo1();
            }
        }
        
        internal partial class NamespaceInfo2 : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Filled by the static constructor on first use of the type, in the same way as
            /// NamespaceInfo1.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
            
            static NamespaceInfo2()
            {
                Singleton = new global::CompiledAvaloniaXaml.XamlIlHelper.NamespaceInfo2();
            }
        }
        
        internal partial class GlassSkinNamespaceInfo : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// The same one-instance pattern. CreateContext passes this instance to each
            /// resource-dictionary context it creates.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
            
            static GlassSkinNamespaceInfo()
            {
                Singleton = new global::CompiledAvaloniaXaml.XamlIlHelper.GlassSkinNamespaceInfo();
            }
        }
    }
}
