/*
 * Stores secrets as generic password items in the macOS Keychain by calling the Security and
 * CoreFoundation frameworks directly through P/Invoke. Cf resolves the framework constants once,
 * when the class is first used, and converts .NET strings and bytes to CF objects and back.
 * CfDictionary collects key/value pairs, builds one CFDictionary from them, and on dispose
 * releases that dictionary along with every CF object it was told to track. MacKeychain builds a
 * new query dictionary on each call, keyed by class, service and account, and passes it to a
 * SecItem function. It then turns the returned OSStatus into a value, a null, or a
 * SecretStoreException that carries the status.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VelmeVan.Secrets;

/// <summary>
/// CoreFoundation helpers and the Security framework's constants, looked up
/// with <c>dlsym</c>.
/// </summary>
internal static class Cf
{
    /// <summary>
    /// Mode passed to dlopen so the frameworks are bound at load time, before any dlsym lookup
    /// below runs.
    /// </summary>
    private const int RtldNow = 2;
    /// <summary>
    /// The CFStringEncoding passed to CFStringCreateWithBytes; it has to match the Encoding.UTF8
    /// bytes that String produces.
    /// </summary>
    private const uint Utf8Encoding = 0x08000100;

    /// <summary>
    /// Static initialisers run in declaration order, so both library handles exist before the
    /// constant lookups below use them.
    /// </summary>
    private static readonly nint CoreFoundationLib =
        dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", RtldNow);
    private static readonly nint SecurityLib =
        dlopen("/System/Library/Frameworks/Security.framework/Security", RtldNow);

    /// <summary>
    /// Each lookup runs during type initialisation. A missing symbol throws from Value, the runtime
    /// hands that to the first caller of Cf as a TypeInitializationException, and Cf then stays
    /// unusable for the rest of the process.
    /// </summary>
    internal static readonly nint SecClass = Value(SecurityLib, "kSecClass");
    internal static readonly nint SecClassGenericPassword = Value(SecurityLib, "kSecClassGenericPassword");
    internal static readonly nint SecAttrService = Value(SecurityLib, "kSecAttrService");
    internal static readonly nint SecAttrAccount = Value(SecurityLib, "kSecAttrAccount");
    internal static readonly nint SecValueData = Value(SecurityLib, "kSecValueData");
    internal static readonly nint SecReturnData = Value(SecurityLib, "kSecReturnData");
    internal static readonly nint SecMatchLimit = Value(SecurityLib, "kSecMatchLimit");
    internal static readonly nint SecMatchLimitOne = Value(SecurityLib, "kSecMatchLimitOne");
    internal static readonly nint BooleanTrue = Value(CoreFoundationLib, "kCFBooleanTrue");
    /// <summary>
    /// CFDictionaryCreate takes these callback tables by pointer, so the symbol's own address is
    /// kept rather than the value stored there. With the CFType callbacks, the dictionary retains
    /// its keys and values for as long as it lives.
    /// </summary>
    internal static readonly nint DictionaryKeyCallBacks = Address(CoreFoundationLib, "kCFTypeDictionaryKeyCallBacks");
    internal static readonly nint DictionaryValueCallBacks = Address(CoreFoundationLib, "kCFTypeDictionaryValueCallBacks");

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    private static extern nint dlopen(string path, int mode);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    private static extern nint dlsym(nint handle, string symbol);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithBytes")]
    private static extern nint CFStringCreateWithBytes(nint alloc, byte[] bytes, nint numBytes, uint encoding,
        bool isExternalRepresentation);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataCreate")]
    private static extern nint CFDataCreate(nint alloc, byte[] bytes, nint length);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionaryCreate")]
    internal static extern nint CFDictionaryCreate(nint alloc, nint[] keys, nint[] values, nint count,
        nint keyCallbacks, nint valueCallbacks);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    internal static extern void CFRelease(nint cf);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetBytePtr")]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetLength")]
    private static extern nint CFDataGetLength(nint data);

    // The exported symbol is a pointer to the constant; read the constant itself.
    private static nint Value(nint lib, string symbol)
    {
        var address = dlsym(lib, symbol);
        if (address == IntPtr.Zero)
        {
            // Thrown with StatusCode 0, which marks a plumbing failure rather than a Keychain
            // answer.
            throw new SecretStoreException("Symbol " + symbol + " ist in dieser macOS-Version nicht vorhanden.");
        }

        return Marshal.ReadIntPtr(address);
    }

    private static nint Address(nint lib, string symbol) => dlsym(lib, symbol);

    internal static nint String(string value)
    {
        // Encoding first gives the exact byte count that CFStringCreateWithBytes expects, not a
        // UTF-16 char count: "ä" is one char but passes 2 bytes. false means the bytes are not
        // scanned for a byte-order mark.
        var bytes = Encoding.UTF8.GetBytes(value);
        var handle = CFStringCreateWithBytes(IntPtr.Zero, bytes, bytes.Length, Utf8Encoding, false);
        if (handle == IntPtr.Zero)
        {
            throw new SecretStoreException("CFString konnte nicht angelegt werden.");
        }

        // The handle is a new reference owned by the caller; callers here hand it to
        // CfDictionary.Track so that Dispose releases it.
        return handle;
    }

    internal static nint Data(byte[] bytes)
    {
        // Same ownership as String: the caller must release the handle it gets back.
        var handle = CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
        if (handle == IntPtr.Zero)
        {
            throw new SecretStoreException("CFData konnte nicht angelegt werden.");
        }

        return handle;
    }

    internal static byte[] DataBytes(nint data)
    {
        var length = CFDataGetLength(data);
        var bytes = new byte[length];
        // For an empty CFData the byte pointer is never read, and an empty array comes back.
        if (length > 0)
        {
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, (int)length);
        }

        return bytes;
    }

    internal static void Release(nint handle)
    {
        // Accepting zero lets Dispose release a dictionary that was never built.
        if (handle != IntPtr.Zero)
        {
            CFRelease(handle);
        }
    }
}

/// <summary>
/// Collects keys and values for a <c>CFDictionary</c> and releases the
/// dictionary and every tracked value on dispose.
/// </summary>
internal sealed class CfDictionary : IDisposable
{
    /// <summary>
    /// _keys and _values stay index-aligned: Add appends to both, and Build passes them as parallel
    /// arrays of _keys.Count entries.
    /// </summary>
    private readonly List<nint> _keys = new();
    private readonly List<nint> _values = new();
    /// <summary>
    /// Holds only the handles created for this query. Constants from Cf are added untracked and are
    /// never released here.
    /// </summary>
    private readonly List<nint> _owned = new();
    private nint _dictionary;

    internal void Add(nint key, nint value)
    {
        _keys.Add(key);
        _values.Add(value);
    }

    /// <summary>
    /// Returns its argument, so a new CF object can be tracked and added in the same expression.
    /// </summary>
    internal nint Track(nint handle)
    {
        _owned.Add(handle);
        return handle;
    }

    internal nint Build()
    {
        // Built at most once: pairs added after the first Build are not in the dictionary it
        // returns.
        if (_dictionary != IntPtr.Zero) return _dictionary;

        _dictionary = Cf.CFDictionaryCreate(IntPtr.Zero, _keys.ToArray(), _values.ToArray(), _keys.Count,
            Cf.DictionaryKeyCallBacks, Cf.DictionaryValueCallBacks);
        if (_dictionary == IntPtr.Zero)
        {
            throw new SecretStoreException("CFDictionary konnte nicht angelegt werden.");
        }

        return _dictionary;
    }

    public void Dispose()
    {
        // The dictionary is released first. It holds its own retains on the values, so releasing
        // the tracked handles afterwards drops only this wrapper's references. Clearing both makes
        // a second Dispose a no-op.
        Cf.Release(_dictionary);
        _dictionary = IntPtr.Zero;
        foreach (var handle in _owned)
        {
            Cf.Release(handle);
        }

        _owned.Clear();
    }
}

/// <summary>
/// Stores secrets as generic password items in the macOS Keychain.
/// <para>
/// <c>errSecItemNotFound</c> is not an error on read or delete: the key simply
/// has no item.
/// </para>
/// </summary>
public sealed class MacKeychain : ISecretStore
{
    /// <summary>
    /// These OSStatus codes get their own handling or wording below; any other nonzero status is
    /// reported by number.
    /// </summary>
    private const int ErrSecItemNotFound = -25300;
    private const int ErrSecDuplicateItem = -25299;
    private const int ErrSecInteractionNotAllowed = -25308;
    private const int ErrSecAuthFailed = -25293;
    private const int ErrSecUserCanceled = -128;

    /// <summary>
    /// Becomes kSecAttrService on every query, so two instances with different services keep
    /// separate items under the same key.
    /// </summary>
    private readonly string _service;

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemAdd")]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemCopyMatching")]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemUpdate")]
    private static extern int SecItemUpdate(nint query, nint attributesToUpdate);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecItemDelete")]
    private static extern int SecItemDelete(nint query);

    public MacKeychain(string service = "VelmeVan")
    {
        _service = service;
    }

    public bool IsPersistent => true;
    public string DisplayName => "macOS-Schlüsselbund";

    public string? Get(string key)
    {
        Require(key);
        using var query = new CfDictionary();
        // ReturnData together with a match limit of one makes result a single CFData rather than
        // an array.
        query.Add(Cf.SecClass, Cf.SecClassGenericPassword);
        query.Add(Cf.SecAttrService, query.Track(Cf.String(_service)));
        query.Add(Cf.SecAttrAccount, query.Track(Cf.String(key)));
        query.Add(Cf.SecReturnData, Cf.BooleanTrue);
        query.Add(Cf.SecMatchLimit, Cf.SecMatchLimitOne);

        // On success, result is a new reference from a Copy call; it is released in finally after
        // decoding.
        var status = SecItemCopyMatching(query.Build(), out var result);
        if (status == ErrSecItemNotFound) return null;
        if (status != 0) throw Failure("lesen", status);
        // A success status that comes with no data is treated like a missing item.
        if (result == IntPtr.Zero) return null;

        try
        {
            return Encoding.UTF8.GetString(Cf.DataBytes(result));
        }
        finally
        {
            Cf.Release(result);
        }
    }

    public void Set(string key, string value)
    {
        Require(key);
        ArgumentNullException.ThrowIfNull(value);
        // Encoded once; the same bytes serve the add and, when the item already exists, the
        // update.
        var bytes = Encoding.UTF8.GetBytes(value);

        using (var item = new CfDictionary())
        {
            item.Add(Cf.SecClass, Cf.SecClassGenericPassword);
            item.Add(Cf.SecAttrService, item.Track(Cf.String(_service)));
            item.Add(Cf.SecAttrAccount, item.Track(Cf.String(key)));
            item.Add(Cf.SecValueData, item.Track(Cf.Data(bytes)));

            // The add is tried first. Only errSecDuplicateItem falls through, and by then the
            // using block has released the add dictionary.
            var added = SecItemAdd(item.Build(), IntPtr.Zero);
            if (added == 0) return;
            if (added != ErrSecDuplicateItem) throw Failure("schreiben", added);
        }

        // The item exists already: update its data in place.
        using var query = new CfDictionary();
        // The update query leaves out kSecValueData: SecItemUpdate matches with the first
        // dictionary and takes new values only from the second.
        query.Add(Cf.SecClass, Cf.SecClassGenericPassword);
        query.Add(Cf.SecAttrService, query.Track(Cf.String(_service)));
        query.Add(Cf.SecAttrAccount, query.Track(Cf.String(key)));

        using var update = new CfDictionary();
        update.Add(Cf.SecValueData, update.Track(Cf.Data(bytes)));

        var status = SecItemUpdate(query.Build(), update.Build());
        if (status != 0) throw Failure("aktualisieren", status);
    }

    public void Delete(string key)
    {
        Require(key);
        using var query = new CfDictionary();
        query.Add(Cf.SecClass, Cf.SecClassGenericPassword);
        query.Add(Cf.SecAttrService, query.Track(Cf.String(_service)));
        query.Add(Cf.SecAttrAccount, query.Track(Cf.String(key)));

        var status = SecItemDelete(query.Build());
        // A missing item counts as deleted, so deleting the same key twice succeeds.
        if (status is ErrSecItemNotFound or 0) return;
        throw Failure("entfernen", status);
    }

    /// <summary>
    /// A null key throws ArgumentNullException and "" throws ArgumentException, both before any CF
    /// object is created.
    /// </summary>
    private static void Require(string key) => ArgumentException.ThrowIfNullOrEmpty(key);

    private static SecretStoreException Failure(string verb, int status)
    {
        // Example: Failure("lesen", -25308) gives "Schlüsselbund konnte den Eintrag nicht lesen:
        // Der Schlüsselbund ist gesperrt und konnte nicht nachfragen." An unlisted status such as
        // -1 ends in "Status -1.".
        var detail = status switch
        {
            ErrSecInteractionNotAllowed => "Der Schlüsselbund ist gesperrt und konnte nicht nachfragen.",
            ErrSecAuthFailed => "Der Schlüsselbund hat die Anmeldung abgelehnt.",
            ErrSecUserCanceled => "Die Abfrage wurde abgebrochen.",
            _ => $"Status {status}.",
        };

        // The status is passed on so callers can tell a Keychain answer, which is nonzero, from a
        // Cf failure, which carries 0.
        return new SecretStoreException("Schlüsselbund konnte den Eintrag nicht " + verb + ": " + detail, status);
    }
}
