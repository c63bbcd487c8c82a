using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.Sync.OneDrive;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// The preferences window: each persisted value is on a property, and every
/// change is written straight away. Skin and colour scheme are applied to the
/// running app as soon as they change.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isAutoLockEnabled;
    [ObservableProperty]
    private int _autoLockMinutes;
    [ObservableProperty]
    private bool _isClipboardClearEnabled;
    [ObservableProperty]
    private int _clipboardClearSeconds;
    [ObservableProperty]
    private bool _showPasswordsInMainWindow;
    [ObservableProperty]
    private bool _hideRootGroupInPaths;
    [ObservableProperty]
    private bool _duplicateOpensEditor;

    [ObservableProperty]
    private bool _lockOnSystemLock = true;

    /// <summary>Every language the app ships, with the automatic choice first.</summary>
    public IReadOnlyList<LanguageChoice> Languages { get; } = LanguageChoice.All;

    /// <summary>Which language is in use.</summary>
    [ObservableProperty]
    private LanguageChoice _selectedLanguage = LanguageChoice.All[0];

    /// <summary>The colour scheme choices, in the order they are offered.</summary>
    public IReadOnlyList<AppearanceChoice> Appearances { get; } = AppearanceChoice.All;

    /// <summary>The currently chosen colour scheme. Changing it re-themes the open window immediately.</summary>
    [ObservableProperty]
    private AppearanceChoice _selectedAppearance = AppearanceChoice.For(null);

    /// <summary>The visual style. Changing it repaints the open window immediately.</summary>
    [ObservableProperty]
    private SkinInfo _selectedSkin = SkinManager.Resolve(null);

    /// <summary>The catalogue the selector shows.</summary>
    public IReadOnlyList<SkinInfo> Skins => SkinManager.Catalogue;

    /// <summary>True when the chosen skin fixes the colour scheme and the Appearance selector should say so instead of offering a choice it would ignore.</summary>
    public bool IsAppearanceSelectable => SelectedSkin.FixedAppearance is null;

    /// <summary>Why the Appearance selector cannot be used, if it cannot.</summary>
    public string AppearanceFixedHint => SelectedSkin.FixedAppearance switch
    {
        "dark" => Strings.Get("SkinNurDunkel"),
        "light" => Strings.Get("SkinNurHell"),
        _ => string.Empty,
    };

    partial void OnSelectedAppearanceChanged(AppearanceChoice value) => ApplyEffectiveAppearance();

    partial void OnSelectedSkinChanged(SkinInfo value)
    {
        // The skin is applied before the theme variant is worked out, and the effective variant
        // depends on the skin as well as the chosen scheme.
        SkinManager.Apply(value.Id);
        ApplyEffectiveAppearance();
        // These two are computed from SelectedSkin and have no generated notification, so they
        // must be raised here or the Appearance selector would keep its old state.
        OnPropertyChanged(nameof(IsAppearanceSelectable));
        OnPropertyChanged(nameof(AppearanceFixedHint));
    }

    /// <summary>Sets the app's theme variant from the skin and the chosen colour scheme together.</summary>
    private void ApplyEffectiveAppearance()
    {
        var app = Avalonia.Application.Current;
        // Current can be null when no Avalonia application is running; the variant is then left
        // unset.
        if (app is not null)
            app.RequestedThemeVariant = AppearanceMode.Variant(AppearanceMode.Effective(SelectedSkin.Id, SelectedAppearance.Id));
    }

    /// <summary>Whether to look for new versions in the background.</summary>
    [ObservableProperty]
    private bool _isUpdateCheckEnabled;

    /// <summary>The token to present when asking for that feed.</summary>
    [ObservableProperty]
    private string _updateToken = string.Empty;

    /// <summary>Where to look for updates.</summary>
    [ObservableProperty]
    private string _updateFeedUrl = string.Empty;

    /// <summary>The version the update prompt was last declined for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkippedVersion))]
    private string _skippedUpdateVersion = string.Empty;

    /// <summary>
    /// Any non-empty version counts, so an empty string means no version has been skipped.
    /// </summary>
    public bool HasSkippedVersion => SkippedUpdateVersion.Length > 0;

    [ObservableProperty]
    private string _microsoftClientId = string.Empty;

    [ObservableProperty]
    private string _microsoftTenantId = string.Empty;

    [ObservableProperty]
    private bool _syncAfterSave;

    [ObservableProperty]
    private bool _isPeriodicSyncEnabled;

    /// <summary>
    /// Five minutes is used until Load puts in the stored value.
    /// </summary>
    [ObservableProperty]
    private int _periodicSyncMinutes = 5;

    /// <summary>The version running right now, for the header of this dialog.</summary>
    public string CurrentVersionText => $"VelmeVan {AppVersion.Current}";

    /// <summary>Whether a Microsoft account is signed in right now.</summary>
    public bool IsSignedIn => _isSignedIn;

    private bool _isSignedIn;

    /// <summary>Where the sign-in is kept, as the account names it.</summary>
    private string _secretStoreName = string.Empty;

    /// <summary>Whether that store keeps the sign-in across restarts.</summary>
    private bool _signInSurvivesRestart = true;

    /// <summary>
    /// Built from the cached fields, so the text changes only after RefreshSignInState runs.
    /// </summary>
    public string SignInStateText => _isSignedIn
        ? $"Angemeldet. Der Zugang liegt im {_secretStoreName}."
        : "Nicht angemeldet.";

    public string SignInButtonText => _isSignedIn ? "Abmelden" : "Anmelden…";

    /// <summary>Whether the dialog has to warn that the sign-in will not survive a restart.</summary>
    public bool ShowVolatileSignInWarning => !_signInSurvivesRestart;

    /// <summary>Re-reads the account's sign-in state and tells the bound texts.</summary>
    public void RefreshSignInState()
    {
        var account = SyncServices.Account;
        // These fields are copied from the account in one pass, and the bound texts are only
        // notified afterwards, so the bindings never see a mix of old and new state.
        _isSignedIn = account.IsSignedIn;
        _secretStoreName = account.SecretStoreName;
        _signInSurvivesRestart = account.SignInSurvivesRestart;
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignInStateText));
        OnPropertyChanged(nameof(SignInButtonText));
        OnPropertyChanged(nameof(ShowVolatileSignInWarning));
    }

    /// <summary>Whether biometric unlock can be used on this machine.</summary>
    public bool IsBiometricAvailable => _isBiometricAvailable;

    private bool _isBiometricAvailable;

    public ObservableCollection<BiometricUnlockRowViewModel> BiometricUnlocks { get; } = new();

    public bool HasBiometricUnlocks => BiometricUnlocks.Count > 0;

    /// <summary>What the section says about biometric unlock.</summary>
    public string BiometricStateText
    {
        get
        {
            if (!_isBiometricAvailable)
                return Strings.Get("BiometrieNichtVerfugbar");
            // The empty-list message is shown only when biometrics are available, so an
            // unavailable machine never gets two messages.
            return BiometricUnlocks.Count > 0 ? string.Empty : Strings.Get("BiometrieKeineEintrage");
        }
    }

    /// <summary>
    /// The text line is hidden when there is nothing to say: biometrics are available and at least
    /// one database is enrolled.
    /// </summary>
    public bool ShowBiometricStateText => !string.IsNullOrEmpty(BiometricStateText);

    /// <summary>Re-check what the credential store holds and rebuild the list.</summary>
    public void RefreshBiometricUnlocks()
    {
        _isBiometricAvailable = BiometricUnlockCommands.IsAvailable;
        // The list is rebuilt from scratch each time, so a record removed from the credential
        // store disappears here as well.
        BiometricUnlocks.Clear();
        foreach (var record in BiometricUnlockMemory.Enrolled(AppSettingsStore.Current.BiometricUnlocks))
            BiometricUnlocks.Add(new BiometricUnlockRowViewModel(record.DatabasePath));

        // These values are computed from fields, not generated properties, so each must be raised
        // by hand after the refresh.
        OnPropertyChanged(nameof(IsBiometricAvailable));
        OnPropertyChanged(nameof(HasBiometricUnlocks));
        OnPropertyChanged(nameof(BiometricStateText));
        OnPropertyChanged(nameof(ShowBiometricStateText));
    }

    /// <summary>When updates were last looked for.</summary>
    public string LastUpdateCheckText
    {
        get
        {
            var checkedAt = AppSettingsStore.Current.LastUpdateCheckUtc;
            // A default timestamp means no check has happened yet; any other value is turned into
            // local time and shown in the current culture's short format.
            return checkedAt == default
                ? Strings.Get("ZuletztGeprueftNie")
                : Strings.Format("ZuletztGeprueftAm", checkedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));
        }
    }

    /// <summary>Re-read by the dialog itself after it has checked, so the line is not frozen at open.</summary>
    public void RefreshLastUpdateCheck() => OnPropertyChanged(nameof(LastUpdateCheckText));

    /// <summary>Whether this platform can register the app to start at sign-in.</summary>
    public bool IsLoginItemSupported => LoginItem.IsSupported;

    /// <summary>
    /// Whether to start the app when the user signs in.
    /// </summary>
    /// <remarks>
    /// Applied to the system as soon as it changes; a change the system refuses is
    /// reverted to what is actually registered.
    /// </remarks>
    [ObservableProperty]
    private bool _startAtLogin = LoginItem.IsEnabled;

    /// <summary>Set while <see cref="StartAtLogin"/> is being reverted after a refused change, so the revert does not ask the command to refuse again.</summary>
    private bool _applyingLoginItem;

    /// <summary>Why the last registration change did not happen, for the dialog to show; empty when it did.</summary>
    [ObservableProperty]
    private string _loginItemStatus = string.Empty;

    partial void OnStartAtLoginChanged(bool value)
    {
        // Reached when the failure path below resets StartAtLogin; the registration call is
        // skipped so the reverted value is not applied again.
        if (_applyingLoginItem)
            return;

        string? error;
        if (value ? LoginItem.TryEnable(out error) : LoginItem.TryDisable(out error))
        {
            LoginItemStatus = string.Empty;
            return;
        }

        // A "KeinPaket" error gets its own message; any other error text is shown inside the
        // general failure message, and a null error shows as empty.
        LoginItemStatus = error == "KeinPaket"
            ? Strings.Get("AutostartNurAusPaket")
            : Strings.Format("AutostartFehlgeschlagen", error ?? string.Empty);
        // The flag stops the assignment below from running this handler again, which would try to
        // register or unregister a second time.
        _applyingLoginItem = true;
        // Reverts to what the system actually holds rather than to the old value, so the box
        // matches the real registration even if it changed elsewhere.
        StartAtLogin = LoginItem.IsEnabled;
        _applyingLoginItem = false;
    }

    /// <summary>What the section says about the last restore point, or that there is none.</summary>
    public string RestorePointText
    {
        get
        {
            if (!_hasRestorePoint)
                return Strings.Get("RestoreKeine");
            // A restore point with no version is still offered; only the wording changes.
            return _restoreVersion.Length == 0
                ? Strings.Get("RestoreBereit")
                : Strings.Format("RestoreVersion", _restoreVersion);
        }
    }

    /// <summary>
    /// Learns whether the installation has a restore point to offer and which version it is.
    /// </summary>
    public void RefreshRestorePoint()
    {
        // If the installation cannot be found, there is no restore point, and the text says so.
        var installation = UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory);
        var point = installation is null ? null : UpdateCommands.FindRestorePoint(installation);
        _hasRestorePoint = point is not null;
        _restoreVersion = point?.Version ?? string.Empty;

        // Raised by name because HasRestorePoint is not declared in this class.
        OnPropertyChanged("HasRestorePoint");
        OnPropertyChanged(nameof(RestorePointText));
    }

    private bool _hasRestorePoint;

    private string _restoreVersion = string.Empty;

    /// <summary>True while <see cref="Load"/> is filling the properties, so nothing is written back yet.</summary>
    private bool _loading;

    /// <summary>Reads the stored settings.</summary>
    public static SettingsViewModel Load()
    {
        var stored = AppSettingsStore.Current;
        var vm = new SettingsViewModel
        {
            _loading = true,
            IsAutoLockEnabled = stored.IsAutoLockEnabled,
            LockOnSystemLock = stored.LockOnSystemLock,
            AutoLockMinutes = stored.AutoLockMinutes,
            IsClipboardClearEnabled = stored.IsClipboardClearEnabled,
            ClipboardClearSeconds = stored.ClipboardClearSeconds,
            ShowPasswordsInMainWindow = stored.ShowPasswordsInMainWindow,
            HideRootGroupInPaths = stored.HideRootGroupInPaths,
            DuplicateOpensEditor = stored.DuplicateOpensEditor,
            SelectedLanguage = LanguageChoice.For(stored.Language),
            SelectedSkin = SkinManager.Resolve(stored.SkinId),
            SelectedAppearance = AppearanceChoice.For(stored.Appearance),
            IsUpdateCheckEnabled = stored.IsUpdateCheckEnabled,
            UpdateToken = stored.UpdateToken,
            UpdateFeedUrl = stored.UpdateFeedUrl,
            SkippedUpdateVersion = stored.SkippedUpdateVersion,
            MicrosoftClientId = stored.MicrosoftClientId,
            MicrosoftTenantId = stored.MicrosoftTenantId,
            SyncAfterSave = stored.SyncAfterSave,
            IsPeriodicSyncEnabled = stored.IsPeriodicSyncEnabled,
            PeriodicSyncMinutes = stored.PeriodicSyncMinutes,
        };
        // Cleared before the Refresh and Load calls, but those run before Save is subscribed, so
        // they still write nothing.
        vm._loading = false;
        vm.RefreshSignInState();
        vm.RefreshBiometricUnlocks();
        vm.RefreshRestorePoint();
        vm.LoadShortcuts();
        vm.LoadGlobalHotkeys();

        // Subscribed only after every property and section has been filled, so loading never
        // writes back. From here on any PropertyChanged, including derived texts, hints and status
        // lines, rewrites the whole settings store.
        vm.PropertyChanged += (_, _) => vm.Save();
        return vm;
    }

    /// <summary>Writes every setting of this dialog back to the store.</summary>
    private void Save()
    {
        // Skips writing while Load is still filling properties, so the store is not overwritten
        // with a mix of loaded and default values.
        if (_loading)
            return;

        var settings = AppSettingsStore.Current;
        settings.MicrosoftClientId = MicrosoftClientId;
        settings.MicrosoftTenantId = MicrosoftTenantId;
        settings.SyncAfterSave = SyncAfterSave;
        settings.IsPeriodicSyncEnabled = IsPeriodicSyncEnabled;
        // The stored minutes are clamped, but the property keeps what was typed, so the dialog and
        // the store can show different numbers.
        settings.PeriodicSyncMinutes = PeriodicSync.ClampMinutes(PeriodicSyncMinutes);
        settings.IsAutoLockEnabled = IsAutoLockEnabled;
        settings.LockOnSystemLock = LockOnSystemLock;
        settings.AutoLockMinutes = AutoLockMinutes;
        settings.IsClipboardClearEnabled = IsClipboardClearEnabled;
        settings.ClipboardClearSeconds = ClipboardClearSeconds;
        settings.ShowPasswordsInMainWindow = ShowPasswordsInMainWindow;
        settings.HideRootGroupInPaths = HideRootGroupInPaths;
        settings.DuplicateOpensEditor = DuplicateOpensEditor;
        settings.Language = SelectedLanguage.Code;
        settings.SkinId = SelectedSkin.Id;
        settings.Appearance = SelectedAppearance.Id;
        settings.IsUpdateCheckEnabled = IsUpdateCheckEnabled;
        // Only the stored copies of the token and feed address are trimmed; the bound text keeps
        // any spaces the user typed.
        settings.UpdateToken = UpdateToken.Trim();
        settings.UpdateFeedUrl = UpdateFeedUrl.Trim();
        settings.SkippedUpdateVersion = SkippedUpdateVersion;
        AppSettingsStore.Save();
    }

    /// <summary>Rebuilds this section from the registered hotkeys.</summary>
    public void LoadGlobalHotkeys()
    {
        GlobalHotkeyRows.Clear();
        foreach (var action in GlobalHotkeys.All)
            GlobalHotkeyRows.Add(new GlobalHotkeyRowViewModel(action, true));
    }

    /// <summary>Starts recording one, which also stops every other recording: the two never coexist.</summary>
    public void StartRecordingGlobalHotkey(GlobalHotkeyRowViewModel row)
    {
        // In-window shortcut recording is stopped first, so no in-window row and no global hotkey
        // row record at the same time.
        StopRecording();
        foreach (var r in GlobalHotkeyRows)
            if (ReferenceEquals(r, row)) r.StartRecording(); else r.StopRecording();
        ShortcutHint = string.Empty;
    }

    /// <summary>The one whose keystrokes should be offered, if any is recording at all.</summary>
    public GlobalHotkeyRowViewModel? RecordingGlobalHotkey()
    {
        foreach (var row in GlobalHotkeyRows)
            if (row.IsRecording) return row;
        return null;
    }

    /// <summary>
    /// Tries to use one.
    /// </summary>
    /// <remarks>
    /// Checked against the system-wide bindings and against every in-window
    /// shortcut; a clash is reported on the row and nothing changes.
    /// </remarks>
    public bool ApplyGlobalHotkey(GlobalHotkeyRowViewModel row, Avalonia.Controls.Window mainWindow, Avalonia.Input.Key key, Avalonia.Input.PhysicalKey physical, Avalonia.Input.KeyModifiers modifiers)
    {
        var gesture = new Avalonia.Input.KeyGesture(key, modifiers);
        // The row's own action is passed so that its current binding is not counted as a clash
        // with itself.
        var clash = HotkeyConflicts.ForSystemWide(gesture, row.Which, SystemWideBindings(), InWindowBindings());
        if (clash is not null)
        {
            row.Reject(HotkeyConflicts.Describe(clash, ShortcutBindings.Display(gesture, true)));
            return false;
        }
        // Only reached when no clash was found; the row decides whether the binding takes effect
        // and its result is returned.
        return row.Apply(mainWindow, key, physical, modifiers);
    }

    /// <summary>Every global hotkey row's binding.</summary>
    private IEnumerable<(GlobalHotkey Action, string Label, Avalonia.Input.KeyGesture? Gesture)> SystemWideBindings() =>
        GlobalHotkeyRows.Select(r => (r.Which, r.Label, r.Gesture));

    /// <summary>This app's own shortcuts, as the rows currently hold them.</summary>
    private IReadOnlyDictionary<VaultShortcut, Avalonia.Input.KeyGesture> InWindowBindings() =>
        Shortcuts.ToDictionary(r => r.Action, r => r.Gesture);

    /// <summary>Rebuilds the section from whatever is in the store now.</summary>
    public void LoadShortcuts()
    {
        Shortcuts.Clear();
        // Effective merges the stored overrides with the defaults; every editable action is looked
        // up in the result, so each one needs an entry there.
        var active = ShortcutBindings.Effective(AppSettingsStore.Current.ShortcutOverrides, true);
        foreach (var action in ShortcutBindings.Editable)
            Shortcuts.Add(new ShortcutRowViewModel(action, active[action], true));
    }

    /// <summary>Starts recording one row, which also stops every other recording.</summary>
    public void StartRecording(ShortcutRowViewModel row)
    {
        foreach (var r in Shortcuts)
            r.IsRecording = ReferenceEquals(r, row);
        ShortcutHint = string.Empty;
    }

    /// <summary>Stops every recording. Called on close, so nothing is left swallowing keystrokes.</summary>
    public void StopRecording()
    {
        foreach (var r in Shortcuts)
            r.IsRecording = false;
    }

    /// <summary>
    /// Tries to use one. Returns false — and nothing changes — when it would
    /// clash: one combination cannot mean two things, and taking the other
    /// row's in silence is how a shortcut stops existing without anyone
    /// deciding it should.
    /// </summary>
    public bool ApplyShortcut(ShortcutRowViewModel row, Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
    {
        // Checked before the conflict tests, so an unbindable combination gets the modifier hint
        // and not a clash message.
        if (!ShortcutBindings.CanBind(key, modifiers))
        {
            ShortcutHint = Strings.Get("HinweisZusatztaste");
            return false;
        }

        var gesture = new Avalonia.Input.KeyGesture(key, modifiers);
        // First checks this app's own shortcuts, using the rows as they stand and not the store,
        // so unsaved edits take part.
        if (ShortcutBindings.Conflict(InWindowBindings(), row.Action, gesture) is { } other)
        {
            ShortcutHint = Strings.Format("HinweisBelegt", ShortcutBindings.Display(gesture, true), ShortcutBindings.Label(other));
            return false;
        }

        // Then checks the global hotkeys, so one combination cannot mean both an in-window
        // shortcut and a system-wide one.
        var crossScope = HotkeyConflicts.ForInWindow(gesture, SystemWideBindings());
        if (crossScope is not null)
        {
            ShortcutHint = HotkeyConflicts.Describe(crossScope, ShortcutBindings.Display(gesture, true));
            return false;
        }

        row.Set(gesture, true);
        // Recording stops only on success; on a rejection the row keeps recording so another
        // combination can be tried.
        StopRecording();
        ShortcutHint = string.Empty;
        // Each accepted change is written at once, as are the other settings in this dialog.
        SaveShortcuts();
        return true;
    }

    /// <summary>Back to the defaults, for all of them.</summary>
    public void ResetShortcuts()
    {
        foreach (var r in Shortcuts)
            r.Set(ShortcutBindings.Default(r.Action, true), true);
        StopRecording();
        SaveShortcuts();
        // The defaults can still clash with a global hotkey, so after the reset the overlap is
        // reported instead of being left hidden.
        ReportOverlap();
    }

    /// <summary>
    /// Says whether a global hotkey and one of this app's own shortcuts currently
    /// share a combination.
    /// </summary>
    public void ReportOverlap()
    {
        var overlap = HotkeyConflicts.FirstAcross(SystemWideBindings(), InWindowBindings());
        // Only the first overlap found is reported; with none, any earlier hint is cleared.
        ShortcutHint = overlap is null ? string.Empty : HotkeyConflicts.Describe(overlap.Value, ShortcutBindings.Display(overlap.Value.Gesture, true));
    }

    /// <summary>
    /// Writes down what differs from the built-ins, and nothing else: a
    /// default left out of the file keeps meaning the default if the built-in
    /// ever changes, which a saved copy of it cannot say.
    /// </summary>
    private void SaveShortcuts()
    {
        var overrides = AppSettingsStore.Current.ShortcutOverrides;
        // The list is cleared and rebuilt from the rows, so an action whose row is back to its
        // default loses its override entry.
        overrides.Clear();
        foreach (var row in Shortcuts)
            if (!row.IsDefault)
                overrides.Add(new ShortcutOverride { Action = row.Action.ToString(), Gesture = row.Gesture.ToString() });
        AppSettingsStore.Save();
    }

    public ObservableCollection<ShortcutRowViewModel> Shortcuts { get; } = new();

    [ObservableProperty]
    private string _shortcutHint = string.Empty;

    /// <summary>The global hotkey rows.</summary>
    public ObservableCollection<GlobalHotkeyRowViewModel> GlobalHotkeyRows { get; } = new();
}
