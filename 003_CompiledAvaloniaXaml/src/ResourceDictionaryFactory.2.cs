/*
 * Builds a FluentAvalonia icon source showing the checkmark symbol, for use as a resource
 * dictionary entry.
 */
using System;
using FluentAvalonia.UI.Controls;

namespace CompiledAvaloniaXaml;

public partial class ResourceDictionaryFactory
{
    private partial class BrushBuilders
    {
        public static object BuildCheckmarkIcon(IServiceProvider serviceProvider)
        {
            // Each call constructs a new instance; only Symbol is set, and other properties keep
            // their defaults.
            return new FASymbolIconSource
            {
                Symbol = FASymbol.Checkmark
            };
        }
    }
}
