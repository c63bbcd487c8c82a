using System.Runtime.InteropServices;

namespace VelmeVan.Secrets;

/// <summary>
/// Touch ID, called straight through <c>LocalAuthentication</c>.
/// <para>
/// When the framework cannot be loaded, the gate is replaced by one that
/// reports itself unavailable instead of throwing.
/// </para>
/// </summary>
public static class BiometricGate
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so Create runs at most once and every caller shares its
    /// result.
    /// </summary>
    private static readonly Lazy<IBiometricGate> Instance = new(Create);

    public static IBiometricGate Current => Instance.Value;

    private static IBiometricGate Create()
    {
        var native = new MacBiometricGate();
        try
        {
            // Reading IsAvailable forces the libobjc and libSystem imports to bind now, so a
            // missing library or entry point is caught here once instead of on later calls.
            _ = native.IsAvailable;
            return native;
        }
        catch (DllNotFoundException)
        {
            return new UnavailableBiometricGate("LocalAuthentication ließ sich nicht laden.");
        }
        catch (EntryPointNotFoundException)
        {
            return new UnavailableBiometricGate("LocalAuthentication ließ sich nicht laden.");
        }
    }
}
