/*
 * Copies the settings of a KeePass PwDatabase into observable fields, lets the UI edit those
 * copies, and then writes them back with Apply. The database uses a negative value to mean "off"
 * for several limits. Each of these becomes a bool flag plus a number field, and the number keeps
 * its default while the flag is off. Apply writes only the values that differ from the database,
 * so untouched settings keep their change times. SettingsChanged is stamped only when something
 * was written.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using KeePassLib;

namespace VelmeVan.App.ViewModels;

/// <summary>Editable copy of the database-level settings.</summary>
public sealed partial class DatabaseSettingsViewModel : ViewModelBase
{
    private readonly PwDatabase _db;

    public DatabaseSettingsViewModel(PwDatabase db)
    {
        _db = db;
        _name = db.Name;
        _description = db.Description;
        _defaultUserName = db.DefaultUserName;
        // Any algorithm other than None shows as compressed. Apply writes GZip whenever the box is
        // checked, so a different non-None algorithm becomes GZip on Apply.
        _isCompressed = db.Compression != PwCompressionAlgorithm.None;
        _isRecycleBinEnabled = db.RecycleBinEnabled;
        _maintenanceHistoryDays = (int)db.MaintenanceHistoryDays;

        // When there is no recommendation, the days field keeps its 182 default, so ticking the
        // box later starts from that value.
        _isMasterKeyChangeRecommended = db.MasterKeyChangeRec >= 0;
        if (_isMasterKeyChangeRecommended)
            _masterKeyChangeRecommendedDays = (int)db.MasterKeyChangeRec;

        _isMasterKeyChangeForced = db.MasterKeyChangeForce >= 0;
        if (_isMasterKeyChangeForced)
            _masterKeyChangeForcedDays = (int)db.MasterKeyChangeForce;

        _isHistoryItemLimited = db.HistoryMaxItems >= 0;
        if (_isHistoryItemLimited)
            _historyMaxItems = db.HistoryMaxItems;

        _isHistorySizeLimited = db.HistoryMaxSize >= 0;
        if (_isHistorySizeLimited)
            _historyMaxSizeKb = (int)(db.HistoryMaxSize / 1024);
    }

    /// <summary>
    /// This only raises the observable flag. The database is not touched, and Apply neither reads
    /// nor resets the flag.
    /// </summary>
    public void NoteMasterKeyChanged() => WasMasterKeyChanged = true;

    /// <summary>Writes the values back onto the database.</summary>
    /// <returns>True when anything changed.</returns>
    public bool Apply()
    {
        // Every field written in this call shares one timestamp, so the per-field change times and
        // SettingsChanged all match.
        bool changed = false;
        DateTime now = DateTime.UtcNow;

        if (_db.Name != Name) { _db.Name = Name; _db.NameChanged = now; changed = true; }
        if (_db.Description != Description) { _db.Description = Description; _db.DescriptionChanged = now; changed = true; }
        if (_db.DefaultUserName != DefaultUserName) { _db.DefaultUserName = DefaultUserName; _db.DefaultUserNameChanged = now; changed = true; }
        if (_db.RecycleBinEnabled != IsRecycleBinEnabled) { _db.RecycleBinEnabled = IsRecycleBinEnabled; _db.RecycleBinChanged = now; changed = true; }

        var compression = IsCompressed ? PwCompressionAlgorithm.GZip : PwCompressionAlgorithm.None;
        // Compression has no change time of its own here. It only feeds changed, and through that
        // SettingsChanged.
        if (_db.Compression != compression) { _db.Compression = compression; changed = true; }

        // Negative input is clamped to 0 before the uint cast, which would otherwise wrap to a
        // very large day count.
        changed |= Set(() => _db.MaintenanceHistoryDays, v => _db.MaintenanceHistoryDays = v, (uint)Math.Max(0, MaintenanceHistoryDays));
        // An unchecked box writes -1, the same sentinel the constructor reads as off. The int day
        // count is widened to long.
        changed |= Set<long>(() => _db.MasterKeyChangeRec, v => _db.MasterKeyChangeRec = v, IsMasterKeyChangeRecommended ? MasterKeyChangeRecommendedDays : -1);
        changed |= Set<long>(() => _db.MasterKeyChangeForce, v => _db.MasterKeyChangeForce = v, IsMasterKeyChangeForced ? MasterKeyChangeForcedDays : -1);
        changed |= Set(() => _db.HistoryMaxItems, v => _db.HistoryMaxItems = v, IsHistoryItemLimited ? HistoryMaxItems : -1);
        // The cast to long comes before the multiply so that large KB values cannot overflow int.
        changed |= Set(() => _db.HistoryMaxSize, v => _db.HistoryMaxSize = v, IsHistorySizeLimited ? (long)HistoryMaxSizeKb * 1024 : -1L);

        if (changed)
            _db.SettingsChanged = now;
        return changed;
    }

    /// <summary>
    /// Writes <paramref name="value"/> through a setter only when the current
    /// value differs, so untouched fields keep their previous change date.
    /// </summary>
    private static bool Set<T>(Func<T> read, Action<T> write, T value) where T : IEquatable<T>
    {
        // If the database already holds the value, nothing is written and false is returned, so
        // this call adds nothing to changed.
        if (read().Equals(value)) return false;
        write(value);
        return true;
    }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _defaultUserName = string.Empty;

    [ObservableProperty]
    private bool _isCompressed;

    [ObservableProperty]
    private bool _isRecycleBinEnabled;

    [ObservableProperty]
    private bool _wasMasterKeyChanged;

    [ObservableProperty] private bool _isMasterKeyChangeRecommended;
    [ObservableProperty] private int _masterKeyChangeRecommendedDays = 182;
    [ObservableProperty] private bool _isMasterKeyChangeForced;
    [ObservableProperty] private int _masterKeyChangeForcedDays = 365;
    [ObservableProperty] private int _maintenanceHistoryDays;

    [ObservableProperty] private bool _isHistoryItemLimited;
    [ObservableProperty] private int _historyMaxItems = 10;
    [ObservableProperty] private bool _isHistorySizeLimited;
    [ObservableProperty] private int _historyMaxSizeKb = 6 * 1024;
}
