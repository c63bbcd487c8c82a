using System;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

public static partial class MacSystemLock
{
    /// <summary>
    /// Der Block, den die Beobachter aufrufen: ein globales Blockobjekt mit <see cref="Notify"/>
    /// als Einsprung, einmal gebaut und für die Laufzeit des Prozesses behalten, damit
    /// Foundation es kopieren oder halten darf.
    /// </summary>
    /// <returns>Der Block, oder 0, wenn er sich nicht bauen lässt (auch außerhalb von macOS,
    /// wo libSystem fehlt).</returns>
    private static unsafe nint NotifyBlock()
    {
        if (_block != nint.Zero)
        {
            return _block;
        }

        nint isa;
        try
        {
            isa = dlsym(RtldDefault, "_NSConcreteGlobalBlock");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return nint.Zero;
        }
        if (isa == nint.Zero)
        {
            return nint.Zero;
        }

        var descriptor = (BlockDescriptor*)NativeMemory.Alloc((nuint)sizeof(BlockDescriptor));
        *descriptor = new BlockDescriptor { Reserved = 0, Size = (nuint)sizeof(BlockLiteral) };

        var literal = (BlockLiteral*)NativeMemory.Alloc((nuint)sizeof(BlockLiteral));
        *literal = new BlockLiteral
        {
            Isa = isa,
            Flags = 1 << 28, // BLOCK_IS_GLOBAL
            Reserved = 0,
            Invoke = (nint)(delegate* unmanaged<void*, void*, void>)&Notify,
            Descriptor = (nint)descriptor,
        };
        return _block = (nint)literal;
    }
}
