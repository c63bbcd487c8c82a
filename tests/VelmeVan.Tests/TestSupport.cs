using System.Runtime.CompilerServices;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;

namespace VelmeVan.Tests;

/// <summary>What several test classes share: the browser stand-in on PATH, and small database builders.</summary>
internal static class TestSupport
{
    /// <summary>The tests' browser is the stand-in in stubs/bin, first on PATH as in the README's start command.</summary>
    [ModuleInitializer]
    internal static void PutStubsFirstOnPath()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VelmeVan.sln"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    internal static CompositeKey Key()
    {
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword("geheim"u8.ToArray()));
        return key;
    }

    internal static void AddEntry(PwDatabase db, string title)
    {
        var entry = new PwEntry(true, true);
        entry.Strings.Set(PwDefs.TitleField, new ProtectedString(false, title));
        db.RootGroup.AddEntry(entry, true);
    }

    internal static string[] Titles(PwDatabase db) =>
        [.. db.RootGroup.GetEntries(true).Select(e => e.Strings.ReadSafe(PwDefs.TitleField)).Order()];
}
