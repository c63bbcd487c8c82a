using System.Text;
using System.Web;
using KeePassLib;
using KeePassLib.Security;
using OtpNet;

namespace VelmeVan.Core.Totp;

/// <summary>
/// Reads and writes TOTP settings in an entry's strings. Two spellings are read: other
/// programs' <c>otp</c> field with an otpauth://totp/ URI, and the classic <c>TimeOtp-*</c>
/// fields. Only the first is written.
/// </summary>
public static class TotpFieldCodec
{
    private const string OtpField = "otp";

    /// <summary>The same keys as EntryFields.TotpFields, matched case-insensitively like there.</summary>
    private static readonly HashSet<string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        OtpField, "TimeOtp-Secret", "TimeOtp-Secret-Hex", "TimeOtp-Secret-Base32",
        "TimeOtp-Secret-Base64", "TimeOtp-Period", "TimeOtp-Length", "TimeOtp-Algorithm",
    };

    /// <summary>Null when the entry has no or unreadable settings; never throws.</summary>
    public static TotpSettings? TryRead(PwEntry entry)
    {
        try
        {
            Dictionary<string, string>? found = null;
            foreach (var pair in entry.Strings)
            {
                if (Fields.Contains(pair.Key))
                {
                    (found ??= new(StringComparer.OrdinalIgnoreCase))[pair.Key] = pair.Value.ReadString();
                }
            }
            if (found is null) return null;

            // The otp field wins; the TimeOtp-* fields are read when it is missing or unreadable.
            return (found.TryGetValue(OtpField, out var uri) ? ParseUri(uri) : null) ?? ReadClassic(found);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A bare Base32 secret or a whole otpauth:// URI; null when invalid.</summary>
    public static TotpSettings? TryParseSetupInput(string input)
    {
        try
        {
            var text = input?.Trim() ?? "";
            if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)) return ParseUri(text);
            return Valid(new TotpSettings(FromBase32(text)));
        }
        catch
        {
            return null;
        }
    }

    public static string SecretAsBase32(TotpSettings settings) =>
        Base32Encoding.ToString(settings.Secret).TrimEnd('=');

    /// <summary>
    /// Replaces every TOTP field with one protected otp field, so TryRead returns what was written.
    /// </summary>
    public static void Write(PwEntry entry, TotpSettings settings)
    {
        Remove(entry);
        var uri = $"otpauth://totp/{Uri.EscapeDataString(entry.Strings.ReadSafe("Title"))}" +
                  $"?secret={SecretAsBase32(settings)}&period={settings.Period}" +
                  $"&digits={settings.Digits}&algorithm={settings.Algorithm.ToString().ToUpperInvariant()}";
        entry.Strings.Set(OtpField, new ProtectedString(true, uri));
    }

    public static void Remove(PwEntry entry)
    {
        foreach (var key in entry.Strings.Select(p => p.Key).Where(Fields.Contains).ToList())
        {
            entry.Strings.Remove(key);
        }
    }

    private static TotpSettings? ParseUri(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "otpauth" ||
            !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase)) return null;
        var query = HttpUtility.ParseQueryString(uri.Query);
        return Valid(new TotpSettings(
            FromBase32(query["secret"] ?? ""),
            int.Parse(query["period"] ?? "30"),
            int.Parse(query["digits"] ?? "6"),
            Algorithm(query["algorithm"])));
    }

    private static TotpSettings? ReadClassic(Dictionary<string, string> fields)
    {
        byte[] secret;
        if (fields.TryGetValue("TimeOtp-Secret", out var v)) secret = Encoding.UTF8.GetBytes(v);
        else if (fields.TryGetValue("TimeOtp-Secret-Hex", out v)) secret = Convert.FromHexString(v.Replace(" ", ""));
        else if (fields.TryGetValue("TimeOtp-Secret-Base32", out v)) secret = FromBase32(v);
        else if (fields.TryGetValue("TimeOtp-Secret-Base64", out v)) secret = Convert.FromBase64String(v);
        else return null;

        return Valid(new TotpSettings(
            secret,
            fields.TryGetValue("TimeOtp-Period", out v) ? int.Parse(v) : 30,
            fields.TryGetValue("TimeOtp-Length", out v) ? int.Parse(v) : 6,
            Algorithm(fields.GetValueOrDefault("TimeOtp-Algorithm"))));
    }

    /// <summary>"SHA256" (otpauth) and "HMAC-SHA-256" (TimeOtp-Algorithm) alike; empty is SHA-1.</summary>
    private static OtpHashMode Algorithm(string? name) =>
        (name ?? "").ToUpperInvariant().Replace("HMAC-", "").Replace("-", "") switch
        {
            "" or "SHA1" => OtpHashMode.Sha1,
            "SHA256" => OtpHashMode.Sha256,
            "SHA512" => OtpHashMode.Sha512,
            _ => throw new FormatException($"Unknown TOTP algorithm {name}."),
        };

    /// <summary>Spaces and padding, as shown by many sites, are ignored.</summary>
    private static byte[] FromBase32(string text) =>
        Base32Encoding.ToBytes(text.Replace(" ", "").TrimEnd('='));

    private static TotpSettings? Valid(TotpSettings s) =>
        s.Secret.Length > 0 && s.Period > 0 && s.Digits is >= 6 and <= 8 ? s : null;
}
