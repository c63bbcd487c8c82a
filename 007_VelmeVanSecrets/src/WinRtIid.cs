using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VelmeVan.Secrets;

/// <summary>
/// Berechnet die IIDs parametrisierter WinRT-Interfaces: UUID Version 5 über SHA-1 aus dem
/// pinterface-Namensraum und der Typsignatur.
/// </summary>
public static class WinRtIid
{
    /// <summary>Signatur von IAsyncOperation&lt;T&gt; mit einem Int32-Enum als T.</summary>
    public static string AsyncOperationOfEnum(string enumFullName) =>
        $"pinterface({{9fc2b0bb-e446-44e2-aa61-9cab8f636af2}};enum({enumFullName};i4))";

    /// <summary>Namensraum für WinRT-pinterface-Signaturen.</summary>
    private static readonly byte[] Namespace =
    {
        0x11, 0xf4, 0x7a, 0xd5, 0x7b, 0x73, 0x42, 0xc0, 0xab, 0xae, 0x87, 0x8b, 0x1e, 0x16, 0xad, 0xee,
    };

    public static Guid ForSignature(string signature)
    {
        // The input is the namespace bytes followed by the UTF-8 signature. Changing even one
        // character changes the IID.
        var input = Namespace.Concat(Encoding.UTF8.GetBytes(signature)).ToArray();
        var hash = SHA1.HashData(input);
        // Only the upper nibble of byte 6 is overwritten with 5, and the lower nibble stays from
        // the hash.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x50);      // Version 5, RFC 4122
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);      // Variante 10xx
        // The first eight bytes are read big-endian into the Guid fields. new Guid(byte[]) would
        // read them little-endian and give a different IID.
        return new Guid(
            hash[0] << 24 | hash[1] << 16 | hash[2] << 8 | hash[3],
            (short)(hash[4] << 8 | hash[5]),
            (short)(hash[6] << 8 | hash[7]),
            hash[8], hash[9], hash[10], hash[11], hash[12], hash[13], hash[14], hash[15]);
    }
}
