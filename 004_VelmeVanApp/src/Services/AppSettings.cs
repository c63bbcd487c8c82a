namespace VelmeVan.App.Services;

/// <summary>
/// Persisted user settings (application.json inside VelmeVan's own
/// ~/Library/Application Support/VelmeVan/ directory).
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Numeric, boolean and date settings without an initializer start at zero, false or
    /// DateTime.MinValue when the stored file lacks them.
    /// </summary>
    public int EntryColumnSchema { get; set; }
    public bool ShowPasswordsInMainWindow { get; set; }
    public double MainWindowWidth { get; set; }
    public double MainWindowHeight { get; set; }
    /// <summary>
    /// Width, height and the maximized flag are separate, so the normal size can still be restored
    /// after un-maximizing.
    /// </summary>
    public bool MainWindowMaximized { get; set; }

    // Main window position: HasMainWindowPosition tells a stored position apart
    // from the defaults.
    public bool HasMainWindowPosition { get; set; }
    /// <summary>
    /// X and Y are only meaningful when HasMainWindowPosition is true; 0,0 alone could be a real
    /// position.
    /// </summary>
    public int MainWindowX { get; set; }
    public int MainWindowY { get; set; }
    public double PreviewPaneHeight { get; set; }
    public bool IsAutoTypeHotkeyEnabled { get; set; }
    /// <summary>
    /// DateTime.MinValue until the first check, so it reads as a check that is long overdue.
    /// </summary>
    public DateTime LastUpdateCheckUtc { get; set; }
    public bool IsPeriodicSyncEnabled { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so callers can add to them without a null check.
    /// </summary>
    public List<string> VisibleEntryColumns { get; set; } = new();

    /// <summary>
    /// Security settings.
    /// </summary>
    public bool IsAutoLockEnabled { get; set; } = true;
    public bool LockOnSystemLock { get; set; } = true;
    /// <summary>
    /// Minutes; paired with IsAutoLockEnabled, which decides whether it applies.
    /// </summary>
    public int AutoLockMinutes { get; set; } = 5;
    public bool IsClipboardClearEnabled { get; set; } = true;
    /// <summary>
    /// Seconds; only used while IsClipboardClearEnabled is true.
    /// </summary>
    public int ClipboardClearSeconds { get; set; } = 15;
    public bool HideRootGroupInPaths { get; set; } = true;
    public bool DuplicateOpensEditor { get; set; } = true;
    /// <summary>
    /// "auto" is a language id like any other stored here; no other value is validated in this
    /// class.
    /// </summary>
    public string Language { get; set; } = "auto";

    /// <summary>
    /// The active skin ("glass" by default). An unknown id resolves to the
    /// default rather than failing to start.
    /// </summary>
    public string SkinId { get; set; } = "glass";

    /// <summary>
    /// The active appearance mode (light/dark/auto). "auto" follows the OS.
    /// </summary>
    public string Appearance { get; set; } = "auto";
    public string LastDatabasePath { get; set; } = string.Empty;
    public List<EntryColumnLayout> EntryColumnLayout { get; set; } = new();
    public List<string> VisibleCustomColumns { get; set; } = new();
    public List<LastEntry> LastEntries { get; set; } = new();
    public List<LastGroup> LastGroups { get; set; } = new();
    public List<KeyFileLink> KeyFiles { get; set; } = new();
    public List<string> RecentDatabases { get; set; } = new();
    public List<ShortcutOverride> ShortcutOverrides { get; set; } = new();
    public bool IsQuickSearchHotkeyEnabled { get; set; } = true;

    /// <summary>
    /// The quick search system-wide shortcut.
    /// </summary>
    public string QuickSearchHotkey { get; set; } = string.Empty;
    /// <summary>
    /// Each hotkey is stored twice, as a string and by physical key; the two pairs are empty until
    /// set.
    /// </summary>
    public string QuickSearchHotkeyPhysicalKey { get; set; } = string.Empty;
    public bool IsPasswordGeneratorHotkeyEnabled { get; set; } = true;
    public string PasswordGeneratorHotkey { get; set; } = string.Empty;
    public string PasswordGeneratorHotkeyPhysicalKey { get; set; } = string.Empty;

    /// <summary>
    /// The auto-type system-wide shortcut.
    /// </summary>
    public string AutoTypeHotkey { get; set; } = string.Empty;
    public string AutoTypeHotkeyPhysicalKey { get; set; } = string.Empty;

    /// <summary>
    /// Update check settings.
    /// </summary>
    public bool IsUpdateCheckEnabled { get; set; } = true;
    public string SkippedUpdateVersion { get; set; } = string.Empty;
    public string UpdateFeedUrl { get; set; } = string.Empty;
    /// <summary>
    /// Stored in plain JSON with the other settings in application.json.
    /// </summary>
    public string UpdateToken { get; set; } = string.Empty;
    public List<DatabaseSyncLink> SyncLinks { get; set; } = new();
    public string MicrosoftClientId { get; set; } = string.Empty;
    public string MicrosoftTenantId { get; set; } = string.Empty;
    /// <summary>
    /// Addresses of Microsoft Graph and of the Microsoft sign-in; empty = Microsoft's own
    /// (https://graph.microsoft.com/v1.0, https://login.microsoftonline.com).
    /// </summary>
    public string MicrosoftGraphUrl { get; set; } = string.Empty;
    public string MicrosoftLoginUrl { get; set; } = string.Empty;
    public string NextcloudServer { get; set; } = string.Empty;
    public string NextcloudLoginName { get; set; } = string.Empty;
    public bool SyncAfterSave { get; set; } = true;
    /// <summary>
    /// Minutes; applies only while IsPeriodicSyncEnabled is true, which defaults to false.
    /// </summary>
    public int PeriodicSyncMinutes { get; set; } = 5;

    /// <summary>
    /// Biometric unlock records, one per database.
    /// </summary>
    public List<BiometricUnlockRecord> BiometricUnlocks { get; set; } = new();
}
