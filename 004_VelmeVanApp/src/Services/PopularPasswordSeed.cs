using System.Text;
using KeePassLib.Cryptography;

namespace VelmeVan.App.Services;

/// <summary>
/// Seed for the weak-password filter: a local, space-separated list of common
/// passwords, used offline.
/// </summary>
public static class PopularPasswordSeed
{
    /// <summary>
    /// Terms are split on spaces, so no entry may contain a space.
    /// </summary>
    private const string Seed =
        "password 123456 123456789 12345678 12345 1234567 qwerty abc123 111111 " +
        "123123 password1 iloveyou 1234567890 1q2w3e4r qwertyuiop admin letmein " +
        "welcome monkey login princess solo starwars dragon master hello freedom " +
        "whatever qazwsx trustno1 000000 michael football baseball superman batman " +
        "passw0rd sunshine shadow ashley bailey passport zaq1zaq1 654321 121212 " +
        "666666 7777777 1qaz2wsx aa123456 abcd1234 asdfgh asdf1234 qwerty123";

    /// <summary>Registers the common-password terms with KeePassLib's filter.</summary>
    public static void LoadDefault() =>
        PopularPasswords.Add(Encoding.UTF8.GetBytes(Seed), false);
}
