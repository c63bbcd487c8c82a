/*
 * Backs an editor for one KeePass entry. The constructor copies the entry's strings, tags, icon,
 * auto-type settings, expiry, TOTP settings, custom fields, attachments and history into
 * observable properties and collections, and most edits set IsDirty. Apart from added attachments
 * and history restores, nothing reaches the entry until the Apply command runs. Apply stores a
 * history backup, writes every field back, applies deferred attachment removals and the pending
 * TOTP change, moves the entry if another group was chosen, and calls the onSaved callback.
 * Derived values such as password quality, previews and expiry notes are computed on each read and
 * re-announced by the change handlers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.Core.Totp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Cryptography;
using KeePassLib.Security;
using KeePassLib.Utility;

namespace VelmeVan.App.ViewModels
{
    public sealed partial class EntryEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// The entry being edited. It is read on construction and on reload, and written by Apply,
        /// AddAttachment and RestoreFromHistory.
        /// </summary>
        private readonly PwEntry _entry;
        /// <summary>
        /// Called at the end of a successful Apply and after a history restore.
        /// </summary>
        private readonly System.Action _onSaved;
        /// <summary>
        /// Called by Apply with the new parent group, and only when the entry was actually moved.
        /// </summary>
        private readonly System.Action<PwGroup>? _onGroupChanged;
        /// <summary>
        /// Field definitions listed first among the custom fields, even when the entry lacks them;
        /// an empty list when none is passed.
        /// </summary>
        private readonly IReadOnlyList<FieldDefinition> _schema;
        /// <summary>
        /// Settings currently shown in the TOTP section. Setup and removal change this at once, so
        /// it can differ from the entry until Apply.
        /// </summary>
        private TotpSettings? _totp;
        /// <summary>
        /// Set as the constructor's last step, so OnSelectedGroupChoiceChanged ignores any
        /// selection made before then.
        /// </summary>
        private readonly bool _initialised;

        [ObservableProperty] private string _title;
        [ObservableProperty] private string _userName;
        [ObservableProperty] private string _password;
        [ObservableProperty] private string _url;
        [ObservableProperty] private string _notes;
        [ObservableProperty] private string _tags;
        [ObservableProperty] private bool _isAutoTypeDisabled;
        /// <summary>
        /// Set by nearly every edit handler. Apply returns early while it is false and clears it
        /// after writing.
        /// </summary>
        [ObservableProperty] private bool _isDirty;
        [ObservableProperty] private bool _isPasswordRevealed;
        [ObservableProperty] private string _passwordRepeat;
        [ObservableProperty] private bool _hasTotp;
        [ObservableProperty] private string _totpCode = string.Empty;
        [ObservableProperty] private int _totpSecondsRemaining;
        /// <summary>
        /// Starts at 30 until RefreshTotpDisplay copies the period from the settings.
        /// </summary>
        [ObservableProperty] private int _totpPeriod = 30;
        [ObservableProperty] private string _totpInputSecret = string.Empty;
        [ObservableProperty] private string? _totpError;
        [ObservableProperty] private bool _isExpires;
        /// <summary>
        /// Local date chosen in the editor; it is written to the entry only when IsExpires is on
        /// and a value exists.
        /// </summary>
        [ObservableProperty] private DateTimeOffset? _expiryDate;

        /// <summary>
        /// Passed to KeePassLib for backups and restores, and the source of memory protection
        /// flags; may be null.
        /// </summary>
        private readonly PwDatabase? _database;

        [ObservableProperty] private GroupChoice? _selectedGroupChoice;

        /// <summary>
        /// Default sequence exactly as typed; AutoTypeSequence falls back to the library default
        /// when it is empty.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoTypeSequence))]
        private string _autoTypeSequenceInput;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Icon))]
        private PwIcon _iconId;

        /// <summary>
        /// Decides whether TotpSecretText shows the Base32 secret or a mask.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(TotpSecretText))]
        private bool _isTotpSecretVisible;

        
        /// <summary>
        /// Parent group path joined with " / ", with the root group included unless the setting
        /// hides it; empty for an entry without a parent. It raises no event when the setting
        /// changes, hence RaiseGroupPathChanged.
        /// </summary>
        public string GroupPath =>
            _entry.ParentGroup?.GetFullPath(" / ", !AppSettingsStore.Current.HideRootGroupInPaths)
            ?? string.Empty;

        
        public bool IsRepeatVisible => !IsPasswordRevealed;

        
        /// <summary>
        /// Read from the stored entry, not from the editor's IsExpires and ExpiryDate, so it
        /// changes only after Apply writes; Apply raises it then.
        /// </summary>
        public bool IsExpired => EntryExpiry.IsExpired(_entry, DateTime.UtcNow);

        
        public bool HasExpiry => _entry.Expires;

        
        /// <summary>
        /// Empty when the entry has no local expiry; otherwise one of two localized texts, chosen
        /// by IsExpired and filled with the short date pattern "d".
        /// </summary>
        public string ExpiryNote
        {
            get
            {
                var local = EntryExpiry.LocalExpiry(_entry);
                return local is null ? string.Empty :
                    Strings.Format(IsExpired ? "AbgelaufenAm" : "LaeuftAbAm", local.Value.ToString("d"));
            }
        }

        
        /// <summary>
        /// The repeat box is hidden while the password is revealed, so a revealed password always
        /// counts as matching; otherwise both texts must be equal.
        /// </summary>
        public bool PasswordsMatch => IsPasswordRevealed || Password == PasswordRepeat;

        
        public bool IsTotpExpiring => TotpDisplay.IsExpiring(HasTotp, TotpSecondsRemaining);

        /// <summary>
        /// Holds schema fields first, then the entry's other custom strings; ApplyCustomFields
        /// writes them back on Apply.
        /// </summary>
        public ObservableCollection<CustomFieldViewModel> CustomFields { get; } = new();
        public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();
        public ObservableCollection<AutoTypeAssociationViewModel> AutoTypeAssociations { get; } = new();

        public ObservableCollection<HistoryEntryViewModel> History { get; } = new();

        public EntryEditorViewModel(PwEntry entry, System.Action onSaved,
            IReadOnlyList<GroupChoice>? groups = null, System.Action<PwGroup>? onGroupChanged = null,
            IReadOnlyList<FieldDefinition>? schema = null, PwDatabase? database = null)
        {
            _database = database;
            _schema = schema ?? System.Array.Empty<FieldDefinition>();
            _entry = entry;
            _iconId = entry.IconId;
            _onSaved = onSaved;
            _onGroupChanged = onGroupChanged;
            Groups = groups ?? System.Array.Empty<GroupChoice>();
            // Looks up the choice for the current parent so that the selector starts on it.
            _selectedGroupChoice = GroupChoices.Find(Groups, entry.ParentGroup);

            // Values go into backing fields rather than properties, so the generated change
            // handlers do not run and the editor starts clean.
            _title = entry.Strings.ReadSafe(PwDefs.TitleField);
            _userName = entry.Strings.ReadSafe(PwDefs.UserNameField);
            _password = entry.Strings.ReadSafe(PwDefs.PasswordField);
            // The repeat starts equal to the password, so PasswordsMatch holds until one of them
            // is edited.
            _passwordRepeat = _password;
            _url = entry.Strings.ReadSafe(PwDefs.UrlField);
            _notes = entry.Strings.ReadSafe(PwDefs.NotesField);
            _tags = StrUtil.TagsToString(entry.Tags, true);
            _isAutoTypeDisabled = !entry.AutoType.Enabled;
            _autoTypeSequenceInput = entry.AutoType.DefaultSequence;
            _isExpires = entry.Expires;
            // When the entry does not expire, the date field still starts with a value, the
            // current time.
            _expiryDate = entry.Expires ? LocalExpiry(entry.ExpiryTime) : DateTimeOffset.Now;

            // A null result means the entry has no readable TOTP settings; the code display is
            // filled only when settings exist.
            _totp = TotpFieldCodec.TryRead(entry);
            _hasTotp = _totp is not null;
            if (_totp is not null)
            {
                RefreshTotpDisplay();
            }

            // The loaders only append to their collections; ReloadFromEntry clears the collections
            // before calling the loaders again.
            LoadCustomFields();
            LoadAutoTypeAssociations();
            LoadAttachments();
            LoadHistory();
            _initialised = true;
        }

        partial void OnTitleChanged(string value) => IsDirty = true;

        partial void OnUserNameChanged(string value) => IsDirty = true;

        /// <summary>
        /// Besides marking the editor dirty, this re-announces every property computed from
        /// Password, because those are plain getters with no change events of their own.
        /// </summary>
        partial void OnPasswordChanged(string value)
        {
            IsDirty = true;
            OnPropertyChanged(nameof(PasswordQualityBits));
            OnPropertyChanged(nameof(PasswordQualityFraction));
            OnPropertyChanged(nameof(PasswordQualityBrush));
            OnPropertyChanged(nameof(PasswordQualityText));
            OnPropertyChanged(nameof(PasswordCharCount));
            OnPropertyChanged(nameof(PasswordsMatch));
            OnPropertyChanged(nameof(PasswordPreview));
        }

        partial void OnUrlChanged(string value) => IsDirty = true;

        partial void OnNotesChanged(string value) => IsDirty = true;

        partial void OnTagsChanged(string value) => IsDirty = true;

        partial void OnIsAutoTypeDisabledChanged(bool value) => IsDirty = true;

        /// <summary>
        /// When the password is hidden again the repeat box reappears; copying the password into it
        /// makes the two match at once.
        /// </summary>
        partial void OnIsPasswordRevealedChanged(bool value)
        {
            OnPropertyChanged(nameof(IsRepeatVisible));
            OnPropertyChanged(nameof(PasswordsMatch));
            if (!value)
            {
                PasswordRepeat = Password;
            }
        }

        partial void OnPasswordRepeatChanged(string value) => OnPropertyChanged(nameof(PasswordsMatch));

        partial void OnTotpSecondsRemainingChanged(int value) => OnPropertyChanged(nameof(IsTotpExpiring));

        partial void OnIsExpiresChanged(bool value) => IsDirty = true;

        partial void OnExpiryDateChanged(DateTimeOffset? value) => IsDirty = true;

        /// <summary>
        /// A group change counts as an edit only after construction has finished.
        /// </summary>
        partial void OnSelectedGroupChoiceChanged(GroupChoice? value)
        {
            if (_initialised)
            {
                IsDirty = true;
            }
        }

        partial void OnAutoTypeSequenceInputChanged(string value) => IsDirty = true;

        partial void OnIconIdChanged(PwIcon value) => IsDirty = true;

        
        public bool HasCustomFields => CustomFields.Count > 0;

        /// <summary>
        /// Lists schema fields first, in schema order, each with the entry's value or an empty
        /// string, then every other custom string in EntryFields.Custom order.
        /// </summary>
        private void LoadCustomFields()
        {
            // Schema fields are matched by exact name, so a stored field is not listed again beside
            // the schema field of the same name.
            var known = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var definition in _schema)
            {
                known.Add(definition.Name);
                var value = _entry.Strings.Get(definition.Name);
                Track(new CustomFieldViewModel(
                    definition.Name, value?.ReadString() ?? string.Empty,
                    definition.IsProtected, isFromSchema: true));
            }

            foreach (var (name, value) in EntryFields.Custom(_entry))
            {
                if (known.Contains(name))
                {
                    continue;
                }

                Track(new CustomFieldViewModel(
                    name, value.ReadString(), value.IsProtected, isFromSchema: false));
            }
        }

        /// <summary>
        /// Any property change raised by the field marks the editor dirty.
        /// </summary>
        private void Track(CustomFieldViewModel field)
        {
            field.PropertyChanged += (_, _) => IsDirty = true;
            CustomFields.Add(field);
        }

        [RelayCommand]
        private void RemoveCustomField(CustomFieldViewModel? field)
        {
            if (field is null || field.IsFromSchema) // structured fields cannot be removed here
            {
                return;
            }

            CustomFields.Remove(field);
            IsDirty = true;
            OnPropertyChanged(nameof(HasCustomFields));
            OnPropertyChanged("HasUnlistedFields");
        }

        /// <summary>
        /// Rebuilds the entry's custom strings from the list. Every existing custom string is
        /// removed first, then only fields with a non-empty value and a name EntryFields.IsCustom
        /// accepts are written. A field cleared to empty, including a schema field, is therefore
        /// dropped, and a removed field disappears because it is no longer listed.
        /// </summary>
        private void ApplyCustomFields()
        {
            foreach (var (existing, _) in EntryFields.Custom(_entry))
            {
                _entry.Strings.Remove(existing); // rewritten below, empty ones stay out
            }

            foreach (var field in CustomFields)
            {
                if (field.Value.Length > 0 && EntryFields.IsCustom(field.Name))
                {
                    // The protection flag comes from the field view model, not from the database's
                    // memory protection settings.
                    _entry.Strings.Set(field.Name,
                        new KeePassLib.Security.ProtectedString(field.IsProtected, field.Value));
                }
            }
        }

        
        public bool HasAttachments => Attachments.Count > 0;

        /// <summary>
        /// Names of attachments removed in the editor. They stay in the entry until Apply deletes
        /// them, and ReloadFromEntry empties this list.
        /// </summary>
        private readonly List<string> _removedAttachments = new();

        private void LoadAttachments()
        {
            foreach (var binary in _entry.Binaries)
            {
                // The size shown is the binary's length in bytes.
                Attachments.Add(new AttachmentViewModel(binary.Key, binary.Value.Length));
            }
        }

        
        /// <summary>
        /// Writes the binary straight into the entry under a free name, without in-memory
        /// protection. Removal, by contrast, waits for Apply.
        /// </summary>
        public void AddAttachment(string name, byte[] data)
        {
            var freeName = FreeAttachmentName(name);
            _entry.Binaries.Set(freeName, new ProtectedBinary(false, data));
            Attachments.Add(new AttachmentViewModel(freeName, data.Length));
            IsDirty = true;
            OnPropertyChanged(nameof(HasAttachments));
        }

        
        /// <summary>
        /// Returns null for a null argument or an unknown name. The lookup goes to the entry, so an
        /// attachment removed but not yet applied can still be read.
        /// </summary>
        public byte[]? ReadAttachment(AttachmentViewModel? attachment) =>
            attachment is null ? null : _entry.Binaries.Get(attachment.Name)?.ReadData();

        
        public void RemoveAttachment(AttachmentViewModel? attachment)
        {
            if (attachment is null)
            {
                return;
            }

            // Only the name is remembered; Apply removes the binary from the entry.
            _removedAttachments.Add(attachment.Name);
            Attachments.Remove(attachment);
            IsDirty = true;
            OnPropertyChanged(nameof(HasAttachments));
        }

        /// <summary>
        /// Returns the name unchanged if it is free; otherwise inserts a counter before the
        /// extension. With "key.txt" taken it tries "key (2).txt", then "key (3).txt", up to "key
        /// (999).txt". If all of those are taken, a GUID in 32-hex-digit form replaces the counter.
        /// </summary>
        private string FreeAttachmentName(string name)
        {
            if (_entry.Binaries.Get(name) is null)
            {
                return name;
            }

            var baseName = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            for (var i = 2; i < 1000; i++)
            {
                var candidate = $"{baseName} ({i}){extension}";
                if (_entry.Binaries.Get(candidate) is null)
                {
                    return candidate;
                }
            }

            return $"{baseName} ({System.Guid.NewGuid():N}){extension}";
        }

        
        public IReadOnlyList<GroupChoice> Groups { get; }

        
        /// <summary>
        /// A single choice leaves nothing to pick, so this is true only from two choices up.
        /// </summary>
        public bool HasGroupChoice => Groups.Count > 1;

        
        public int PasswordCharCount => Password.Length;

        
        /// <summary>
        /// Shows the password only when the setting allows it and the password is not empty;
        /// otherwise a fixed run of eight bullets, whatever the length.
        /// </summary>
        public string PasswordPreview =>
            AppSettingsStore.Current.ShowPasswordsInMainWindow && Password.Length > 0
                ? Password
                : "••••••••";

        
        public bool IsPasswordVisibleInPreview =>
            AppSettingsStore.Current.ShowPasswordsInMainWindow;

        
        /// <summary>
        /// These getters read the global setting, which raises no events here, so this must be
        /// called after the setting changes. Custom fields are told to refresh their previews as
        /// well.
        /// </summary>
        public void RaisePasswordVisibilityChanged()
        {
            OnPropertyChanged(nameof(PasswordPreview));
            OnPropertyChanged(nameof(IsPasswordVisibleInPreview));
            foreach (var field in CustomFields)
            {
                field.RaisePreviewChanged();
            }
        }

        
        public void RaiseGroupPathChanged() => OnPropertyChanged(nameof(GroupPath));

        [RelayCommand]
        private void ToggleRevealPassword() => IsPasswordRevealed = !IsPasswordRevealed;

        
        /// <summary>
        /// Recomputed on every read from a new char array, and each of the other quality properties
        /// calls it again.
        /// </summary>
        public uint PasswordQualityBits =>
            QualityEstimation.EstimatePasswordBits(Password.ToCharArray());

        
        /// <summary>
        /// Scales the estimate against 128 bits: 64 bits gives 0.5, and 200 bits is clamped to 1.
        /// </summary>
        public double PasswordQualityFraction =>
            System.Math.Clamp(PasswordQualityBits / 128.0, 0d, 1d);

        
        /// <summary>
        /// Uses the same thresholds as PasswordQualityLabel: 31 bits is red, 32 to 63 orange, 64 to
        /// 95 goldenrod, and 96 and above green.
        /// </summary>
        public IBrush PasswordQualityBrush => PasswordQualityBits switch
        {
            < 32 => Brushes.IndianRed,
            < 64 => Brushes.Orange,
            < 96 => Brushes.Goldenrod,
            _ => Brushes.SeaGreen,
        };

        /// <summary>
        /// For 70 bits this reads "70 Bit (gut)".
        /// </summary>
        public string PasswordQualityText => $"{PasswordQualityBits} Bit ({PasswordQualityLabel})";

        private string PasswordQualityLabel => PasswordQualityBits switch
        {
            < 32 => "schwach",
            < 64 => "mittel",
            < 96 => "gut",
            _ => "stark",
        };

        
        /// <summary>
        /// Sets both boxes, so a generated password matches its repeat at once.
        /// </summary>
        public void ApplyGeneratedPassword(string generated)
        {
            Password = generated;
            PasswordRepeat = generated;
        }

        [RelayCommand]
        private void SetExpiryPreset(string monthsText)
        {
            var months = int.Parse(monthsText);
            IsExpires = true;
            ExpiryDate = DateTimeOffset.Now.AddMonths(months);
        }

        
        /// <summary>
        /// A null or empty input falls back to KeePassLib's default sequence; on Apply the entry
        /// receives the trimmed input.
        /// </summary>
        public string AutoTypeSequence =>
            string.IsNullOrEmpty(AutoTypeSequenceInput)
                ? PwDefs.DefaultAutoTypeSequence
                : AutoTypeSequenceInput;

        
        public bool HasAutoTypeAssociations => AutoTypeAssociations.Count > 0;

        private void LoadAutoTypeAssociations()
        {
            foreach (var association in _entry.AutoType.Associations)
            {
                Track(new AutoTypeAssociationViewModel(association.WindowName, association.Sequence));
            }
        }

        /// <summary>
        /// As with custom fields, any property change on the association marks the editor dirty.
        /// </summary>
        private void Track(AutoTypeAssociationViewModel association)
        {
            association.PropertyChanged += (_, _) => IsDirty = true;
            AutoTypeAssociations.Add(association);
        }

        [RelayCommand]
        private void AddAutoTypeAssociation()
        {
            // Adds a blank association; Apply skips it unless a window name has been entered.
            Track(new AutoTypeAssociationViewModel(string.Empty, string.Empty));
            IsDirty = true;
            OnPropertyChanged(nameof(HasAutoTypeAssociations));
        }

        [RelayCommand]
        private void RemoveAutoTypeAssociation(AutoTypeAssociationViewModel? association)
        {
            if (association is null)
            {
                return;
            }

            AutoTypeAssociations.Remove(association);
            IsDirty = true;
            OnPropertyChanged(nameof(HasAutoTypeAssociations));
        }

        /// <summary>
        /// Starts from an empty association list and re-adds each association, with its window and
        /// sequence trimmed, in list order.
        /// </summary>
        private void ApplyAutoTypeAssociations()
        {
            _entry.AutoType.Clear();
            foreach (var association in AutoTypeAssociations)
            {
                var window = association.WindowName.Trim();
                if (window.Length == 0)
                {
                    continue; // without a window the entry could never match
                }

                _entry.AutoType.Add(new AutoTypeAssociation(window, association.Sequence.Trim()));
            }
        }

        
        public Symbol Icon => PwIconMapper.ToSymbol(IconId);

        /// <summary>
        /// Hex form of the entry's UUID.
        /// </summary>
        public string Uuid => _entry.Uuid.ToHexString();

        public DateTime CreationTime => _entry.CreationTime;
        public DateTime LastModificationTime => _entry.LastModificationTime;
        public DateTime LastAccessTime => _entry.LastAccessTime;
        /// <summary>
        /// The count stored in the entry; History matches it only after LoadHistory has run.
        /// </summary>
        public uint HistoryCount => _entry.History.UCount;

        
        public bool HasHistory => History.Count > 0;

        /// <summary>
        /// Walks the stored history from the last index down, so three versions give indices 2, 1,
        /// 0. Counting i down to 1 and subtracting keeps the unsigned counter from wrapping below
        /// zero.
        /// </summary>
        private void LoadHistory()
        {
            History.Clear();
            for (uint i = _entry.History.UCount; i > 0; i--)
            {
                var index = i - 1; // newest first
                var snapshot = _entry.History.GetAt(index);
                // The index ties the row to its stored snapshot for RestoreFromHistory.
                History.Add(new HistoryEntryViewModel(index, snapshot) { Summary = Describe(snapshot) });
            }

            OnPropertyChanged(nameof(HasHistory));
            OnPropertyChanged(nameof(HistoryCount));
        }

        /// <summary>
        /// Compares the snapshot with the entry's stored values, not the editor's unsaved ones, for
        /// the five standard fields only. Each differing field adds its localized name. No
        /// differences yields one fixed text; otherwise the names are joined with ", " into
        /// another.
        /// </summary>
        private string Describe(PwEntry snapshot)
        {
            var differences = new List<string>();
            void Compare(string field, string key)
            {
                if (snapshot.Strings.ReadSafe(field) != _entry.Strings.ReadSafe(field))
                {
                    differences.Add(Strings.Get(key));
                }
            }

            Compare(PwDefs.TitleField, "Titel");
            Compare(PwDefs.UserNameField, "Benutzername");
            Compare(PwDefs.PasswordField, "Kennwort");
            Compare(PwDefs.UrlField, "URL");
            Compare(PwDefs.NotesField, "Notizen");

            return differences.Count == 0
                ? Strings.Get("VerlaufKeinUnterschied")
                : Strings.Format("VerlaufUnterschied", string.Join(", ", differences));
        }

        
        /// <summary>
        /// Restores through KeePassLib, marks the entry modified and reloads every editor property
        /// from it. IsDirty is set afterwards in any case, so a later Apply stores a further
        /// backup; onSaved reports the change right away.
        /// </summary>
        public void RestoreFromHistory(HistoryEntryViewModel? version)
        {
            if (version is null)
            {
                return;
            }

            _entry.RestoreFromBackup(version.Index, _database);
            _entry.Touch(true);
            ReloadFromEntry();
            IsDirty = true;
            _onSaved();
        }

        /// <summary>
        /// Mirrors the constructor but sets the properties, so change handlers and notifications
        /// run. Any pending TOTP setup or removal is discarded, and the TOTP state is read again
        /// from the entry.
        /// </summary>
        private void ReloadFromEntry()
        {
            Title = _entry.Strings.ReadSafe(PwDefs.TitleField);
            UserName = _entry.Strings.ReadSafe(PwDefs.UserNameField);
            Password = _entry.Strings.ReadSafe(PwDefs.PasswordField);
            PasswordRepeat = Password;
            Url = _entry.Strings.ReadSafe(PwDefs.UrlField);
            Notes = _entry.Strings.ReadSafe(PwDefs.NotesField);
            Tags = StrUtil.TagsToString(_entry.Tags, true);
            IconId = _entry.IconId;
            IsAutoTypeDisabled = !_entry.AutoType.Enabled;
            AutoTypeSequenceInput = _entry.AutoType.DefaultSequence;

            _pendingTotp = null;
            _totpChange = TotpChange.None;
            _totp = TotpFieldCodec.TryRead(_entry);
            HasTotp = _totp is not null;
            TotpCode = string.Empty;
            IsTotpSecretVisible = false;
            if (_totp is not null)
            {
                RefreshTotpDisplay();
            }

            OnPropertyChanged(nameof(TotpSecretText));
            OnPropertyChanged(nameof(TotpSecret));

            IsExpires = _entry.Expires;
            // When the entry does not expire, ExpiryDate keeps its previous value.
            if (_entry.Expires)
            {
                ExpiryDate = LocalExpiry(_entry.ExpiryTime);
            }

            // The collections are cleared because the loaders only append. Deferred attachment
            // removals are dropped because they referred to the state before the restore.
            CustomFields.Clear();
            LoadCustomFields();
            AutoTypeAssociations.Clear();
            LoadAutoTypeAssociations();
            _removedAttachments.Clear();
            Attachments.Clear();
            LoadAttachments();
            LoadHistory();
            OnPropertyChanged(nameof(HasCustomFields));
            OnPropertyChanged("HasUnlistedFields");
            OnPropertyChanged(nameof(HasAttachments));
        }

        
        /// <summary>
        /// Resolves a placeholder from the editor's current values, including unsaved edits. Names
        /// match case-sensitively, and any other name yields null.
        /// </summary>
        public string? ResolveAutoTypePlaceholder(string placeholder) => placeholder switch
        {
            "USERNAME" => UserName,
            "PASSWORD" => Password,
            "URL" => Url,
            "TITLE" => Title,
            "NOTES" => Notes,
            _ => null,
        };

        [RelayCommand]
        private void Apply()
        {
            // With no edits nothing is written, so no history backup is created.
            if (!IsDirty)
            {
                return;
            }

            // The backup comes first, so the history keeps the state from before this save.
            _entry.CreateBackup(_database);
            foreach (var removed in _removedAttachments)
            {
                _entry.Binaries.Remove(removed);
            }

            _removedAttachments.Clear();

            // Without a database the library's default protection settings apply. The password is
            // always stored protected, whatever these settings say.
            var memory = _database?.MemoryProtection ?? new MemoryProtectionConfig();
            _entry.Strings.Set(PwDefs.TitleField, new ProtectedString(memory.ProtectTitle, Title));
            _entry.Strings.Set(PwDefs.UserNameField, new ProtectedString(memory.ProtectUserName, UserName));
            _entry.Strings.Set(PwDefs.PasswordField, new ProtectedString(true, Password));
            _entry.Strings.Set(PwDefs.UrlField, new ProtectedString(memory.ProtectUrl, Url));
            _entry.Strings.Set(PwDefs.NotesField, new ProtectedString(memory.ProtectNotes, Notes));
            // The change recorded by SetupTotp or RemoveTotp is written here and then forgotten.
            ApplyPendingTotp();
            _entry.IconId = IconId;
            _entry.Tags = StrUtil.StringToTags(Tags);
            _entry.AutoType.Enabled = !IsAutoTypeDisabled;
            _entry.AutoType.DefaultSequence = AutoTypeSequenceInput.Trim();
            ApplyAutoTypeAssociations();
            _entry.Expires = IsExpires;
            // Turning expiry off leaves the stored ExpiryTime as it was; only the flag changes.
            if (IsExpires && ExpiryDate.HasValue)
            {
                // The chosen local date is stored as UTC.
                _entry.ExpiryTime = ExpiryDate.Value.UtcDateTime;
            }

            ApplyCustomFields();

            // The move happens after all fields are written, and Touch then marks the entry
            // modified.
            var moved = MoveIfGroupChanged();
            _entry.Touch(true);
            // Cleared before the callbacks run, so they see a saved editor.
            IsDirty = false;
            if (moved is not null)
            {
                _onGroupChanged?.Invoke(moved);
            }

            // Reloaded so that the backup made above appears in the list.
            LoadHistory();
            OnPropertyChanged(nameof(IsExpired));
            OnPropertyChanged("IsExpiringSoon");
            OnPropertyChanged(nameof(HasExpiry));
            OnPropertyChanged(nameof(ExpiryNote));
            _onSaved();
        }

        /// <summary>
        /// Returns the new parent, or null when nothing is selected or the selection is already the
        /// parent. The entry leaves its old group and joins the target; the two true arguments give
        /// the target ownership and update the entry's location-changed time.
        /// </summary>
        private PwGroup? MoveIfGroupChanged()
        {
            var target = SelectedGroupChoice;
            if (target is null)
            {
                return null;
            }

            if (ReferenceEquals(_entry.ParentGroup, target.Group))
            {
                return null;
            }

            _entry.ParentGroup?.Entries.Remove(_entry);
            target.Group.AddEntry(_entry, true, true);
            OnPropertyChanged(nameof(GroupPath));
            return target.Group;
        }

        
        /// <summary>
        /// Empty without TOTP settings; otherwise the Base32 secret when visible, or sixteen
        /// bullets whatever the secret's length.
        /// </summary>
        public string TotpSecretText
        {
            get
            {
                if (_totp is null)
                {
                    return string.Empty;
                }

                return IsTotpSecretVisible
                    ? TotpFieldCodec.SecretAsBase32(_totp)
                    : new string('•', 16);
            }
        }

        /// <summary>
        /// Always unmasked, regardless of IsTotpSecretVisible.
        /// </summary>
        public string TotpSecret => _totp is null ? string.Empty : TotpFieldCodec.SecretAsBase32(_totp);

        
        /// <summary>
        /// Recomputes the code and remaining time from the clock, and does nothing without
        /// settings. The seconds are truncated, so 12.8 seconds shows as 12.
        /// </summary>
        public void RefreshTotpDisplay()
        {
            if (_totp is null)
            {
                return;
            }

            TotpCode = TotpCalculator.GenerateCode(_totp);
            TotpSecondsRemaining = (int)TotpCalculator.TimeRemaining(_totp).TotalSeconds;
            TotpPeriod = _totp.Period;
        }

        [RelayCommand]
        private void SetupTotp()
        {
            // A null result means the input could not be parsed; the error text is shown and all
            // TOTP state stays as it was.
            var settings = TotpFieldCodec.TryParseSetupInput(TotpInputSecret);
            if (settings is null)
            {
                TotpError = Strings.Get("TextUngultigesTotp");
                return;
            }

            // The new settings are shown at once, but ApplyPendingTotp writes them to the entry
            // only during Apply.
            _pendingTotp = settings;
            _totpChange = TotpChange.Set;
            _totp = settings;
            HasTotp = true;
            TotpError = null;
            TotpInputSecret = string.Empty;
            IsTotpSecretVisible = false;
            OnPropertyChanged(nameof(TotpSecretText));
            RefreshTotpDisplay();
            IsDirty = true;
        }

        [RelayCommand]
        private void RemoveTotp()
        {
            // The entry keeps its TOTP data until Apply; only the display is cleared now.
            _pendingTotp = null;
            _totpChange = TotpChange.Remove;
            _totp = null;
            HasTotp = false;
            TotpCode = string.Empty;
            IsTotpSecretVisible = false;
            OnPropertyChanged(nameof(TotpSecretText));
            IsDirty = true;
        }

        /// <summary>
        /// Einrichten und Entfernen merken sich hier nur die Absicht.
        /// Geschrieben wird erst in <see cref="Apply"/> - ein abgebrochener
        /// Dialog soll am Eintrag nichts ändern.
        /// </summary>
        private TotpChange _totpChange;

        /// <summary>
        /// The settings to write when _totpChange is Set; null otherwise.
        /// </summary>
        private TotpSettings? _pendingTotp;

        /// <summary>
        /// Writes or removes the TOTP data according to the recorded intent, then resets both
        /// fields so that a second Apply does not repeat it. Set with no pending settings writes
        /// nothing.
        /// </summary>
        private void ApplyPendingTotp()
        {
            switch (_totpChange)
            {
                case TotpChange.Set when _pendingTotp is not null:
                    TotpFieldCodec.Write(_entry, _pendingTotp);
                    break;
                case TotpChange.Remove:
                    TotpFieldCodec.Remove(_entry);
                    break;
            }

            _totpChange = TotpChange.None;
            _pendingTotp = null;
        }

        private enum TotpChange { None, Set, Remove }

        /// <summary>
        /// Treats a stored time of unspecified kind as UTC and converts it to local time, so an
        /// unspecified 12:00 becomes 14:00 in a zone two hours ahead of UTC. Times already marked
        /// local or UTC keep their kind.
        /// </summary>
        private static DateTimeOffset LocalExpiry(DateTime stored)
        {
            var utc = DateTime.SpecifyKind(
                stored, stored.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : stored.Kind);
            return new DateTimeOffset(utc.ToLocalTime());
        }
    }
}
