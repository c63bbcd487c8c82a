namespace VelmeVan.Secrets;

/// <summary>
/// A verification prompt in front of the secrets.
/// </summary>
public interface IBiometricGate
{
    /// <summary>
    /// False means AuthenticateAsync will not succeed without a change in device setup.
    /// </summary>
    bool IsAvailable { get; }
    string DisplayName { get; }
    Task<BiometricResult> AuthenticateAsync(string reason);

    /// <summary>
    /// An opaque byte string describing the current enrollment, to pin and
    /// compare, or <see langword="null"/> when it cannot be read.
    /// </summary>
    byte[]? EnrollmentState { get; }
}

/// <summary>
/// Stands in when biometrics cannot be used at all; every prompt reports why.
/// </summary>
public sealed class UnavailableBiometricGate : IBiometricGate
{
    /// <summary>
    /// Returned as the message of every Unavailable result.
    /// </summary>
    private readonly string _why;

    public UnavailableBiometricGate(string why)
    {
        _why = why;
    }

    public bool IsAvailable => false;
    public string DisplayName => "nicht verfügbar";
    public byte[]? EnrollmentState => null;

    /// <summary>
    /// Completes synchronously without prompting; reason is ignored.
    /// </summary>
    public Task<BiometricResult> AuthenticateAsync(string reason) =>
        Task.FromResult(BiometricResult.Unavailable(_why));
}
