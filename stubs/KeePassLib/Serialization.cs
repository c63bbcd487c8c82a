// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib.Serialization. The file format is this stand-in's own, NOT KDBX: the database as XML
// (optionally GZip-compressed), sealed with AES-256-GCM under a key derived by PBKDF2-SHA256 from the
// composite key and a per-file salt. Files written by other programs do not open.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using KeePassLib.Collections;
using KeePassLib.Keys;
using KeePassLib.Security;

namespace KeePassLib.Serialization;

public sealed class IOConnectionInfo
{
    private IOConnectionInfo(string path) => Path = path;
    internal string Path { get; }
    public static IOConnectionInfo FromPath(string path) => new(path ?? throw new ArgumentNullException(nameof(path)));
}

public enum KdbxFormat { Default }

// Progress reporting; callers pass null.
public interface IStatusLogger { }

public sealed class KdbxFile
{
    private static readonly byte[] Magic = "VVKPLIB1"u8.ToArray();
    private const int Iterations = 100_000, SaltSize = 32, NonceSize = 12, TagSize = 16;
    private const int HeaderSize = 8 + 1 + 4 + SaltSize + 32 + NonceSize;

    private readonly PwDatabase _db;

    public KdbxFile(PwDatabase database) => _db = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>
    /// Both format and logger are ignored here, in Load as well. KeePassLib's KdbxFile writes KDBX
    /// or plain XML according to the format and reports its progress to the logger.
    /// </summary>
    public void Save(Stream stream, PwGroup? subtree, KdbxFormat format, IStatusLogger? logger)
    {
        byte[] plain = XmlModel.Write(_db, subtree ?? _db.RootGroup);
        bool gzip = _db.Compression != PwCompressionAlgorithm.None;
        if (gzip)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(plain);
            plain = ms.ToArray();
        }

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[8] = (byte)(gzip ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(9), Iterations);
        RandomNumberGenerator.Fill(header.AsSpan(13, SaltSize));
        var (key, verifier) = Derive(_db.MasterKey, header.AsSpan(13, SaltSize).ToArray(), Iterations);
        verifier.CopyTo(header, 13 + SaltSize);
        RandomNumberGenerator.Fill(header.AsSpan(13 + SaltSize + 32, NonceSize));

        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(header.AsSpan(13 + SaltSize + 32, NonceSize), plain, cipher, tag, header);
        stream.Write(header);
        stream.Write(cipher);
        stream.Write(tag);
    }

    // Decrypts with the database's preset MasterKey. A wrong key throws InvalidCompositeKeyException,
    // damaged or foreign data InvalidDataException.
    public void Load(Stream stream, KdbxFormat format, IStatusLogger? logger)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        byte[] file = ms.ToArray();
        if (file.Length < HeaderSize + TagSize || !file.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Not a database file of the KeePassLib stand-in (KDBX files of other programs do not open).");
        int iterations = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(9));
        var (key, verifier) = Derive(_db.MasterKey, file.AsSpan(13, SaltSize).ToArray(), iterations);
        if (!CryptographicOperations.FixedTimeEquals(verifier, file.AsSpan(13 + SaltSize, 32)))
            throw new InvalidCompositeKeyException();

        var header = file.AsSpan(0, HeaderSize);
        var cipher = file.AsSpan(HeaderSize, file.Length - HeaderSize - TagSize);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(header.Slice(13 + SaltSize + 32, NonceSize), cipher, file.AsSpan(file.Length - TagSize), plain, header);
        }
        catch (AuthenticationTagMismatchException e)
        {
            throw new InvalidDataException("The database file is damaged.", e);
        }
        if (file[8] == 1)
        {
            using var gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
            using var outMs = new MemoryStream();
            gz.CopyTo(outMs);
            plain = outMs.ToArray();
        }
        XmlModel.Read(_db, plain);
        _db.Compression = file[8] == 1 ? PwCompressionAlgorithm.GZip : PwCompressionAlgorithm.None;
    }

    private static (byte[] Key, byte[] Verifier) Derive(CompositeKey key, byte[] salt, int iterations)
    {
        byte[] both = Rfc2898DeriveBytes.Pbkdf2(key.RawKey(), salt, iterations, HashAlgorithmName.SHA256, 64);
        return (both[..32], SHA256.HashData(both.AsSpan(32)));
    }
}

// The XML model of the database, also the document the XPath search runs on.
internal static class XmlModel
{
    internal static byte[] Write(PwDatabase db, PwGroup root)
    {
        var mp = db.MemoryProtection;
        var doc = new XElement("KeePassFile",
            new XElement("Meta",
                El("DatabaseName", db.Name), El("DatabaseNameChanged", db.NameChanged),
                El("DatabaseDescription", db.Description), El("DatabaseDescriptionChanged", db.DescriptionChanged),
                El("DefaultUserName", db.DefaultUserName), El("DefaultUserNameChanged", db.DefaultUserNameChanged),
                El("SettingsChanged", db.SettingsChanged), El("MaintenanceHistoryDays", db.MaintenanceHistoryDays),
                El("MasterKeyChanged", db.MasterKeyChanged), El("MasterKeyChangeRec", db.MasterKeyChangeRec),
                El("MasterKeyChangeForce", db.MasterKeyChangeForce),
                new XElement("MemoryProtection", El("ProtectTitle", mp.ProtectTitle), El("ProtectUserName", mp.ProtectUserName),
                    El("ProtectURL", mp.ProtectUrl), El("ProtectNotes", mp.ProtectNotes)),
                El("RecycleBinEnabled", db.RecycleBinEnabled), El("RecycleBinUUID", db.RecycleBinUuid.ToHexString()),
                El("RecycleBinChanged", db.RecycleBinChanged),
                El("HistoryMaxItems", db.HistoryMaxItems), El("HistoryMaxSize", db.HistoryMaxSize),
                new XElement("CustomData", db.CustomData.Items.Select(p => new XElement("Item", El("Key", p.Key), El("Value", p.Value))))),
            new XElement("Root", Group(root),
                new XElement("DeletedObjects", db.DeletedObjects.Select(d =>
                    new XElement("DeletedObject", El("UUID", d.Uuid.ToHexString()), El("DeletionTime", d.DeletionTime))))));
        using var ms = new MemoryStream();
        new XDocument(doc).Save(ms);
        return ms.ToArray();
    }

    internal static XElement Group(PwGroup g) => new("Group",
        El("UUID", g.Uuid.ToHexString()), El("Name", g.Name), El("Notes", g.Notes), El("IconID", (int)g.IconId),
        new XElement("Times", El("CreationTime", g.CreationTime), El("LastModificationTime", g.LastModificationTime),
            El("LastAccessTime", g.LastAccessTime), El("LocationChanged", g.LocationChanged)),
        El("IsExpanded", g.IsExpanded), El("EnableAutoType", g.EnableAutoType), El("EnableSearching", g.EnableSearching),
        El("PreviousParentGroup", g.PreviousParentGroup.ToHexString()),
        g.Entries.Select(e => Entry(e, true)), g.Groups.Select(Group));

    private static XElement Entry(PwEntry e, bool withHistory)
    {
        var x = new XElement("Entry",
            El("UUID", e.Uuid.ToHexString()), El("IconID", (int)e.IconId),
            El("PreviousParentGroup", e.PreviousParentGroup.ToHexString()), El("Tags", string.Join(";", e.Tags)),
            new XElement("Times", El("CreationTime", e.CreationTime), El("LastModificationTime", e.LastModificationTime),
                El("LastAccessTime", e.LastAccessTime), El("ExpiryTime", e.ExpiryTime), El("Expires", e.Expires),
                El("LocationChanged", e.LocationChanged)),
            e.Strings.Select(p => new XElement("String", El("Key", p.Key),
                new XElement("Value", p.Value.IsProtected ? new XAttribute("Protected", "True") : null, p.Value.ReadString()))),
            e.Binaries.Select(p => new XElement("Binary", El("Key", p.Key),
                new XElement("Value", p.Value.IsProtected ? new XAttribute("Protected", "True") : null, Convert.ToBase64String(p.Value.ReadData())))),
            new XElement("AutoType", El("Enabled", e.AutoType.Enabled), El("DefaultSequence", e.AutoType.DefaultSequence),
                e.AutoType.Associations.Select(a => new XElement("Association", El("Window", a.WindowName), El("KeystrokeSequence", a.Sequence)))),
            withHistory ? new XElement("History", e.History.Select(h => Entry(h, false))) : null);
        x.AddAnnotation(e);
        return x;
    }

    private static XElement El(string name, object? value) => new(name, value switch
    {
        null => "null",
        bool b => b ? "True" : "False",
        DateTime t => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    });

    internal static void Read(PwDatabase db, byte[] xml)
    {
        XElement doc = XDocument.Load(new MemoryStream(xml)).Root ?? throw new InvalidDataException("Empty database.");
        XElement meta = Req(doc, "Meta");
        db.Name = S(meta, "DatabaseName"); db.NameChanged = T(meta, "DatabaseNameChanged");
        db.Description = S(meta, "DatabaseDescription"); db.DescriptionChanged = T(meta, "DatabaseDescriptionChanged");
        db.DefaultUserName = S(meta, "DefaultUserName"); db.DefaultUserNameChanged = T(meta, "DefaultUserNameChanged");
        db.SettingsChanged = T(meta, "SettingsChanged");
        db.MaintenanceHistoryDays = uint.Parse(S(meta, "MaintenanceHistoryDays"), CultureInfo.InvariantCulture);
        db.MasterKeyChanged = T(meta, "MasterKeyChanged");
        db.MasterKeyChangeRec = long.Parse(S(meta, "MasterKeyChangeRec"), CultureInfo.InvariantCulture);
        db.MasterKeyChangeForce = long.Parse(S(meta, "MasterKeyChangeForce"), CultureInfo.InvariantCulture);
        XElement mp = Req(meta, "MemoryProtection");
        db.MemoryProtection.ProtectTitle = B(mp, "ProtectTitle"); db.MemoryProtection.ProtectUserName = B(mp, "ProtectUserName");
        db.MemoryProtection.ProtectUrl = B(mp, "ProtectURL"); db.MemoryProtection.ProtectNotes = B(mp, "ProtectNotes");
        db.RecycleBinEnabled = B(meta, "RecycleBinEnabled"); db.RecycleBinUuid = U(meta, "RecycleBinUUID");
        db.RecycleBinChanged = T(meta, "RecycleBinChanged");
        db.HistoryMaxItems = int.Parse(S(meta, "HistoryMaxItems"), CultureInfo.InvariantCulture);
        db.HistoryMaxSize = long.Parse(S(meta, "HistoryMaxSize"), CultureInfo.InvariantCulture);
        db.CustomData.Items.Clear();
        foreach (var item in Req(meta, "CustomData").Elements("Item")) db.CustomData.Set(S(item, "Key"), S(item, "Value"));

        XElement root = Req(doc, "Root");
        db.RootGroup = ReadGroup(Req(root, "Group"));
        db.DeletedObjects.Items.Clear();
        foreach (var d in Req(root, "DeletedObjects").Elements("DeletedObject"))
            db.DeletedObjects.Add(new PwDeletedObject(U(d, "UUID"), T(d, "DeletionTime")));
    }

    private static PwGroup ReadGroup(XElement x)
    {
        var times = Req(x, "Times");
        var g = new PwGroup(false, false)
        {
            Uuid = U(x, "UUID"), Name = S(x, "Name"), Notes = S(x, "Notes"), IconId = (PwIcon)int.Parse(S(x, "IconID")),
            IsExpanded = B(x, "IsExpanded"), EnableAutoType = NB(x, "EnableAutoType"), EnableSearching = NB(x, "EnableSearching"),
            PreviousParentGroup = U(x, "PreviousParentGroup"),
            CreationTime = T(times, "CreationTime"), LastModificationTime = T(times, "LastModificationTime"),
            LastAccessTime = T(times, "LastAccessTime"), LocationChanged = T(times, "LocationChanged")
        };
        foreach (var e in x.Elements("Entry")) g.AddEntry(ReadEntry(e), true);
        foreach (var sub in x.Elements("Group")) g.AddGroup(ReadGroup(sub), true);
        return g;
    }

    private static PwEntry ReadEntry(XElement x)
    {
        var times = Req(x, "Times");
        var e = new PwEntry(false, false)
        {
            IconId = (PwIcon)int.Parse(S(x, "IconID")), PreviousParentGroup = U(x, "PreviousParentGroup"),
            Tags = S(x, "Tags").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList(),
            CreationTime = T(times, "CreationTime"), LastModificationTime = T(times, "LastModificationTime"),
            LastAccessTime = T(times, "LastAccessTime"), ExpiryTime = T(times, "ExpiryTime"), Expires = B(times, "Expires"),
            LocationChanged = T(times, "LocationChanged")
        };
        e.SetUuid(U(x, "UUID"), false);
        foreach (var s in x.Elements("String"))
            e.Strings.Set(S(s, "Key"), new ProtectedString(IsProtected(s), S(s, "Value")));
        foreach (var b in x.Elements("Binary"))
            e.Binaries.Set(S(b, "Key"), new ProtectedBinary(IsProtected(b), Convert.FromBase64String(S(b, "Value"))));
        var at = Req(x, "AutoType");
        e.AutoType.Enabled = B(at, "Enabled");
        e.AutoType.DefaultSequence = S(at, "DefaultSequence");
        foreach (var a in at.Elements("Association"))
            e.AutoType.Add(new AutoTypeAssociation(S(a, "Window"), S(a, "KeystrokeSequence")));
        foreach (var h in x.Element("History")?.Elements("Entry") ?? [])
            e.History.Add(ReadEntry(h));
        return e;
    }

    private static XElement Req(XElement x, string name) =>
        x.Element(name) ?? throw new InvalidDataException($"<{x.Name}> lacks <{name}>.");
    private static string S(XElement x, string name) => Req(x, name).Value;
    private static bool B(XElement x, string name) => S(x, name) == "True";
    private static bool? NB(XElement x, string name) => S(x, name) switch { "True" => true, "False" => false, _ => null };
    private static DateTime T(XElement x, string name) =>
        DateTime.Parse(S(x, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    private static PwUuid U(XElement x, string name) => PwUuid.FromHex(S(x, name));
    private static bool IsProtected(XElement x) => Req(x, "Value").Attribute("Protected")?.Value == "True";
}
