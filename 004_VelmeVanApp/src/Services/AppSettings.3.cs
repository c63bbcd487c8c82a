/*
 * Keeps the application's user preferences in one mutable object and stores it as JSON at a shared
 * settings path. Load reads the file and returns a new default instance if the file is missing,
 * unreadable or malformed, or if it deserializes to null. Save writes the whole current state
 * back, creating the folder first. Both go through the source-generated AppSettingsJsonContext, so
 * the set of serialized properties is fixed when the code is compiled. Property initializers
 * supply the defaults for fresh instances and for keys that are absent from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelmeVan.App.Services;

public sealed class AppSettings
{
    public Dictionary<string, int> VisibleEntryColumns { get; set; } = [];
    public List<EntryColumnSchemaEvidence> EntryColumnSchema { get; set; } = [];
    public bool IsAutoLockEnabled { get; set; } = false;
    public bool LockOnSystemLock { get; set; } = true;
    public int AutoLockMinutes { get; set; } = 5;
    public bool IsClipboardClearEnabled { get; set; } = true;
    public int ClipboardClearSeconds { get; set; } = 20;
    public bool ShowPasswordsInMainWindow { get; set; } = true;
    public bool HideRootGroupInPaths { get; set; } = true;
    public bool DuplicateOpensEditor { get; set; } = false;
    public string Language { get; set; } = "System";
    public double MainWindowWidth { get; set; } = 1200;
    public double MainWindowHeight { get; set; } = 760;
    public bool MainWindowMaximized { get; set; } = false;
    public bool HasMainWindowPosition { get; set; } = false;
    public int MainWindowX { get; set; }
    public int MainWindowY { get; set; }
    public string? SkinId { get; set; }
    public string? Appearance { get; set; }
    public string? LastDatabasePath { get; set; }
    public string[] EntryColumnLayout { get; set; } = [];
    public string[] VisibleCustomColumns { get; set; } = [];
    public string[] LastEntries { get; set; } = [];
    public string[] LastGroups { get; set; } = [];
    public string[] KeyFiles { get; set; } = [];
    public List<RecentDatabaseEntry> RecentDatabases { get; set; } = [];
    public double? PreviewPaneHeight { get; set; }
    public Dictionary<string, string> ShortcutOverrides { get; set; } = [];
    public bool IsQuickSearchHotkeyEnabled { get; set; } = false;
    public string? QuickSearchHotkey { get; set; }
    public string? QuickSearchHotkeyPhysicalKey { get; set; }
    public bool IsPasswordGeneratorHotkeyEnabled { get; set; } = false;
    public string? PasswordGeneratorHotkey { get; set; }
    public string? PasswordGeneratorHotkeyPhysicalKey { get; set; }
    public bool IsAutoTypeHotkeyEnabled { get; set; } = false;
    public string? AutoTypeHotkey { get; set; }
    public string? AutoTypeHotkeyPhysicalKey { get; set; }
    public bool IsUpdateCheckEnabled { get; set; } = false;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public string? SkippedUpdateVersion { get; set; }
    public string? UpdateFeedUrl { get; set; }
    public string? UpdateToken { get; set; }
    public List<SyncLinkSettings> SyncLinks { get; set; } = [];
    public string? MicrosoftClientId { get; set; }
    public string? MicrosoftTenantId { get; set; }
    public string? NextcloudServer { get; set; }
    public string? NextcloudLoginName { get; set; }
    public bool SyncAfterSave { get; set; } = true;
    public bool IsPeriodicSyncEnabled { get; set; } = false;
    public int PeriodicSyncMinutes { get; set; } = 15;
    public Dictionary<string, BiometricVaultRecord> BiometricUnlocks { get; set; } = [];

    /// <summary>
    /// The path is read from ApplicationStatePaths on each access and is not cached here.
    /// </summary>
    public static string SettingsFilePath => ApplicationStatePaths.SettingsFilePath;

    /// <summary>
    /// Load never throws because of a bad file: it swallows any read or parse exception and returns
    /// defaults. A corrupt file is therefore replaced by default settings at the next Save.
    /// </summary>
    public static AppSettings Load()
    {
        var path = SettingsFilePath;
        if (!File.Exists(path))
            return new AppSettings();

        try
        {
            var json = File.ReadAllText(path);
            // A JSON literal null deserializes to null, so the fallback is needed here. Keys
            // missing from the file keep their initializer values, because the instance is
            // constructed before its properties are set.
            return JsonSerializer.Deserialize(json, AppSettingsJsonContext.Default.AppSettings) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Unlike Load, Save passes exceptions from creating the folder or writing the file on to the
    /// caller. WriteAllText replaces the previous file contents completely.
    /// </summary>
    public void Save()
    {
        var path = SettingsFilePath;
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a root path, and then no folder is created.
        if (dir is not null)
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(this, AppSettingsJsonContext.Default.AppSettings);
        File.WriteAllText(path, json);
    }
}

[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext;
