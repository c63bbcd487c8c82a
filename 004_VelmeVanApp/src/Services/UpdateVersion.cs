using System;
using System.Globalization;

namespace VelmeVan.App.Services;

/// <summary>
/// A release version in the form <c>MAJOR.MINOR.PATCH</c> with an optional
/// pre-release label, e.g. <c>0.20.23</c> or <c>0.20.23-beta.1</c>.
///
/// Build metadata (<c>+foo</c>) is accepted when parsing and then ignored, because
/// it carries no precedence. Pre-release labels follow semver precedence: a release
/// outranks any pre-release of the same core version, and pre-releases order by
/// their dot-separated identifiers, numerically when both sides are numeric.
/// </summary>
public readonly record struct UpdateVersion : IComparable<UpdateVersion>
{
    /// <summary>
    /// Values are stored as given; only TryParse checks them.
    /// </summary>
    public UpdateVersion(int Major, int Minor, int Patch, string Prerelease)
    {
        this.Major = Major;
        this.Minor = Minor;
        this.Patch = Patch;
        this.Prerelease = Prerelease;
    }
    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    public string Prerelease { get; }

    public bool IsPrerelease => Prerelease.Length > 0;

    /// <summary>Accepts a leading <c>v</c>, trims whitespace and ignores build metadata.</summary>
    public static bool TryParse(string? text, out UpdateVersion version)
    {
        version = default;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string value = text!.Trim();

        // Length > 1 keeps a lone "v" from becoming empty; "v1.2" is read as "1.2".
        if (value.Length > 1 && (value[0] == 'v' || value[0] == 'V'))
        {
            value = value[1..];
        }

        // Build metadata has no precedence and may be anything after the plus sign.
        int plus = value.IndexOf('+');
        if (plus >= 0)
        {
            // A plus sign with nothing after it is rejected: "1.2.3+" fails.
            if (plus == value.Length - 1)
            {
                return false;
            }

            value = value[..plus];
        }

        string prerelease = string.Empty;
        // The dash is looked for only after build metadata is cut, so "1.2.3+a-b" has no
        // pre-release.
        int dash = value.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = value[(dash + 1)..];
            value = value[..dash];

            if (prerelease.Length == 0)
            {
                return false;
            }

            foreach (string identifier in prerelease.Split('.'))
            {
                // Empty identifiers fail: "1.2.3-", "1.2.3-beta..1" and "1.2.3-beta." are all
                // rejected.
                if (identifier.Length == 0)
                {
                    return false;
                }
            }
        }

        string[] parts = value.Split('.');
        // Two parts are allowed and the patch then defaults to 0, so "1.2" equals "1.2.0".
        if (parts.Length is not 2 and not 3)
        {
            return false;
        }

        if (!TryParseNumber(parts[0], out int major) || !TryParseNumber(parts[1], out int minor))
        {
            return false;
        }

        int patch = 0;
        if (parts.Length == 3 && !TryParseNumber(parts[2], out patch))
        {
            return false;
        }

        version = new UpdateVersion(major, minor, patch, prerelease);
        return true;
    }

    private static bool TryParseNumber(string text, out int value)
    {
        value = 0;

        if (text.Length == 0)
        {
            return false;
        }

        foreach (char character in text)
        {
            // Only ASCII digits count; leading zeros pass, so "01" is read as 1.
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        // False on overflow: "2147483648" is not a valid component.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    public int CompareTo(UpdateVersion other)
    {
        int compare = Major.CompareTo(other.Major);
        if (compare != 0)
        {
            return compare;
        }

        compare = Minor.CompareTo(other.Minor);
        if (compare != 0)
        {
            return compare;
        }

        compare = Patch.CompareTo(other.Patch);
        if (compare != 0)
        {
            return compare;
        }

        return ComparePrerelease(Prerelease, other.Prerelease);
    }

    // Semver §11: absence of a pre-release outranks its presence. A shorter
    // prerelease list ranks lower only when every identifier both sides share is equal.
    private static int ComparePrerelease(string left, string right)
    {
        if (left.Length == 0 && right.Length == 0)
        {
            return 0;
        }

        // Example: 1.0.0 outranks 1.0.0-rc.1.
        if (left.Length == 0)
        {
            return 1;
        }

        if (right.Length == 0)
        {
            return -1;
        }

        string[] a = left.Split('.');
        string[] b = right.Split('.');

        int shared = Math.Min(a.Length, b.Length);
        // Example: beta.2 < beta.11 numerically, but alpha < beta ordinally.
        for (int i = 0; i < shared; i++)
        {
            bool aNumeric = IsNumeric(a[i]);
            bool bNumeric = IsNumeric(b[i]);

            int compare;
            if (aNumeric && bNumeric)
            {
                compare = int.Parse(a[i], CultureInfo.InvariantCulture)
                    .CompareTo(int.Parse(b[i], CultureInfo.InvariantCulture));
            }
            else if (aNumeric != bNumeric)
            {
                // Numeric identifiers always rank below alphanumeric ones.
                compare = aNumeric ? -1 : 1;
            }
            else
            {
                // Ordinal, not culture-aware: precedence must not depend on locale.
                compare = string.CompareOrdinal(a[i], b[i]);
            }

            if (compare != 0)
            {
                // Callers get -1, 0 or 1 whatever magnitude CompareOrdinal returned.
                return Math.Sign(compare);
            }
        }

        // All shared identifiers are equal, so the longer list ranks higher: "alpha" < "alpha.1".
        return a.Length.CompareTo(b.Length);
    }

    private static bool IsNumeric(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        foreach (char character in text)
        {
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        // Capped at 9 digits so int.Parse above cannot overflow; a longer digit run is compared as
        // text and ranks above numeric identifiers.
        return text.Length <= 9;
    }

    public static bool operator <(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) >= 0;

    public override string ToString()
    {
        // Build metadata is not kept, and the patch is always printed: "v1.2+x" prints "1.2.0".
        return IsPrerelease ? $"{Major}.{Minor}.{Patch}-{Prerelease}" : $"{Major}.{Minor}.{Patch}";
    }
}
