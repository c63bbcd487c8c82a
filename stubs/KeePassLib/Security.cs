// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespace KeePassLib.Security: field values. The protection flag is kept and written to the file;
// the whole stand-in file is encrypted, so protected values are never stored in clear.
namespace KeePassLib.Security;

public sealed class ProtectedString
{
    private readonly string _value;

    public ProtectedString(bool enableProtection, string value)
    {
        IsProtected = enableProtection;
        _value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public bool IsProtected { get; }
    public string ReadString() => _value;
}

public sealed class ProtectedBinary
{
    private readonly byte[] _data;

    public ProtectedBinary(bool enableProtection, byte[] data)
    {
        IsProtected = enableProtection;
        _data = (byte[])(data ?? throw new ArgumentNullException(nameof(data))).Clone();
    }

    internal bool IsProtected { get; }
    public uint Length => (uint)_data.Length;
    public byte[] ReadData() => (byte[])_data.Clone();
}
