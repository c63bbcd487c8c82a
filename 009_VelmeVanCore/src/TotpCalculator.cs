namespace VelmeVan.Core.Totp;

/// <summary>RFC 6238 codes; cheap enough to be called every second for every row.</summary>
public static class TotpCalculator
{
    /// <summary>The code for the given time (default: now), zero-padded to the digits.</summary>
    public static string GenerateCode(TotpSettings settings, DateTimeOffset? at = null) =>
        new OtpNet.Totp(settings.Secret, settings.Period, settings.Algorithm, settings.Digits)
            .ComputeTotp((at ?? DateTimeOffset.UtcNow).UtcDateTime);

    /// <summary>Time left until the current period ends, with milliseconds.</summary>
    public static TimeSpan TimeRemaining(TotpSettings settings, DateTimeOffset? at = null)
    {
        var period = settings.Period * 1000L;
        return TimeSpan.FromMilliseconds(period - (at ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() % period);
    }
}
