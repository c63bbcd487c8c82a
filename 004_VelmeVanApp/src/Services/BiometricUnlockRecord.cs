namespace VelmeVan.App.Services;

/// <summary>
/// One database's biometric unlock record. Reference material only -
/// the secrets live in the Keychain, and nothing here may be logged.
/// </summary>
public sealed class BiometricUnlockRecord
{
    /// <summary>The person declined to finish setup.</summary>
    public bool IsDeclined { get; set; }

    /// <summary>When the record was written.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>Path of the protected database.</summary>
    public string DatabasePath { get; set; } = string.Empty;

    /// <summary>Stored-secret account name.</summary>
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>Encrypted stored secret.</summary>
    public string Ciphertext { get; set; } = string.Empty;

    /// <summary>The enrollment state of the record.</summary>
    public string EnrollmentState { get; set; } = string.Empty;
}
