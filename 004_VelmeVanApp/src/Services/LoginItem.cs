using System;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// Start bei der Anmeldung über SMAppService (ab macOS 13). Das geht nur aus dem installierten
/// .app-Bundle; ohne Bundle lautet der Fehler "KeinPaket".
/// </summary>
public static class LoginItem
{
    /// <summary>
    /// SMAppServiceStatus: 1 = enabled, 2 = registered but waiting for the user's approval in
    /// System Settings; both count as switched on.
    /// </summary>
    private const nint StatusEnabled = 1;
    private const nint StatusRequiresApproval = 2;

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendInteger(nint receiver, nint selector);

    /// <summary>
    /// registerAndReturnError: / unregisterAndReturnError: — BOOL as byte, the NSError** as out.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBoolWithError(nint receiver, nint selector, out nint error);

    /// <summary>Ob das System Anmeldeobjekte über SMAppService kennt.</summary>
    public static bool IsSupported => OperatingSystem.IsMacOSVersionAtLeast(13);

    /// <summary>Ob VelmeVan gerade als Anmeldeobjekt eingetragen ist.</summary>
    public static bool IsEnabled
    {
        get
        {
            // Without a bundle there is nothing that could be registered, so nothing is asked.
            if (!IsSupported || !AppRestart.IsAvailable)
                return false;
            var service = MainAppService();
            if (service == nint.Zero)
                return false;
            var status = SendInteger(service, sel_registerName("status"));
            return status == StatusEnabled || status == StatusRequiresApproval;
        }
    }

    public static bool TryEnable(out string? error) => Change("registerAndReturnError:", out error);

    public static bool TryDisable(out string? error) => Change("unregisterAndReturnError:", out error);

    private static bool Change(string selector, out string? error)
    {
        error = null;
        if (!IsSupported)
        {
            error = new PlatformNotSupportedException().Message;
            return false;
        }
        // Checked before asking the system: from a development run SMAppService would describe
        // the dotnet host, not VelmeVan.
        if (!AppRestart.IsAvailable)
        {
            error = "KeinPaket";
            return false;
        }

        var service = MainAppService();
        if (service == nint.Zero)
        {
            error = "SMAppService";
            return false;
        }
        if (SendBoolWithError(service, sel_registerName(selector), out var nsError) != 0)
            return true;

        // The system's own explanation, e.g. that the item is not allowed.
        var description = nsError == nint.Zero
            ? nint.Zero
            : SendPointer(SendPointer(nsError, sel_registerName("localizedDescription")), sel_registerName("UTF8String"));
        error = description == nint.Zero ? selector : Marshal.PtrToStringUTF8(description);
        return false;
    }

    /// <summary>
    /// [SMAppService mainAppService], the login item of this app's own bundle. The framework is
    /// not linked by Avalonia, so it is loaded first.
    /// </summary>
    private static nint MainAppService()
    {
        if (!NativeLibrary.TryLoad("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", out _))
            return nint.Zero;
        var cls = objc_getClass("SMAppService");
        return cls == nint.Zero ? nint.Zero : SendPointer(cls, sel_registerName("mainAppService"));
    }
}
