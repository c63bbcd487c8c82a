/*
 * Carries the outcome of one hot-key registration: success with an empty reason, or failure with a
 * caller-supplied reason.
 */
namespace VelmeVan.App.Services;

/// <summary>
/// Ergebnis einer einzelnen Hot-Key-Registrierung.
/// </summary>
public readonly record struct HotkeyRegistration(bool Ok, string Reason)
{
    public static HotkeyRegistration Success => new(true, string.Empty);
    public static HotkeyRegistration Failed(string reason) => new(false, reason);
}
