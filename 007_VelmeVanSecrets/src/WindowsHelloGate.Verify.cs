using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeVan.Secrets;

public sealed partial class WindowsHelloGate
{
    /// <summary>Obergrenze für das Warten auf den Hello-Prompt.</summary>
    private static readonly TimeSpan VerifyTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// UserConsentVerifier.CheckAvailabilityAsync, blockierend bis zum Ergebnis oder zur Frist.
    /// Liefert den UserConsentVerifierAvailability-Wert (0 = Available).
    /// </summary>
    private static unsafe int CheckAvailability(TimeSpan timeout)
    {
        // The factory pointer belongs to this method and is released in the finally block, also
        // when the call below fails.
        var statics = Factory(IidStatics);
        try
        {
            // IUserConsentVerifierStatics: slot 6 is CheckAvailabilityAsync (after IUnknown and IInspectable).
            nint operation;
            Marshal.ThrowExceptionForHR(
                ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(statics, 6))(statics, &operation));
            // Await releases the operation on every path, so it is not released here.
            return Await(operation, IidAvailabilityOperation, timeout);
        }
        finally { Marshal.Release(statics); }
    }

    /// <summary>
    /// Runs on a pool thread because Await blocks in a polling loop for up to five minutes.
    /// </summary>
    public Task<BiometricResult> AuthenticateAsync(string reason) => Task.Run(() =>
    {
        // Only the timeout gives Cancelled here. An OperationCanceledException from Await gives
        // Failed, like any other exception. Results 4 (DeviceBusy) and 5 (RetriesExhausted) reach
        // the default arm.
        int result;
        try { result = RequestVerification(reason); }
        catch (TimeoutException) { return new BiometricResult(BiometricOutcome.Cancelled); }
        catch (Exception exception) { return new BiometricResult(BiometricOutcome.Failed, exception.Message); }

        // UserConsentVerificationResult: Verified, DeviceNotPresent, NotConfiguredForUser,
        // DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled.
        return result switch
        {
            0 => BiometricResult.Success,
            1 => new BiometricResult(BiometricOutcome.Unavailable, "Kein Windows-Hello-Gerät vorhanden.", result),
            2 => new BiometricResult(BiometricOutcome.Unavailable, "Windows Hello ist für dieses Konto nicht eingerichtet.", result),
            3 => new BiometricResult(BiometricOutcome.Unavailable, "Windows Hello ist per Richtlinie abgeschaltet.", result),
            6 => new BiometricResult(BiometricOutcome.Cancelled, null, result),
            _ => new BiometricResult(BiometricOutcome.Failed, $"Windows Hello meldet Ergebnis {result}.", result),
        };
    });

    /// <summary>
    /// IUserConsentVerifierInterop.RequestVerificationForWindowAsync, damit der Prompt zum
    /// Programmfenster gehört.
    /// </summary>
    private static unsafe int RequestVerification(string reason)
    {
        var window = Process.GetCurrentProcess().MainWindowHandle;
        var factory = Factory(IidInterop);
        try
        {
            // A null reason throws at reason.Length, and AuthenticateAsync turns that into Failed.
            // The inner try starts after this check, so the string is deleted only if it was
            // created.
            Marshal.ThrowExceptionForHR(WindowsCreateString(reason, (uint)reason.Length, out var message));
            try
            {
                // Slot 6: RequestVerificationForWindowAsync(HWND, HSTRING, REFIID, void**).
                var iid = IidVerificationOperation;
                nint operation;
                Marshal.ThrowExceptionForHR(
                    ((delegate* unmanaged[Stdcall]<nint, nint, nint, Guid*, nint*, int>)Slot(factory, 6))(
                        factory, window, message, &iid, &operation));
                // The HSTRING lives until Await returns, that is, until the prompt has ended or
                // timed out.
                return Await(operation, IidVerificationOperation, VerifyTimeout);
            }
            finally { WindowsDeleteString(message); }
        }
        finally { Marshal.Release(factory); }
    }

    /// <summary>
    /// Wartet über IAsyncInfo auf eine IAsyncOperation&lt;Enum&gt;, holt das Ergebnis und gibt
    /// die Operation frei. Läuft die Frist ab, wird sie abgebrochen und TimeoutException geworfen.
    /// </summary>
    private static unsafe int Await(nint operation, Guid iid, TimeSpan timeout)
    {
        try
        {
            var typed = QueryInterface(operation, iid);
            var info = QueryInterface(operation, IidAsyncInfo);
            try
            {
                // IAsyncInfo: 7 get_Status, 8 get_ErrorCode, 9 Cancel, 10 Close.
                // AsyncStatus: 0 Started, 1 Completed, 2 Canceled, 3 Error.
                var watch = Stopwatch.StartNew();
                int status;
                // Polls every 20 ms, so the five-minute limit allows about 15,000 polls.
                while (true)
                {
                    Marshal.ThrowExceptionForHR(
                        ((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, 7))(info, &status));
                    if (status != 0) break;
                    // The HRESULT of Cancel is ignored. The finally blocks still release both
                    // interfaces and the operation.
                    if (watch.Elapsed >= timeout)
                    {
                        ((delegate* unmanaged[Stdcall]<nint, int>)Slot(info, 9))(info);
                        throw new TimeoutException("Windows Hello hat nicht rechtzeitig geantwortet.");
                    }
                    Thread.Sleep(20);
                }

                if (status == 3)
                {
                    int error;
                    Marshal.ThrowExceptionForHR(
                        ((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, 8))(info, &error));
                    Marshal.ThrowExceptionForHR(error);
                }
                if (status == 2) throw new OperationCanceledException();

                // IAsyncOperation<T>: 6 put_Completed, 7 get_Completed, 8 GetResults.
                int result;
                // GetResults is read only for status 1 (Completed), since Error and Canceled have
                // thrown above.
                Marshal.ThrowExceptionForHR(
                    ((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(typed, 8))(typed, &result));
                ((delegate* unmanaged[Stdcall]<nint, int>)Slot(info, 10))(info);
                return result;
            }
            finally
            {
                // The queried interfaces are released first. The outer finally releases the
                // operation itself last.
                Marshal.Release(info);
                Marshal.Release(typed);
            }
        }
        finally { Marshal.Release(operation); }
    }
}
