/*
 * Scans the command-line arguments for a flag that asks the app to start hidden.
 */
using System;

namespace VelmeVan.App;

/// <summary>
/// Die Startoptionen aus der Kommandozeile.
/// </summary>
public static class StartupOptions
{
    public static bool StartHidden { get; private set; }

    public static void Read(string[] args)
    {
        foreach (var arg in args)
        {
            // Either spelling matches regardless of case; once set, the flag stays true.
            if (string.Equals(arg, "--hintergrund", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase))
                StartHidden = true;
        }
    }
}
