using System.Runtime.InteropServices;

namespace VelmeVan.Secrets;

/// <summary>
/// Picks the macOS Keychain, or a store that lasts only for this session when
/// the Keychain API cannot be set up.
/// </summary>
public static class SecretStore
{
    private static readonly Lazy<ISecretStore> Instance = new(Create);

    public static ISecretStore Current => Instance.Value;

    private static ISecretStore Create()
    {
        var native = new MacKeychain();
        try
        {
            // The probe key need not exist; a not-found status is a normal null, proving the API
            // works.
            _ = native.Get("velmevan.probe");
            return native;
        }
        catch (SecretStoreException ex) when (ex.StatusCode == 0)
        {
            // No Keychain status: the CoreFoundation/Security plumbing itself failed.
            return new InMemorySecretStore();
        }
        catch (SecretStoreException)
        {
            // A real Keychain status means the API itself works, so the persistent store is kept
            // despite this refusal.
            return native;
        }
        catch (DllNotFoundException)
        {
            return new InMemorySecretStore();
        }
        catch (EntryPointNotFoundException)
        {
            return new InMemorySecretStore();
        }
        catch (TypeInitializationException)
        {
            // The framework handles and constants could not be loaded.
            return new InMemorySecretStore();
        }
    }
}
