using System.Security.Cryptography;
using System.Text;
using VelmeVan.Sync.Protocol;

namespace VelmeVan.Tests;

public class ReleaseSignatureTests
{
    [Fact]
    public void Verify_AcceptsOwnKey_RefusesChangedPayloadAndUnlistedKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes("{\"version\":\"2.0.0\"}");
        // Verify has to accept the DER sequence form of an ECDSA P-256/SHA-256 signature.
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        // Keys are passed as SubjectPublicKeyInfo PEM; one listed key that verifies is enough.
        Assert.True(ReleaseSignature.Verify(payload, signature, [key.ExportSubjectPublicKeyInfoPem()]));

        var changed = (byte[])payload.Clone();
        // One bit flipped inside the JSON, so the payload differs by a single bit.
        changed[^2] ^= 1;
        Assert.False(ReleaseSignature.Verify(changed, signature, [key.ExportSubjectPublicKeyInfoPem()]));
        Assert.False(ReleaseSignature.Verify(payload, signature, [other.ExportSubjectPublicKeyInfoPem()]));
        // The shipped keys do not accept a signature made with the test's key.
        Assert.False(ReleaseSignature.Verify(payload, signature));
    }
}
