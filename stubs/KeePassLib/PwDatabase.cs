// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// PwDatabase: settings, file binding (stand-in file format, see Serialization.cs) and the Synchronize merge.
using KeePassLib.Collections;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace KeePassLib;

public sealed partial class PwDatabase
{
    private IOConnectionInfo? _ioc;

    public PwDatabase()
    {
        RootGroup = new PwGroup(true, true);
    }

    public PwGroup RootGroup { get; set; }
    public CompositeKey MasterKey { get; set; } = new();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string DefaultUserName { get; set; } = "";
    public DateTime NameChanged { get; set; } = DateTime.UtcNow;
    public DateTime DescriptionChanged { get; set; } = DateTime.UtcNow;
    public DateTime DefaultUserNameChanged { get; set; } = DateTime.UtcNow;
    public DateTime SettingsChanged { get; set; } = DateTime.UtcNow;
    public DateTime MasterKeyChanged { get; set; } = DateTime.UtcNow;
    public PwUuid RecycleBinUuid { get; set; } = PwUuid.Zero;
    public bool RecycleBinEnabled { get; set; } = true;
    public DateTime RecycleBinChanged { get; set; } = DateTime.UtcNow;
    public PwObjectList<PwDeletedObject> DeletedObjects { get; } = new();
    public StringDictionaryEx CustomData { get; } = new();
    public MemoryProtectionConfig MemoryProtection { get; } = new();
    public PwCompressionAlgorithm Compression { get; set; } = PwCompressionAlgorithm.GZip;
    public uint MaintenanceHistoryDays { get; set; } = 365;
    // Negative means off.
    public long MasterKeyChangeRec { get; set; } = -1;
    public long MasterKeyChangeForce { get; set; } = -1;
    // Negative means unlimited.
    public int HistoryMaxItems { get; set; } = 10;
    public long HistoryMaxSize { get; set; } = 6 * 1024 * 1024;

    // An empty database bound to the path; the first Save writes it.
    public void New(IOConnectionInfo ioConnection, CompositeKey key)
    {
        _ioc = ioConnection ?? throw new ArgumentNullException(nameof(ioConnection));
        MasterKey = key ?? throw new ArgumentNullException(nameof(key));
        RootGroup = new PwGroup(true, true, Path.GetFileNameWithoutExtension(ioConnection.Path), PwIcon.FolderOpen);
    }

    // A wrong key throws InvalidCompositeKeyException; other failures throw other exceptions.
    public void Open(IOConnectionInfo ioSource, CompositeKey key, IStatusLogger? logger)
    {
        ArgumentNullException.ThrowIfNull(ioSource);
        MasterKey = key ?? throw new ArgumentNullException(nameof(key));
        using (var stream = File.OpenRead(ioSource.Path))
            new KdbxFile(this).Load(stream, KdbxFormat.Default, logger);
        _ioc = ioSource;
    }

    public void Save(IStatusLogger? logger)
    {
        if (_ioc == null) throw new InvalidOperationException("The database is not bound to a file.");
        WriteTo(_ioc.Path);
    }

    // Writes the new file; when it is the primary location now, the database is bound to it.
    public void SaveAs(IOConnectionInfo ioConnection, bool isPrimaryNow, IStatusLogger? logger)
    {
        ArgumentNullException.ThrowIfNull(ioConnection);
        WriteTo(ioConnection.Path);
        if (isPrimaryNow) _ioc = ioConnection;
    }

    // Written beside the target first, so a failed save leaves the old file whole.
    private void WriteTo(string path)
    {
        string temp = path + ".tmp";
        using (var stream = File.Create(temp))
            new KdbxFile(this).Save(stream, null, KdbxFormat.Default, null);
        File.Move(temp, path, true);
    }

    public void Close()
    {
        _ioc = null;
        RootGroup = new PwGroup(true, true);
        DeletedObjects.Items.Clear();
        CustomData.Items.Clear();
    }
}
