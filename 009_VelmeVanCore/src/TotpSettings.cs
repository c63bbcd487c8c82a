using OtpNet;

namespace VelmeVan.Core.Totp;

/// <summary>
/// The TOTP parameters of one entry: the shared secret, the period in seconds, the number of
/// digits and the HMAC algorithm (RFC 6238 defaults: 30 s, 6 digits, SHA-1).
/// </summary>
public sealed record TotpSettings(byte[] Secret, int Period = 30, int Digits = 6, OtpHashMode Algorithm = OtpHashMode.Sha1);
