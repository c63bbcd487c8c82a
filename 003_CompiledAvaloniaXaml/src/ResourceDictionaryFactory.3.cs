/*
 * Creates a VirtualizingStackPanel from a service provider, records it as the context's
 * intermediate root, and returns it after an empty initialization bracket.
 */
namespace CompiledAvaloniaXaml
{
    using System;
    public partial class ResourceDictionaryFactory
    {
        partial class BrushBuilders
        {
            public static object BuildVirtualizingPanel(global::System.IServiceProvider param)
            {
                var localContext = CreateContext(param);
                localContext.IntermediateRoot = new global::Avalonia.Controls.VirtualizingStackPanel();
                // The BeginInit and EndInit calls that follow have no property assignments between
                // them.
                var obj0 = localContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj0).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)obj0).EndInit();
                return obj0;
            }
        }
    }
}
