/*
 * Holds the user-adjustable settings as one mutable record whose property initializers give the
 * defaults a new instance starts with, and a class describing per-database biometric unlock state
 * that the record keeps in a list. Because AppSettings is a record, two instances compare equal
 * member by member, but its List properties compare by reference. A with-expression copy shares
 * those same lists until they are replaced.
 */
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Services;

internal sealed record AppSettings
{
    /// <summary>
    /// Filled by calling the view model's factory on each construction, unlike the other list
    /// settings, which start empty.
    /// </summary>
    public List<string> VisibleEntryColumns { get; set; } = DatabaseTabViewModel.CreateDefaultVisibleEntryColumns();
    public int EntryColumnSchema { get; set; }
    public bool IsAutoLockEnabled { get; set; } = true;
    public bool LockOnSystemLock { get; set; } = true;
    public int AutoLockMinutes { get; set; } = 15;
    public bool IsClipboardClearEnabled { get; set; } = true;
    public int ClipboardClearSeconds { get; set; } = 25;
    public bool ShowPasswordsInMainWindow { get; set; }
    public bool HideRootGroupInPaths { get; set; } = true;
    public bool DuplicateOpensEditor { get; set; }
    /// <summary>
    /// The initializer runs on every construction, so the default is whatever LocalizationService
    /// reports at the moment the instance is created.
    /// </summary>
    public string Language { get; set; } = LocalizationService.CultureOrSystemDefault;
    public double MainWindowWidth { get; set; } = 1100;
    public double MainWindowHeight { get; set; } = 750;
    public bool MainWindowMaximized { get; set; } = true;
    /// <summary>
    /// Defaults to false while MainWindowX and MainWindowY default to 0, so this flag is what tells
    /// a stored position apart from one never set.
    /// </summary>
    public bool HasMainWindowPosition { get; set; }
    public double MainWindowX { get; set; }
    public double MainWindowY { get; set; }
    public string SkinId { get; set; } = "Catppuccin";
    public string Appearance { get; set; } = "System";
    public string LastDatabasePath { get; set; } = "";
    public List<EntryColumnSize> EntryColumnLayout { get; set; } = [];
    public List<string> VisibleCustomColumns { get; set; } = [];
    public List<LastEntry> LastEntries { get; set; } = [];
    public List<LastGroup> LastGroups { get; set; } = [];
    public List<KeyFileLink> KeyFiles { get; set; } = [];
    public List<string> RecentDatabases { get; set; } = [];
    public double PreviewPaneHeight { get; set; } = 180;
    public List<ShortcutOverride> ShortcutOverrides { get; set; } = [];
    public bool IsQuickSearchHotkeyEnabled { get; set; } = true;
    public string QuickSearchHotkey { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the paired hotkey string, which defaults to empty, so an unset physical key
    /// reads as null.
    /// </summary>
    public string? QuickSearchHotkeyPhysicalKey { get; set; }
    public bool IsPasswordGeneratorHotkeyEnabled { get; set; } = true;
    public string PasswordGeneratorHotkey { get; set; } = "";
    public string? PasswordGeneratorHotkeyPhysicalKey { get; set; }
    public bool IsAutoTypeHotkeyEnabled { get; set; } = true;
    public string AutoTypeHotkey { get; set; } = "";
    public string? AutoTypeHotkeyPhysicalKey { get; set; }
    public bool IsUpdateCheckEnabled { get; set; } = true;
    public string LastUpdateCheckUtc { get; set; } = "";
    public string SkippedUpdateVersion { get; set; } = "";
    public string UpdateFeedUrl { get; set; } = "";
    public string UpdateToken { get; set; } = "";
    public List<DatabaseSyncLink> SyncLinks { get; set; } = [];
    public string MicrosoftClientId { get; set; } = "";
    public string MicrosoftTenantId { get; set; } = "";
    public string NextcloudServer { get; set; } = "";
    public string NextcloudLoginName { get; set; } = "";
    public bool SyncAfterSave { get; set; }
    public bool IsPeriodicSyncEnabled { get; set; }
    public int PeriodicSyncMinutes { get; set; } = 5;
    public List<BiometricUnlockRecord> BiometricUnlocks { get; set; } = [];
}

/// <summary>
/// A reference-type class rather than a record, so items in BiometricUnlocks compare by reference
/// and are shared, not copied, by a with-expression on AppSettings.
/// </summary>
internal sealed class BiometricUnlockRecord
{
    public string DatabasePath { get; set; } = "";
    public bool IsDeclined { get; set; }
    public string SecretKey { get; set; } = "";
    public string Ciphertext { get; set; } = "";
    public string EnrollmentState { get; set; } = "";
    /// <summary>
    /// If never assigned, this stays DateTime.MinValue with Unspecified kind rather than a UTC
    /// time.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
}
