// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib.Keys: the composite master key (password and/or key file).
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using KeePassLib.Serialization;

namespace KeePassLib.Keys;

// Common base of the user keys: each contributes a 32-byte hash. The material is kept, not a derived
// key, so the same CompositeKey opens any file (each file has its own salt).
public abstract class UserKey
{
    internal abstract byte[] KeyHash { get; }
}

public sealed class KcpPassword : UserKey
{
    private readonly byte[] _hash;
    public KcpPassword(byte[] passwordUtf8) => _hash = SHA256.HashData(passwordUtf8 ?? throw new ArgumentNullException(nameof(passwordUtf8)));
    internal override byte[] KeyHash => _hash;
}

public sealed class KcpKeyFile : UserKey
{
    private readonly byte[] _hash;

    public KcpKeyFile(IOConnectionInfo ioc) : this((ioc ?? throw new ArgumentNullException(nameof(ioc))).Path) { }

    // Reads a key file: the XML key file Create writes (version 2.0 with hash, or 1.0), 32 raw bytes,
    // 64 hex digits, or else any file, whose SHA-256 is the key.
    public KcpKeyFile(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        _hash = ReadXml(data) ?? (data.Length == 32 ? data : null) ?? ReadHex(data) ?? SHA256.HashData(data);
    }

    internal override byte[] KeyHash => _hash;

    // Writes a fresh random key file, replacing any file at the path.
    public static void Create(string filePath, byte[]? entropy)
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        if (entropy is { Length: > 0 })
            key = SHA256.HashData(key.Concat(entropy).ToArray());
        string hex = Convert.ToHexString(key);
        string grouped = string.Join(" ", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 8, 8)));
        var doc = new XDocument(new XElement("KeyFile",
            new XElement("Meta", new XElement("Version", "2.0")),
            new XElement("Key", new XElement("Data",
                new XAttribute("Hash", Convert.ToHexString(SHA256.HashData(key), 0, 4)), grouped))));
        doc.Save(filePath);
    }

    private static byte[]? ReadXml(byte[] data)
    {
        XElement root;
        try { root = XDocument.Load(new MemoryStream(data)).Root!; }
        catch (System.Xml.XmlException) { return null; }
        if (root.Name != "KeyFile") return null;
        var dataEl = root.Element("Key")?.Element("Data")
            ?? throw new InvalidDataException("The key file has no key data.");
        string version = root.Element("Meta")?.Element("Version")?.Value ?? "1.0";
        if (version.StartsWith("1.", StringComparison.Ordinal)) return Convert.FromBase64String(dataEl.Value.Trim());
        byte[] key = Convert.FromHexString(string.Concat(dataEl.Value.Where(c => !char.IsWhiteSpace(c))));
        string? check = dataEl.Attribute("Hash")?.Value;
        if (check != null && !string.Equals(check, Convert.ToHexString(SHA256.HashData(key), 0, 4), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The key file is damaged (hash mismatch).");
        return key;
    }

    private static byte[]? ReadHex(byte[] data)
    {
        if (data.Length != 64) return null;
        try { return Convert.FromHexString(Encoding.ASCII.GetString(data)); }
        catch (FormatException) { return null; }
    }
}

public sealed class CompositeKey
{
    private readonly List<UserKey> _keys = new();

    public void AddUserKey(UserKey key) => _keys.Add(key ?? throw new ArgumentNullException(nameof(key)));

    // SHA-256 over the user keys' hashes, in the order they were added.
    internal byte[] RawKey()
    {
        if (_keys.Count == 0) throw new InvalidOperationException("The composite key is empty.");
        return SHA256.HashData(_keys.SelectMany(k => k.KeyHash).ToArray());
    }
}

public sealed class InvalidCompositeKeyException : Exception
{
    public InvalidCompositeKeyException()
        : base("The master key is invalid: the password or key file does not match this database.") { }
}
