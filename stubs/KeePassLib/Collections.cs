// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib.Collections: the lists and dictionaries of the object model.
using System.Collections;
using KeePassLib.Security;

namespace KeePassLib.Collections;

public sealed class PwObjectList<T> : IEnumerable<T> where T : class
{
    internal readonly List<T> Items = new();

    public uint UCount => (uint)Items.Count;
    public T GetAt(uint index) => Items[(int)index];
    public void Add(T item) => Items.Add(item ?? throw new ArgumentNullException(nameof(item)));
    public bool Remove(T item) => Items.Remove(item);
    public void Sort(Comparison<T> comparison) => Items.Sort(comparison);
    public List<T> CloneShallowToList() => new(Items);
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ProtectedStringDictionary : IEnumerable<KeyValuePair<string, ProtectedString>>
{
    internal readonly SortedDictionary<string, ProtectedString> Items = new(StringComparer.Ordinal);

    public string ReadSafe(string key) => Items.TryGetValue(key, out var v) ? v.ReadString() : "";
    public ProtectedString? Get(string key) => Items.GetValueOrDefault(key);
    public void Set(string key, ProtectedString value) =>
        Items[key ?? throw new ArgumentNullException(nameof(key))] = value ?? throw new ArgumentNullException(nameof(value));
    public bool Remove(string key) => Items.Remove(key);
    public IEnumerator<KeyValuePair<string, ProtectedString>> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ProtectedString is immutable, so a copy of the map is a deep copy.
    internal ProtectedStringDictionary CloneDeep()
    {
        var c = new ProtectedStringDictionary();
        foreach (var p in Items) c.Items[p.Key] = p.Value;
        return c;
    }
}

public sealed class ProtectedBinaryDictionary : IEnumerable<KeyValuePair<string, ProtectedBinary>>
{
    internal readonly SortedDictionary<string, ProtectedBinary> Items = new(StringComparer.Ordinal);

    public ProtectedBinary? Get(string key) => Items.GetValueOrDefault(key);
    public void Set(string key, ProtectedBinary value) =>
        Items[key ?? throw new ArgumentNullException(nameof(key))] = value ?? throw new ArgumentNullException(nameof(value));
    public bool Remove(string key) => Items.Remove(key);
    public IEnumerator<KeyValuePair<string, ProtectedBinary>> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal ProtectedBinaryDictionary CloneDeep()
    {
        var c = new ProtectedBinaryDictionary();
        foreach (var p in Items) c.Items[p.Key] = p.Value;
        return c;
    }
}

public sealed class AutoTypeAssociation
{
    public AutoTypeAssociation(string windowName, string sequence)
    {
        WindowName = windowName ?? "";
        Sequence = sequence ?? "";
    }

    public string WindowName { get; }
    public string Sequence { get; }
}

public sealed class AutoTypeConfig
{
    private readonly List<AutoTypeAssociation> _associations = new();

    public bool Enabled { get; set; } = true;
    // Empty means the default sequence is used.
    public string DefaultSequence { get; set; } = "";
    public IEnumerable<AutoTypeAssociation> Associations => _associations;

    // Removes only the associations; Enabled and DefaultSequence stay.
    public void Clear() => _associations.Clear();
    public void Add(AutoTypeAssociation association) =>
        _associations.Add(association ?? throw new ArgumentNullException(nameof(association)));

    internal AutoTypeConfig CloneDeep()
    {
        var c = new AutoTypeConfig { Enabled = Enabled, DefaultSequence = DefaultSequence };
        c._associations.AddRange(_associations); // associations are immutable
        return c;
    }
}

public sealed class StringDictionaryEx
{
    internal readonly SortedDictionary<string, string> Items = new(StringComparer.Ordinal);

    public string? Get(string key) => Items.GetValueOrDefault(key);
    public void Set(string key, string value) =>
        Items[key ?? throw new ArgumentNullException(nameof(key))] = value ?? throw new ArgumentNullException(nameof(value));
}
