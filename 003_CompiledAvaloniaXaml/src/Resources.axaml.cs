/*
 * Two static builders each pass the service provider to CreateContext, discard its result, and
 * return a new immutable brush from the same packed color.
 */
using System;
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml
{
    public partial class ResourceDictionaryFactory
    {
        private partial class BrushBuilders
        {
            public static object BuildWhiteBrush(IServiceProvider serviceProvider)
            {
                _ = CreateContext(serviceProvider);
                // Each call yields a separate brush instance.
                return new ImmutableSolidColorBrush(0x00FFFFFFu);
            }

            public static object BuildWhiteBrushAlternate(IServiceProvider serviceProvider)
            {
                _ = CreateContext(serviceProvider);
                return new ImmutableSolidColorBrush(0x00FFFFFFu);
            }
        }
    }
}
