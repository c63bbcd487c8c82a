using System;
using VelmeVan.Sync.Protocol;

namespace VelmeVan.App.Services;

/// <summary>Checks an update's signature with the shared release-signature check in Sync.Protocol.</summary>
public static class UpdateSignature
{
    /// <summary>
    /// Adds nothing to ReleaseSignature.Verify; both spans pass through as given.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature) =>
        ReleaseSignature.Verify(payload, signature);
}
