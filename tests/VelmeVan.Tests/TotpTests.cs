using System.Text;
using KeePassLib;
using KeePassLib.Security;
using OtpNet;
using VelmeVan.Core.Totp;

namespace VelmeVan.Tests;

public class TotpTests
{
    [Fact]
    public void GenerateCode_MatchesRfc6238Sha1Vectors_ZeroPadded()
    {
        // With a 30-second step and 8 digits, each code below is fixed by the ASCII secret and the
        // Unix time alone.
        var settings = new TotpSettings(Encoding.ASCII.GetBytes("12345678901234567890"), 30, 8);

        Assert.Equal("94287082", TotpCalculator.GenerateCode(settings, DateTimeOffset.FromUnixTimeSeconds(59)));
        // This expected code starts with a zero, so it only matches if the result is padded to 8
        // digits rather than formatted as a plain number.
        Assert.Equal("07081804", TotpCalculator.GenerateCode(settings, DateTimeOffset.FromUnixTimeSeconds(1111111109)));
        // Second 59 falls in the step from 30 to 60, so 60 − 59 = 1 second is left.
        Assert.Equal(TimeSpan.FromSeconds(1), TotpCalculator.TimeRemaining(settings, DateTimeOffset.FromUnixTimeSeconds(59)));
    }

    [Fact]
    public void SetupFromUri_WrittenToEntry_ReadsBackAndRemoves()
    {
        var setup = TotpFieldCodec.TryParseSetupInput(
            "otpauth://totp/Site:me?secret=JBFHX9CSUMMI2IFV&period=60&digits=8&algorithm=SHA256")!;
        var entry = new PwEntry(true, true);
        // A classic field is present before Write, and it must be gone afterwards, so only one
        // stored form remains.
        entry.Strings.Set("TimeOtp-Secret-Base32", new ProtectedString(false, "GEZDGNBV"));

        TotpFieldCodec.Write(entry, setup);
        var read = TotpFieldCodec.TryRead(entry)!;

        Assert.Equal(setup.Secret, read.Secret);
        Assert.Equal(new TotpSettings(read.Secret, 60, 8, OtpHashMode.Sha256), read);
        Assert.Equal("JBFHX9CSUMMI2IFV", TotpFieldCodec.SecretAsBase32(read));
        // The "otp" field Write creates must be stored protected.
        Assert.True(entry.Strings.Get("otp")!.IsProtected);
        Assert.Null(entry.Strings.Get("TimeOtp-Secret-Base32"));

        TotpFieldCodec.Remove(entry);
        Assert.Null(TotpFieldCodec.TryRead(entry));
        // Remove clears every OTP field, and the entry held no other strings, so the collection
        // ends empty.
        Assert.Empty(entry.Strings);
        // A bare secret as sites show it: lower case, in groups.
        Assert.Equal(setup.Secret, TotpFieldCodec.TryParseSetupInput(" jbsw y3dp ehpk 3pxp ")!.Secret);
    }

    [Fact]
    public void TryRead_ClassicTimeOtpFields()
    {
        var entry = new PwEntry(true, true);
        entry.Strings.Set("TimeOtp-Secret-Base32", new ProtectedString(true, "JBFHX9CSUMMI2IFV"));
        entry.Strings.Set("TimeOtp-Period", new ProtectedString(false, "60"));
        entry.Strings.Set("TimeOtp-Algorithm", new ProtectedString(false, "HMAC-SHA-512"));

        var read = TotpFieldCodec.TryRead(entry)!;

        Assert.Equal("JBFHX9CSUMMI2IFV", TotpFieldCodec.SecretAsBase32(read));
        // No digits field is stored, so the count falls back to 6, and "HMAC-SHA-512" maps to
        // Sha512.
        Assert.Equal((60, 6, OtpHashMode.Sha512), (read.Period, read.Digits, read.Algorithm));
    }

    [Fact]
    public void Garbage_GivesNull_WithoutThrowing()
    {
        Assert.Null(TotpFieldCodec.TryParseSetupInput("not a secret!"));
        // Only the totp type is accepted, even when the secret is valid.
        Assert.Null(TotpFieldCodec.TryParseSetupInput("otpauth://hotp/x?secret=JBFHX9CSUMMI2IFV"));
        // A non-numeric digits value rejects the whole URI instead of falling back to a default.
        Assert.Null(TotpFieldCodec.TryParseSetupInput("otpauth://totp/x?secret=JBFHX9CSUMMI2IFV&digits=abc"));
        Assert.Null(TotpFieldCodec.TryParseSetupInput(""));

        var entry = new PwEntry(true, true);
        Assert.Null(TotpFieldCodec.TryRead(entry));
        entry.Strings.Set("otp", new ProtectedString(true, "garbage"));
        // Neither an unreadable "otp" value nor a non-hex classic secret yields settings, and
        // neither throws.
        entry.Strings.Set("TimeOtp-Secret-Hex", new ProtectedString(true, "zz"));
        Assert.Null(TotpFieldCodec.TryRead(entry));
    }
}
