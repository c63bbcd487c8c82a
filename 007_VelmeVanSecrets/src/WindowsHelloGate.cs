/*
 * Wraps Windows Hello as an IBiometricGate by reaching the WinRT UserConsentVerifier through raw
 * combase calls instead of projected types. Factory turns the class name into an HSTRING, asks
 * RoGetActivationFactory for the requested interface and deletes the string again. QueryInterface
 * and Slot let the class move between interfaces and read vtable entries by index. The IIDs of the
 * two generic async operations are computed once, when the type is first used, through WinRtIid.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VelmeVan.Secrets;

/// <summary>
/// Windows Hello als Freigabe-Prompt - Gesicht, Fingerabdruck oder PIN - über den
/// WinRT-UserConsentVerifier. Die Aktivierungsfabrik wird direkt über combase geholt.
/// </summary>
public sealed partial class WindowsHelloGate : IBiometricGate
{
    // IIDs der UserConsentVerifier-Statics, des Interop-Interfaces, von IAsyncInfo und der
    // beiden IAsyncOperation-Instanzen (über WinRtIid.ForSignature berechnet).
    private static readonly Guid IidStatics = new("AF4F3F91-564C-4DDC-B8B5-973447627C65");
    private static readonly Guid IidInterop = new("39E050C3-4E74-441A-8DC0-B81104DF949C");
    private static readonly Guid IidAsyncInfo = new("00000036-0000-0000-C000-000000000046");
    /// <summary>
    /// These IIDs are derived rather than fixed: each is the version 5 UUID of a pinterface
    /// signature built from the enum's full WinRT name, so any change to that name string yields a
    /// different IID.
    /// </summary>
    private static readonly Guid IidAvailabilityOperation = WinRtIid.ForSignature(
        WinRtIid.AsyncOperationOfEnum("Windows.Security.Credentials.UI.UserConsentVerifierAvailability"));
    private static readonly Guid IidVerificationOperation = WinRtIid.ForSignature(
        WinRtIid.AsyncOperationOfEnum("Windows.Security.Credentials.UI.UserConsentVerificationResult"));

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, uint length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);

    public string DisplayName => "Windows Hello";

    public bool IsAvailable
    {
        // Only a check result of 0 counts as available, and any exception is swallowed as false,
        // so callers never learn why Windows Hello is unavailable.
        get { try { return CheckAvailability(TimeSpan.FromSeconds(3)) == 0; } catch { return false; } }
    }

    /// <summary>Hash der SID des aktuellen Windows-Kontos.</summary>
    public byte[]? EnrollmentState
    {
        get
        {
            // The value is the SHA-256 of a fixed prefix plus the account SID, so it changes when
            // the Windows account changes and is null when the identity has no user SID.
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            return sid is null ? null
                : System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("windows-hello:" + sid));
        }
    }

    /// <summary>Die Aktivierungsfabrik der WinRT-Klasse UserConsentVerifier.</summary>
    private static nint Factory(Guid iid)
    {
        Marshal.ThrowExceptionForHR(
            WindowsCreateString("Windows.Security.Credentials.UI.UserConsentVerifier",
                                (uint)"Windows.Security.Credentials.UI.UserConsentVerifier".Length, out var hClass));
        // The HSTRING is deleted in finally whether activation succeeds or throws, and the
        // returned factory pointer belongs to the caller.
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hClass, ref iid, out var factory));
            return factory;
        }
        finally { WindowsDeleteString(hClass); }
    }

    /// <summary>
    /// Marshal.QueryInterface adds a reference on success, so the caller must release the returned
    /// pointer; a failing HRESULT is thrown instead of returning zero.
    /// </summary>
    private static nint QueryInterface(nint unknown, Guid iid)
    {
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, ref iid, out var result));
        return result;
    }

    /// <summary>Vtable-Eintrag i eines COM-Objekts (IUnknown: 0..2).</summary>
    private static unsafe nint Slot(nint comObject, int index)
        => Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), index * nint.Size);
}
