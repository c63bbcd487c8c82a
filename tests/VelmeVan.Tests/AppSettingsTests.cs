using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelmeVan.App.Services;
using Xunit;

namespace VelmeVan.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// On Unix, .NET maps ApplicationData to $XDG_CONFIG_HOME (else $HOME/.config), so this is the
    /// file the module initializer seeds.
    /// </summary>
    static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelmeVan", "settings.json");

    /// <summary>
    /// AppSettingsStore loads once per process from $XDG_CONFIG_HOME/VelmeVan/settings.json, so the
    /// whole test process gets a fresh config folder, seeded before anything touches the store
    /// with the file an earlier session's save left behind.
    /// </summary>
    [ModuleInitializer]
    internal static void UseFreshConfigFolder()
    {
        var home = Directory.CreateTempSubdirectory("velmevan-tests-").FullName;
        // HOME is set as well so that the fallback path lands in the same temporary folder.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        var file = Path.Combine(home, ".config", "VelmeVan", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(new AppSettings
        {
            SkinId = "signal", AutoLockMinutes = 9, RecentDatabases = ["/data/a.kdbx"],
        }));
    }

    [Fact]
    public void Store_ReadsEarlierSave_AndKeepsChangeMadeOnDiskMeanwhile()
    {
        var current = AppSettingsStore.Current;
        Assert.Equal("signal", current.SkinId);
        Assert.Equal(9, current.AutoLockMinutes);
        Assert.Equal(["/data/a.kdbx"], current.RecentDatabases);

        // Another instance changes the lock time on disk while this session changes the skin.
        var onDisk = JsonNode.Parse(File.ReadAllText(SettingsFile))!;
        onDisk["AutoLockMinutes"] = 30;
        File.WriteAllText(SettingsFile, onDisk.ToJsonString());
        current.SkinId = "win11";
        // Save has to merge the disk's 30 with this session's skin. Writing the in-memory settings
        // whole would put 9 back.
        AppSettingsStore.Save();

        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!;
        Assert.Equal("win11", saved.SkinId);
        Assert.Equal(30, saved.AutoLockMinutes);
        Assert.Equal(["/data/a.kdbx"], saved.RecentDatabases);
    }

    [Fact]
    public void RecentDatabases_RemembersNewestFirst_AndForgets()
    {
        var recent = new List<string>();
        // Twelve paths with the list capped at ten: /db/0 and /db/1 fall off. "/DB/5.KDBX" matches
        // "/db/5.kdbx" ignoring case, so it replaces that entry at the front instead of adding a
        // duplicate.
        for (var i = 0; i < 12; i++) RecentDatabases.Remember(recent, $"/db/{i}.kdbx");
        RecentDatabases.Remember(recent, "/DB/5.KDBX");

        Assert.Equal(10, recent.Count);
        Assert.Equal("/DB/5.KDBX", recent[0]);
        Assert.DoesNotContain("/db/5.kdbx", recent);
        Assert.DoesNotContain("/db/1.kdbx", recent);

        // Forget also ignores case: the lower-case path removes the upper-case entry, leaving
        // /db/11 first.
        RecentDatabases.Forget(recent, "/db/5.kdbx");
        Assert.DoesNotContain(recent, p => p.Equals("/db/5.kdbx", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("/db/11.kdbx", recent[0]);
    }
}
