/*
 * Defines the biometric result types, a fallback secret store that lives only in process memory,
 * and the exception the Keychain code throws. It also implements Touch ID by sending Objective-C
 * messages to LAContext through objc_msgSend. AuthenticateAsync lets one prompt run at a time,
 * stores a TaskCompletionSource in the static _pending field, and passes evaluatePolicy a
 * hand-built global block whose invoke pointer is the unmanaged Reply method. When the framework
 * calls that block, Reply reads _pending and completes it with a result mapped from the NSError
 * code; the waiting call then clears _pending and releases the context. If no reply arrives within
 * five minutes, the context is invalidated.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace VelmeVan.Secrets;

/// <summary>
/// Cancelled marks a choice by the user, the app or the system. Failed marks an attempt that ran
/// and did not pass, or an unmapped error. Unavailable marks a device that cannot verify at all.
/// </summary>
public enum BiometricOutcome
{
    Success,
    Cancelled,
    Failed,
    Unavailable,
}

/// <summary>
/// What the verification came to, plus the raw <c>LAError</c> code when there
/// was one.
/// </summary>
public sealed record BiometricResult(BiometricOutcome Outcome, string? Message = null, long Code = 0)
{
    public bool IsSuccess => Outcome == BiometricOutcome.Success;

    /// <summary>
    /// One shared instance; being a record, it still compares equal to any other success result
    /// with the same message and code.
    /// </summary>
    public static BiometricResult Success { get; } = new(BiometricOutcome.Success);

    /// <summary>
    /// Carries code 0, unlike the results Describe builds from an LAError code.
    /// </summary>
    public static BiometricResult Unavailable(string message) =>
        new(BiometricOutcome.Unavailable, message);
}

public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// Ordinal keys, so "Token" and "token" are separate entries. The concurrent dictionary lets
    /// calls from several threads interleave without further locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public bool IsPersistent => false;
    public string DisplayName => "nur für diese Sitzung";

    /// <summary>
    /// No key check here: an empty key returns null because Set never stores one, and a null key
    /// makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public string? Get(string key) =>
        _values.TryGetValue(key, out var value) ? value : null;

    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        // Indexer assignment overwrites an existing value, the same add-or-update behaviour as
        // MacKeychain.Set.
        _values[key] = value;
    }

    /// <summary>
    /// Removing a key that is absent is a silent no-op, as in MacKeychain.Delete.
    /// </summary>
    public void Delete(string key) => _values.TryRemove(key, out _);
}

public sealed class SecretStoreException : Exception
{
    /// <summary>
    /// Stays 0 unless a Keychain call returned a status; SecretStore.Create uses 0 to fall back to
    /// the in-memory store.
    /// </summary>
    public int StatusCode { get; }
    public SecretStoreException(string message, int statusCode = 0) : base(message) =>
        StatusCode = statusCode;
}

/// <summary>
/// Touch ID through <c>LocalAuthentication</c>, reached via libobjc's
/// <c>objc_msgSend</c>. One prompt at a time; each <c>LAContext</c> lives for
/// exactly one evaluation.
/// </summary>
public sealed partial class MacBiometricGate : IBiometricGate
{
    // LAPolicyDeviceOwnerAuthentication.
    private const int Policy = 2;
    private const int RtldLazy = 1;

    /// <summary>
    /// The LAError codes that Describe maps; any other code becomes a Failed result that shows the
    /// number.
    /// </summary>
    private const long LaAuthenticationFailed = -1;
    private const long LaUserCancel = -2;
    private const long LaUserFallback = -3;
    private const long LaSystemCancel = -4;
    private const long LaPasscodeNotSet = -5;
    private const long LaBiometryNotAvailable = -6;
    private const long LaBiometryNotEnrolled = -7;
    private const long LaBiometryLockout = -8;
    private const long LaAppCancel = -9;

    // dlsym's pseudo-handle for the current image.
    private static readonly nint RtldDefault = new(-2);
    /// <summary>
    /// Held from before the context is created until after it is released, so _pending and the
    /// reply block serve one evaluation at a time.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Static because Reply is a static unmanaged entry point and the global block captures
    /// nothing. It is set before evaluatePolicy is sent and cleared before the context is released.
    /// </summary>
    private static TaskCompletionSource<BiometricResult>? _pending;
    /// <summary>
    /// Zero until the first AuthenticateAsync builds the block; from then on, every evaluation is
    /// passed the same pointer.
    /// </summary>
    private static nint _replyBlock;

    // ---- libobjc ------------------------------------------------------------
    // objc_msgSend is entered through one declared signature per shape it is
    // called with.

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    // (receiver, selector) -> id   e.g. [LAContext alloc]
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    // (receiver, selector, pointer) -> id   e.g. stringWithUTF8String:
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint argument);

    // (receiver, selector) -> void     e.g. [context release]
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(nint receiver, nint selector);

    // (receiver, selector) -> NSUInteger   e.g. [error code], [domainState length]
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendCount(nint receiver, nint selector);

    // canEvaluatePolicy:error: — (receiver, selector, NSInteger, NSError**) -> BOOL.
    // NSInteger is pointer-sized on every supported Mac; 2 is deviceOwnerAuthentication.
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBool(nint receiver, nint selector, nint policy, nint error);

    // evaluatePolicy:localizedReason:reply: — (receiver, selector, NSInteger,
    // NSString*, block*) -> void.
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendEvaluate(nint receiver, nint selector, nint policy,
        nint reason, nint replyBlock);

    // ---- libSystem ----------------------------------------------------------
    // objc_getClass("LAContext") returns nil until LocalAuthentication is loaded.

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    private static extern nint dlopen(string path, int mode);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    private static extern nint dlsym(nint handle, string symbol);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    public string DisplayName => "Touch ID";

    public bool IsAvailable
    {
        get
        {
            // A throwaway context per call; a framework that cannot be loaded gives false here
            // instead of throwing.
            var context = CreateContext();
            if (context == IntPtr.Zero) return false;
            try
            {
                // IntPtr.Zero for the NSError** discards the reason. The BOOL comes back as one
                // byte, and any nonzero value means yes.
                return SendBool(context, sel_registerName("canEvaluatePolicy:error:"),
                    Policy, IntPtr.Zero) != 0;
            }
            finally
            {
                Release(context);
            }
        }
    }

    /// <summary>
    /// The context's <c>evaluatedPolicyDomainState</c> as bytes, or
    /// <see langword="null"/> when the policy cannot be evaluated or the state
    /// is empty. Read without issuing a prompt.
    /// </summary>
    public byte[]? EnrollmentState
    {
        get
        {
            var context = CreateContext();
            if (context == IntPtr.Zero) return null;
            try
            {
                // Checked first, so the domain state is read only from a context that can evaluate
                // the policy.
                if (SendBool(context, sel_registerName("canEvaluatePolicy:error:"),
                        Policy, IntPtr.Zero) == 0)
                {
                    return null;
                }

                var domainState = Send(context, sel_registerName("evaluatedPolicyDomainState"));
                if (domainState == IntPtr.Zero) return null;

                var length = SendCount(domainState, sel_registerName("length"));
                // A zero-length NSData gives null rather than an empty array, so callers never pin
                // an empty state.
                if (length <= 0) return null;

                var bytes = Send(domainState, sel_registerName("bytes"));
                if (bytes == IntPtr.Zero) return null;

                // Copied into managed memory inside the try, before the finally releases the
                // context the NSData came from.
                var state = new byte[length];
                Marshal.Copy(bytes, state, 0, (int)length);
                return state;
            }
            finally
            {
                Release(context);
            }
        }
    }

    public async Task<BiometricResult> AuthenticateAsync(string reason)
    {
        // One prompt at a time. A second LAContext while one is pending is undefined.
        await OneAtATime.WaitAsync().ConfigureAwait(false);
        try
        {
            // Created while the semaphore is held, so no second context exists while an evaluation
            // is pending.
            var context = CreateContext();
            if (context == IntPtr.Zero)
            {
                // Returned from inside the outer try, so the semaphore is still released.
                return BiometricResult.Unavailable("LocalAuthentication ließ sich nicht laden.");
            }

            try
            {
                // RunContinuationsAsynchronously keeps the waiting code from running inline on the
                // framework's thread inside Reply.
                var pending = new TaskCompletionSource<BiometricResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Stored before evaluatePolicy is sent, so a reply that arrives immediately still
                // finds it.
                _pending = pending;

                // stringWithUTF8String: hands back an autoreleased string; the
                // pool drains it once evaluatePolicy: has been called.
                var pool = objc_autoreleasePoolPush();
                try
                {
                    SendEvaluate(context, sel_registerName("evaluatePolicy:localizedReason:reply:"),
                        Policy, NsString(reason), ReplyBlock());
                }
                finally
                {
                    objc_autoreleasePoolPop(pool);
                }

                try
                {
                    // The framework may never answer; a forgotten prompt must
                    // not hold the gate.
                    return await pending.Task.WaitAsync(ReplyTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // Invalidating cancels the prompt in the framework. A reply that still arrives
                    // either completes a task nobody awaits any more or finds _pending null.
                    SendVoid(context, sel_registerName("invalidate"));
                    // Reported as Cancelled with code 0, the same outcome as a user cancel, so a
                    // timed-out prompt is not treated as a fault.
                    return new BiometricResult(BiometricOutcome.Cancelled);
                }
            }
            finally
            {
                // The context lives for exactly one evaluation.
                _pending = null;
                // Runs on every path, including a timeout or an exception thrown while building
                // the reply block.
                Release(context);
            }
        }
        finally
        {
            // Released last, after the context is gone, which lets the next waiting prompt start.
            OneAtATime.Release();
        }
    }

    // ---- reply trampoline ---------------------------------------------------

    [UnmanagedCallersOnly]
    private static unsafe void Reply(void* block, byte success, void* error)
    {
        // Read once into a local, so AuthenticateAsync clearing the field at the same moment
        // cannot cause a null dereference partway through.
        var pending = _pending;
        // A reply that arrives with no evaluation waiting is dropped.
        if (pending is null) return;

        try
        {
            if (success != 0)
            {
                // TrySetResult ignores any later attempt to complete the same task.
                pending.TrySetResult(BiometricResult.Success);
                return;
            }

            // A failure with no NSError gives code 0, which Describe maps to Failed with "Touch ID
            // meldet Fehler 0.".
            var code = error != null ? (long)SendCount((nint)error, sel_registerName("code")) : 0L;
            pending.TrySetResult(Describe(code));
        }
        catch (Exception exception)
        {
            // Exceptions must not cross back into native code from an UnmanagedCallersOnly method,
            // so an error while reading the code becomes a Failed result.
            pending.TrySetResult(new BiometricResult(BiometricOutcome.Failed, exception.Message));
        }
    }

    /// <summary>
    /// Example: -2 gives Cancelled with no message and Code -2. -8 gives Failed with the lockout
    /// text. An unlisted -10 gives Failed with "Touch ID meldet Fehler -10.".
    /// </summary>
    private static BiometricResult Describe(long code) => code switch
    {
        LaAppCancel or
        LaSystemCancel or
        LaUserFallback or
        LaUserCancel =>
            // LAErrorAppCancel / SystemCancel / UserFallback / UserCancel - a decision, not a fault.
            new BiometricResult(BiometricOutcome.Cancelled, null, code),
        LaAuthenticationFailed =>
            new BiometricResult(BiometricOutcome.Failed, "Der Fingerabdruck wurde nicht erkannt.", code),
        LaBiometryLockout =>
            new BiometricResult(BiometricOutcome.Failed,
                "Touch ID ist nach zu vielen Versuchen gesperrt - einmal mit dem Gerätekennwort anmelden.", code),
        LaBiometryNotEnrolled =>
            new BiometricResult(BiometricOutcome.Unavailable, "Für diesen Mac ist kein Fingerabdruck hinterlegt.", code),
        LaBiometryNotAvailable =>
            new BiometricResult(BiometricOutcome.Unavailable, "Dieser Mac bietet Touch ID nicht an.", code),
        LaPasscodeNotSet => new BiometricResult(BiometricOutcome.Unavailable,
            "Für diesen Mac ist kein Anmeldekennwort gesetzt.", code),
        _ => new BiometricResult(BiometricOutcome.Failed, $"Touch ID meldet Fehler {code}.", code),
    };

    // ---- plumbing -----------------------------------------------------------

    private static nint CreateContext()
    {
        // Loaded on every call so that objc_getClass can find LAContext; a failed load returns
        // zero instead of throwing.
        if (dlopen("/System/Library/Frameworks/LocalAuthentication.framework/LocalAuthentication",
            RtldLazy) == IntPtr.Zero) return IntPtr.Zero;

        var contextClass = objc_getClass("LAContext");
        if (contextClass == IntPtr.Zero) return IntPtr.Zero;

        // alloc followed by init gives a context this code owns, balanced by exactly one Release.
        var allocated = Send(contextClass, sel_registerName("alloc"));
        if (allocated == IntPtr.Zero) return IntPtr.Zero;

        // init may return zero; every caller checks for that, the same as a missing class.
        return Send(allocated, sel_registerName("init"));
    }

    private static void Release(nint instance)
    {
        if (instance != IntPtr.Zero)
        {
            // Sent once for each nonzero context that CreateContext handed out.
            SendVoid(instance, sel_registerName("release"));
        }
    }

    private static nint NsString(string value)
    {
        // A null-terminated UTF-8 copy in unmanaged memory for stringWithUTF8String:, zeroed and
        // freed as soon as the call returns.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            // The returned NSString is autoreleased, so it is valid only inside the pool that
            // AuthenticateAsync pushes around the evaluate call.
            return Send(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUTF8(utf8);
        }
    }

    // ---- manual Blocks ABI --------------------------------------------------

    // Block_literal_1, as laid out by the Blocks ABI: isa, flags, reserved,
    // invoke, descriptor.
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockLiteral
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        /// <summary>
        /// Size is the byte size of BlockLiteral: 32 in a 64-bit process (8 + 4 + 4 + 8 + 8).
        /// </summary>
        public nuint Reserved;
        public nuint Size;
    }

    /// <summary>
    /// A global block whose invoke is Reply. Built once and kept for the process lifetime, so the
    /// framework may copy or retain it freely.
    /// </summary>
    private static unsafe nint ReplyBlock()
    {
        // No lock is needed: this is reached only from AuthenticateAsync while OneAtATime is held,
        // so two threads never build it at once.
        if (_replyBlock != IntPtr.Zero) return _replyBlock;

        // Looked up by name across the loaded images. If it is missing, the exception propagates
        // out of AuthenticateAsync after its finally blocks run.
        var isa = dlsym(RtldDefault, "_NSConcreteGlobalBlock");
        if (isa == IntPtr.Zero) throw new EntryPointNotFoundException("_NSConcreteGlobalBlock");

        // Neither allocation is ever freed; the literal's pointer is cached in _replyBlock and
        // reused for every later evaluation.
        var descriptor = (BlockDescriptor*)Marshal.AllocHGlobal(sizeof(BlockDescriptor));
        *descriptor = new BlockDescriptor { Reserved = 0, Size = (nuint)sizeof(BlockLiteral) };

        var literal = (BlockLiteral*)Marshal.AllocHGlobal(sizeof(BlockLiteral));
        *literal = new BlockLiteral
        {
            Isa = isa,
            Flags = 1 << 28,    // BLOCK_IS_GLOBAL
            Reserved = 0,
            Invoke = (nint)(delegate* unmanaged<void*, byte, void*, void>)&Reply,
            Descriptor = (nint)descriptor,
        };
        return _replyBlock = (nint)literal;
    }
}
