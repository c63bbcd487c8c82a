namespace VelmeVan.App.Services;

/// <summary>
/// The application that will receive the login when the quick-search window puts
/// it there, and the way the window hands focus back to it.
///
/// The window becomes the front application while its own controls have focus,
/// so something has to remember who was frontmost before it opened and return
/// there afterwards.
/// </summary>
public static class FrontmostApplication
{
    /// <summary>An opaque identifier for the current frontmost application.</summary>
    /// <remarks>Zero off macOS, where there is no application to remember.</remarks>
    public static nint Remember() => OperatingSystem.IsMacOS() ? MacFrontmostApplication.Remember() : 0;

    /// <returns>
    /// Whether the application was still running and the request to bring it back
    /// to the front has been made.
    /// </returns>
    public static bool Restore(nint handle) => OperatingSystem.IsMacOS() && MacFrontmostApplication.Restore(handle);

    /// <summary>Drops the box an application was remembered in, once it has been returned to.</summary>
    public static void Forget(nint handle)
    {
        if (OperatingSystem.IsMacOS()) MacFrontmostApplication.Forget(handle);
    }
}
