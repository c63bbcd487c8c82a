/*
 * Loads the vault's field schema into rows, each with its usage count, and lists names that
 * entries use but the schema does not define. Every successful change writes to the vault and then
 * calls Reload, which rebuilds all rows, so row objects and their unsaved edits are replaced after
 * each change. Rows hold an editable name and protection flag; the schema model reads those rows
 * to validate and save.
 */
using System.Collections.ObjectModel;
using System.Linq;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelmeVan.App.ViewModels;

/// <summary>One row of the field-management list: a schema field with its usage and protection.</summary>
public sealed partial class FieldRowViewModel : ViewModelBase
{
    public FieldRowViewModel(FieldDefinition definition, int usageCount)
    {
        Definition = definition;
        _editedName = definition.Name;
        _isProtected = definition.IsProtected;
        UsageCount = usageCount;
    }

    public FieldDefinition Definition { get; }
    public int UsageCount { get; }

    /// <summary>"used by n entries" — the rename warning.</summary>
    public string Usage => Strings.Format("FeldAufNEintraegen", UsageCount);

    [ObservableProperty] private string _editedName;
    partial void OnEditedNameChanged(string value) => OnPropertyChanged(nameof(CanRename));

    /// <summary>
    /// Compares the trimmed name with the current name case-sensitively, so "Pin " for "Pin" gives
    /// false. A case-only change such as "pin" passes here, but Rename then stops at Exists, which
    /// ignores case.
    /// </summary>
    public bool CanRename =>
        !string.Equals(EditedName.Trim(), Definition.Name, System.StringComparison.Ordinal)
        && DatabaseFieldSchema.IsValidName(EditedName);

    [ObservableProperty] private bool _isProtected;
}

/// <summary>
/// Field management: add/rename/remove fields and
/// change their protection.
/// </summary>
public sealed partial class FieldSchemaViewModel : ViewModelBase
{
    private readonly VaultViewModel _vault;

    public FieldSchemaViewModel(VaultViewModel vault)
    {
        _vault = vault;
        Reload();
    }

    public ObservableCollection<FieldRowViewModel> Fields { get; } = new();
    public ObservableCollection<string> Unlisted { get; } = new();

    public bool HasFields => Fields.Count > 0;
    public bool HasUnlisted => Unlisted.Count > 0;

    [ObservableProperty] private string _newFieldName = string.Empty;
    partial void OnNewFieldNameChanged(string value) => OnPropertyChanged(nameof(CanAdd));

    [ObservableProperty] private string _message = string.Empty;

    public bool CanAdd => DatabaseFieldSchema.IsValidName(NewFieldName) && !Exists(NewFieldName);

    /// <summary>
    /// Checks only the rows from the last Reload, not the vault itself, after trimming the input
    /// and ignoring case.
    /// </summary>
    private bool Exists(string name) =>
        Fields.Any(f => string.Equals(f.Definition.Name, name.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The computed Has and Can properties are raised by hand because changes to the collections do
    /// not notify them.
    /// </summary>
    private void Reload()
    {
        Fields.Clear();
        Unlisted.Clear();
        foreach (FieldDefinition field in _vault.FieldSchema())
            Fields.Add(new FieldRowViewModel(field, _vault.CountEntriesUsing(field.Name)));
        foreach (string name in _vault.UnlistedFieldNames())
            Unlisted.Add(name);
        OnPropertyChanged(nameof(HasFields));
        OnPropertyChanged(nameof(HasUnlisted));
        OnPropertyChanged(nameof(CanAdd));
    }

    /// <summary>
    /// Rebuilds the schema from each row's stored name and current IsProtected flag; pending
    /// EditedName text is not saved.
    /// </summary>
    private void Save()
    {
        _vault.ApplyFieldSchema(Fields.Select(f => new FieldDefinition(f.Definition.Name, f.IsProtected)).ToList());
        Reload();
    }

    [RelayCommand]
    private void Add()
    {
        if (!CanAdd) return;
        // Appends to the vault's current schema rather than to Fields, and always starts the new
        // field unprotected.
        _vault.ApplyFieldSchema([.. _vault.FieldSchema(), new FieldDefinition(NewFieldName.Trim(), false)]);
        Message = Strings.Format("FeldHinzugefuegt", NewFieldName.Trim());
        NewFieldName = string.Empty;
        Reload();
    }

    /// <summary>Adopts an unlisted name (used by some entries but not defined).</summary>
    [RelayCommand]
    private void Adopt(string name)
    {
        // Rejects only empty names and names that already exist; the name is stored as given,
        // without trimming.
        if (string.IsNullOrEmpty(name) || Exists(name)) return;
        _vault.ApplyFieldSchema([.. _vault.FieldSchema(), new FieldDefinition(name, false)]);
        Message = Strings.Format("FeldUebernommen", name);
        Reload();
    }

    /// <summary>
    /// Renames a field — in the schema AND in every entry that uses it.
    /// </summary>
    [RelayCommand]
    private void Rename(FieldRowViewModel? row)
    {
        if (row is null || !row.CanRename) return;
        if (Exists(row.EditedName))
        {
            Message = Strings.Format("FeldNameSchonVergeben", row.EditedName.Trim());
            return;
        }
        string oldName = row.Definition.Name;
        string newName = row.EditedName.Trim();
        // Entry values are renamed first, then the schema entry whose name matches exactly is
        // replaced, keeping its protection. The count of renamed entries goes into the message.
        int renamed = _vault.RenameFieldEverywhere(oldName, newName);
        _vault.ApplyFieldSchema(
            _vault.FieldSchema()
                .Select(f => string.Equals(f.Name, oldName, System.StringComparison.Ordinal)
                    ? new FieldDefinition(newName, f.IsProtected) : f)
                .ToList());
        Message = Strings.Format("FeldUmbenannt", oldName, newName, renamed);
        Reload();
    }

    public void SetProtection(FieldRowViewModel row, bool isProtected)
    {
        _vault.SetFieldProtectionEverywhere(row.Definition.Name, isProtected);
        // Set after the vault call so that Save, which reads the rows' flags, writes the new
        // protection into the schema.
        row.IsProtected = isProtected;
        Save();
    }

    /// <summary>
    /// Removing a field also removes its values from every entry, so the change
    /// has an effect (an entry keeping a value would resurrect the field).
    /// </summary>
    public void Remove(FieldRowViewModel row)
    {
        // Clears the field's values from entries before dropping the definition; the cleared count
        // is shown in the message.
        int cleared = _vault.RemoveFieldEverywhere(row.Definition.Name);
        _vault.ApplyFieldSchema(_vault.FieldSchema()
            .Where(f => !string.Equals(f.Name, row.Definition.Name, System.StringComparison.Ordinal))
            .ToList());
        Message = Strings.Format("FeldEntferntVon", row.Definition.Name, cleared);
        Reload();
    }
}
