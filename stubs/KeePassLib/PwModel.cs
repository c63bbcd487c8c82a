// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib: uuids, icons, field names, settings types, entries and groups.
using System.Security.Cryptography;
using KeePassLib.Collections;
using KeePassLib.Security;

namespace KeePassLib;

public sealed class PwUuid : IEquatable<PwUuid>
{
    public static readonly PwUuid Zero = new(new byte[16]);
    private readonly byte[] _bytes;

    public PwUuid(bool createNew)
    {
        _bytes = new byte[16];
        if (createNew)
            do { RandomNumberGenerator.Fill(_bytes); } while (_bytes.All(b => b == 0));
    }

    internal PwUuid(byte[] bytes)
    {
        if (bytes.Length != 16) throw new ArgumentException("A uuid has 16 bytes.", nameof(bytes));
        _bytes = (byte[])bytes.Clone();
    }

    internal static PwUuid FromHex(string hex) => new(Convert.FromHexString(hex));

    public string ToHexString() => Convert.ToHexString(_bytes);
    public bool Equals(PwUuid? other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);
    public override bool Equals(object? obj) => Equals(obj as PwUuid);
    public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0);
    public override string ToString() => ToHexString();
}

// The standard icon numbers, 0..68, in this order.
public enum PwIcon
{
    Key, World, Warning, NetworkServer, MarkedDirectory, UserCommunication, Parts, Notepad, WorldSocket,
    Identity, PaperReady, Digicam, IRCommunication, MultiKeys, Energy, Scanner, WorldStar, CDRom, Monitor,
    EMail, Configuration, ClipboardReady, PaperNew, Screen, EnergyCareful, EMailBox, Disk, Drive, PaperQ,
    TerminalEncrypted, Console, Printer, ProgramIcons, Run, Settings, WorldComputer, Archive, Homebanking,
    DriveWindows, Clock, EMailSearch, PaperFlag, Memory, TrashBin, Note, Expired, Info, Package, Folder,
    FolderOpen, FolderPackage, LockOpen, PaperLocked, Checked, Pen, Thumbnail, Book, List, UserKey, Tool,
    Home, Star, Tux, Feather, Apple, Wiki, Money, Certificate, BlackBerry,
    Count
}

public static class PwDefs
{
    public const string TitleField = "Title";
    public const string UserNameField = "UserName";
    public const string PasswordField = "Password";
    public const string UrlField = "URL";
    public const string NotesField = "Notes";
    public const string DefaultAutoTypeSequence = "{USERNAME}{TAB}{PASSWORD}{ENTER}";

    public static bool IsStandardField(string name) =>
        name is TitleField or UserNameField or PasswordField or UrlField or NotesField;
}

/// <summary>
/// Synchronize is the only member here and so has the value 0. In KeePassLib it follows None and
/// the other merge methods.
/// </summary>
public enum PwMergeMethod { Synchronize }
public enum PwCompressionAlgorithm { None, GZip }
public enum PwSearchMode { Simple, Regular, XPath }

public sealed class PwDeletedObject
{
    public PwDeletedObject(PwUuid uuid, DateTime deletionTimeUtc)
    {
        Uuid = uuid ?? throw new ArgumentNullException(nameof(uuid));
        DeletionTime = deletionTimeUtc;
    }

    internal PwUuid Uuid { get; }
    internal DateTime DeletionTime { get; set; }
}

public sealed class MemoryProtectionConfig
{
    public bool ProtectTitle { get; set; }
    public bool ProtectUserName { get; set; }
    public bool ProtectUrl { get; set; }
    public bool ProtectNotes { get; set; }
}

public sealed class SearchParameters
{
    public string SearchString { get; set; } = "";
    public bool RegularExpression { get; set; }
    public PwSearchMode SearchMode { get; set; } = PwSearchMode.Simple;
    public bool SearchInTitles { get; set; } = true;
    public bool SearchInUserNames { get; set; } = true;
    public bool SearchInPasswords { get; set; }
    public bool SearchInUrls { get; set; } = true;
    public bool SearchInNotes { get; set; } = true;
    public bool SearchInOther { get; set; } = true;
    public bool SearchInStringNames { get; set; }
    public bool SearchInTags { get; set; } = true;
    public bool SearchInUuids { get; set; }
    public bool SearchInGroupNames { get; set; }
    public bool SearchInGroupPaths { get; set; }
    public bool SearchInHistory { get; set; }
    public StringComparison ComparisonMode { get; set; } = StringComparison.CurrentCultureIgnoreCase;
    public bool MatchDiacritics { get; set; }
    public bool ExcludeExpired { get; set; }
    public bool RespectEntrySearchingDisabled { get; set; } = true;
}

public sealed class PwEntry
{
    public PwEntry(bool createNewUuid, bool setTimes)
    {
        Uuid = createNewUuid ? new PwUuid(true) : PwUuid.Zero;
        if (setTimes)
            CreationTime = LastModificationTime = LastAccessTime = LocationChanged = DateTime.UtcNow;
    }

    public PwUuid Uuid { get; private set; }
    public PwGroup? ParentGroup { get; internal set; }
    public PwUuid PreviousParentGroup { get; set; } = PwUuid.Zero;
    public ProtectedStringDictionary Strings { get; private set; } = new();
    public ProtectedBinaryDictionary Binaries { get; private set; } = new();
    public AutoTypeConfig AutoType { get; private set; } = new();
    public PwObjectList<PwEntry> History { get; internal set; } = new();
    public PwIcon IconId { get; set; } = PwIcon.Key;
    public List<string> Tags { get; set; } = new();
    public bool Expires { get; set; }
    public DateTime ExpiryTime { get; set; } = DateTime.UtcNow;
    public DateTime CreationTime { get; internal set; } = DateTime.UtcNow;
    public DateTime LastModificationTime { get; internal set; } = DateTime.UtcNow;
    public DateTime LastAccessTime { get; internal set; } = DateTime.UtcNow;
    internal DateTime LocationChanged { get; set; } = DateTime.UtcNow;

    public void SetUuid(PwUuid uuid, bool alsoChangeHistoryUuids)
    {
        Uuid = uuid ?? throw new ArgumentNullException(nameof(uuid));
        if (alsoChangeHistoryUuids)
            foreach (var h in History) h.Uuid = uuid;
    }

    public void Touch(bool modified) => Touch(modified, true);

    public void Touch(bool modified, bool touchParents)
    {
        LastAccessTime = DateTime.UtcNow;
        if (modified) LastModificationTime = LastAccessTime;
        if (touchParents) ParentGroup?.Touch(modified, true);
    }

    // Keeps the uuid; the copy has no parent.
    public PwEntry CloneDeep()
    {
        var c = new PwEntry(false, false) { Uuid = Uuid, PreviousParentGroup = PreviousParentGroup, LocationChanged = LocationChanged };
        c.AssignProperties(this);
        foreach (var h in History) c.History.Add(h.CloneDeep());
        return c;
    }

    // Copies the fields, settings and times of another entry (not uuid, parent, location or history).
    internal void AssignProperties(PwEntry src)
    {
        Strings = src.Strings.CloneDeep();
        Binaries = src.Binaries.CloneDeep();
        AutoType = src.AutoType.CloneDeep();
        IconId = src.IconId;
        Tags = new List<string>(src.Tags);
        Expires = src.Expires;
        ExpiryTime = src.ExpiryTime;
        CreationTime = src.CreationTime;
        LastModificationTime = src.LastModificationTime;
        LastAccessTime = src.LastAccessTime;
    }

    // Appends a snapshot of the current state (newest at the end), then trims to the database limits.
    public void CreateBackup(PwDatabase? db)
    {
        var snapshot = CloneDeep();
        snapshot.History = new PwObjectList<PwEntry>();
        snapshot.ParentGroup = null;
        History.Add(snapshot);
        if (db != null) MaintainBackups(db);
    }

    // The current state is backed up first, so a restore can itself be undone.
    public void RestoreFromBackup(uint index, PwDatabase? db)
    {
        PwEntry backup = History.GetAt(index);
        CreateBackup(db);
        AssignProperties(backup);
    }

    // Negative limits mean unlimited; the oldest copies go first.
    internal void MaintainBackups(PwDatabase db)
    {
        if (db.HistoryMaxItems >= 0)
            while (History.Items.Count > db.HistoryMaxItems) History.Items.RemoveAt(0);
        if (db.HistoryMaxSize >= 0)
            while (History.Items.Count > 0 && History.Items.Sum(h => h.ApproximateSize) > db.HistoryMaxSize)
                History.Items.RemoveAt(0);
    }

    internal long ApproximateSize =>
        Strings.Items.Sum(p => 2L * (p.Key.Length + p.Value.ReadString().Length))
        + Binaries.Items.Sum(p => 2L * p.Key.Length + p.Value.Length)
        + Tags.Sum(t => 2L * t.Length)
        + AutoType.Associations.Sum(a => 2L * (a.WindowName.Length + a.Sequence.Length));
}

public sealed partial class PwGroup
{
    public PwGroup(bool createNewUuid, bool setTimes)
    {
        Uuid = createNewUuid ? new PwUuid(true) : PwUuid.Zero;
        if (setTimes)
            CreationTime = LastModificationTime = LastAccessTime = LocationChanged = DateTime.UtcNow;
    }

    public PwGroup(bool createNewUuid, bool setTimes, string name, PwIcon icon) : this(createNewUuid, setTimes)
    {
        Name = name ?? "";
        IconId = icon;
    }

    public PwUuid Uuid { get; set; }
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public PwIcon IconId { get; set; } = PwIcon.Folder;
    public PwGroup? ParentGroup { get; private set; }
    public PwUuid PreviousParentGroup { get; set; } = PwUuid.Zero;
    public PwObjectList<PwGroup> Groups { get; } = new();
    public PwObjectList<PwEntry> Entries { get; } = new();
    // null inherits from the parent.
    public bool? EnableAutoType { get; set; }
    public bool? EnableSearching { get; set; }
    internal bool IsExpanded { get; set; } = true;
    internal DateTime CreationTime { get; set; } = DateTime.UtcNow;
    internal DateTime LastModificationTime { get; set; } = DateTime.UtcNow;
    internal DateTime LastAccessTime { get; set; } = DateTime.UtcNow;
    internal DateTime LocationChanged { get; set; } = DateTime.UtcNow;

    public void AddGroup(PwGroup group, bool takeOwnership) => AddGroup(group, takeOwnership, false);

    public void AddGroup(PwGroup group, bool takeOwnership, bool updateLocationChanged)
    {
        Groups.Add(group);
        if (takeOwnership) group.ParentGroup = this;
        if (updateLocationChanged) group.LocationChanged = DateTime.UtcNow;
    }

    public void AddEntry(PwEntry entry, bool takeOwnership) => AddEntry(entry, takeOwnership, false);

    public void AddEntry(PwEntry entry, bool takeOwnership, bool updateLocationChanged)
    {
        Entries.Add(entry);
        if (takeOwnership) entry.ParentGroup = this;
        if (updateLocationChanged) entry.LocationChanged = DateTime.UtcNow;
    }

    // Copies the whole subtree, keeping every uuid; the copy has no parent.
    public PwGroup CloneDeep()
    {
        var c = CloneShallow();
        foreach (var g in Groups) c.AddGroup(g.CloneDeep(), true);
        foreach (var e in Entries) c.AddEntry(e.CloneDeep(), true);
        return c;
    }

    internal PwGroup CloneShallow()
    {
        var c = new PwGroup(false, false) { Uuid = Uuid };
        c.AssignProperties(this);
        c.LocationChanged = LocationChanged;
        return c;
    }

    internal void AssignProperties(PwGroup src)
    {
        Name = src.Name;
        Notes = src.Notes;
        IconId = src.IconId;
        PreviousParentGroup = src.PreviousParentGroup;
        EnableAutoType = src.EnableAutoType;
        EnableSearching = src.EnableSearching;
        IsExpanded = src.IsExpanded;
        CreationTime = src.CreationTime;
        LastModificationTime = src.LastModificationTime;
        LastAccessTime = src.LastAccessTime;
    }

    // New uuids for the nested items; the group's own uuid stays.
    public void CreateNewItemUuids(bool recursive, bool entries, bool groups)
    {
        if (entries)
            foreach (var e in Entries) e.SetUuid(new PwUuid(true), true);
        foreach (var g in Groups)
        {
            if (groups) g.Uuid = new PwUuid(true);
            if (recursive) g.CreateNewItemUuids(true, entries, groups);
        }
    }

    public void Touch(bool modified) => Touch(modified, true);

    public void Touch(bool modified, bool touchParents)
    {
        LastAccessTime = DateTime.UtcNow;
        if (modified) LastModificationTime = LastAccessTime;
        if (touchParents) ParentGroup?.Touch(modified, true);
    }

    // Deletes everything below this group (the group stays) and records each item as deleted.
    public void DeleteAllObjects(PwDatabase db)
    {
        var now = DateTime.UtcNow;
        foreach (var e in Entries)
        {
            db.DeletedObjects.Add(new PwDeletedObject(e.Uuid, now));
            e.ParentGroup = null;
        }
        foreach (var g in Groups)
        {
            g.DeleteAllObjects(db);
            db.DeletedObjects.Add(new PwDeletedObject(g.Uuid, now));
            g.ParentGroup = null;
        }
        Entries.Items.Clear();
        Groups.Items.Clear();
    }

    public PwObjectList<PwEntry> GetEntries(bool recursive)
    {
        var list = new PwObjectList<PwEntry>();
        foreach (var e in recursive ? AllEntries() : Entries) list.Add(e);
        return list;
    }

    internal IEnumerable<PwEntry> AllEntries() => AllGroups().SelectMany(g => g.Entries.Items);

    // This group first, then its subgroups depth first.
    internal IEnumerable<PwGroup> AllGroups()
    {
        yield return this;
        foreach (var g in Groups.Items.ToList())
            foreach (var d in g.AllGroups()) yield return d;
    }

    public PwGroup? FindGroup(PwUuid uuid, bool searchRecursive)
    {
        if (Uuid.Equals(uuid)) return this;
        foreach (var g in Groups)
        {
            var hit = searchRecursive ? g.FindGroup(uuid, true) : g.Uuid.Equals(uuid) ? g : null;
            if (hit != null) return hit;
        }
        return null;
    }

    public string GetFullPath(string separator, bool includeRoot)
    {
        var names = new List<string>();
        for (var g = this; g != null; g = g.ParentGroup)
            if (g.ParentGroup != null || includeRoot) names.Add(g.Name);
        names.Reverse();
        return string.Join(separator, names);
    }

    public bool GetAutoTypeEnabledInherited() =>
        EnableAutoType ?? ParentGroup?.GetAutoTypeEnabledInherited() ?? true;

    internal bool GetSearchingEnabledInherited() =>
        EnableSearching ?? ParentGroup?.GetSearchingEnabledInherited() ?? true;

    internal bool IsInside(PwGroup other)
    {
        for (var g = this; g != null; g = g.ParentGroup)
            if (ReferenceEquals(g, other)) return true;
        return false;
    }

    internal void SetParent(PwGroup? parent) => ParentGroup = parent;
}
