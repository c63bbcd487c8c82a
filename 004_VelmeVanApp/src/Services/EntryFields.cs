using KeePassLib;
using KeePassLib.Security;
using System;
using System.Collections.Generic;

namespace VelmeVan.App.Services;

/// <summary>
/// Which entry strings are built in, which hold one-time-code settings, and
/// which the user added.
/// </summary>
public static class EntryFields
{
    public static bool IsStandard(string name) => PwDefs.IsStandardField(name);

    /// <summary>
    /// The keys that hold an entry's one-time-code settings, and so are shown
    /// in the "TOTP" column rather than as loose strings.
    /// </summary>
    private static readonly string[] TotpFields =
    [
        "otp", "TimeOtp-Secret", "TimeOtp-Secret-Hex", "TimeOtp-Secret-Base32",
        "TimeOtp-Secret-Base64", "TimeOtp-Period", "TimeOtp-Length", "TimeOtp-Algorithm",
    ];

    public static bool IsTotp(string name)
    {
        foreach (var t in TotpFields)
        {
            // Case-insensitive, so "OTP" or "timeotp-secret" are matched too.
            if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The user's own fields - not a standard string and not an OTP key.
    /// </summary>
    public static bool IsCustom(string name) =>
        !string.IsNullOrEmpty(name) && !IsStandard(name) && !IsTotp(name);

    /// <summary>The entry's custom fields, sorted by name.</summary>
    public static IReadOnlyList<(string Name, ProtectedString Value)> Custom(PwEntry entry)
    {
        var list = new List<(string Name, ProtectedString Value)>();
        foreach (var pair in entry.Strings)
        {
            // Empty names, standard fields and OTP keys are all left out.
            if (IsCustom(pair.Key))
            {
                list.Add((pair.Key, pair.Value));
            }
        }
        // The comparison is culture-aware and ignores case, so the order can vary with the current
        // culture. Names differing only in case have no fixed order between them.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }
}
