/*
 * Creates an Avalonia resource dictionary from a service provider. A single static method builds
 * an empty dictionary, passes it and the provider to ta, then returns it.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
namespace CompiledAvaloniaXaml
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class ResourceDictionaryFactory
    {
        public static Avalonia.Controls.ResourceDictionary CreateResourceDictionary(IServiceProvider bl)
        {
            var bm = new Avalonia.Controls.ResourceDictionary();
            // This call completes before the return, so callers get the dictionary only after ta
            // has returned.
            ta(bl, bm);
            return bm;
        }
    }
}
