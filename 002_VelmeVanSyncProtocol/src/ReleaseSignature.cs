using System;
using System.Security.Cryptography;

namespace VelmeVan.Sync.Protocol;

/// <summary>
/// Verification of the detached signature published alongside a VelmeVan release
/// zip. The signature uses the NIST P-256 / ECDSA-SHA256 algorithm over the zip's exact
/// bytes, encoded as an RFC 3279 DER sequence, and is checked against the accepted
/// public key(s) below.
/// </summary>
public static class ReleaseSignature
{
    /// <summary>PEM public keys the installer/platform accepts. Listing a new key beside
    /// the old one lets both verify during a key rotation. Embedded as SPKI
    /// "-----BEGIN PUBLIC KEY-----" PEM (re-import via ECDsa.ImportFromPem).</summary>
    public static readonly string[] AcceptedPublicKeys = new[]
    {
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvpI4YgYf1rvbT022hYdWc62xS9PR\n" +
        "M0lIOCjag/I4JLIQLKPtr8RNCz60VRCOjNafA0qmi+v102zaCs7PeXGszQ==\n" +
        "-----END PUBLIC KEY-----",
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOPQLE97u62abWQcsC49VLStCGBl7\n" +
        "sZ8gYSqtTVfeYHKNDcLBfrE5uI90TDROQmxRztEnDmNqhRoG+Jg+hWTibw==\n" +
        "-----END PUBLIC KEY-----",
    };

    /// <summary>
    /// Verify <paramref name="signature"/> (DER-encoded ECDSA-P256, RFC 3279 format) over
    /// <paramref name="payload"/> using any of the accepted PEM keys. Returns false on no match.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
        => Verify(payload, signature, AcceptedPublicKeys);

    /// <summary>
    /// Inject the keys explicitly for tests. An empty key list or empty signature always
    /// returns false; unparseable PEM keys are skipped and the next key is tried.
    /// </summary>
    public static bool Verify(
        ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature, string[] publicKeysPem)
    {
        if (publicKeysPem.Length == 0)
        {
            return false;
        }
        // An empty signature cannot match any key, so no import is attempted.
        if (signature.Length == 0)
        {
            return false;
        }

        foreach (string pem in publicKeysPem)
        {
            // Blank entries are skipped, as are unreadable ones.
            if (string.IsNullOrWhiteSpace(pem))
            {
                continue;
            }

            // Each key gets its own ECDsa instance, disposed at the end of the iteration whether
            // or not it matched.
            try
            {
                using ECDsa key = ECDsa.Create();
                // Text with no PEM block raises ArgumentException, which the handler below treats
                // as an unreadable key and skips.
                key.ImportFromPem(pem.AsSpan());
                // The signature must be a DER sequence; a raw fixed-length r||s signature fails
                // here. A false result only moves on to the next key, so during a rotation either
                // the old or the new key can accept the package.
                if (key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                // malformed PEM - fall through to next accepted key
            }
            catch (CryptographicException)
            {
                // unsupported key format on this platform - skip
            }
        }

        // Reached when every key was rejected, skipped or unreadable.
        return false;
    }
}
