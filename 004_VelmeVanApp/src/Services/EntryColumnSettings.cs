using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelmeVan.App.Services;

/// <summary>
/// Which of the entry list's optional columns are shown. Title and the group
/// icon are not here - they cannot be hidden.
/// </summary>
public sealed partial class EntryColumnSettings : ObservableObject
{
    [ObservableProperty] private bool _showUserName = true;
    [ObservableProperty] private bool _showUrl = true;
    [ObservableProperty] private bool _showPassword = true;
    [ObservableProperty] private bool _showNotes = true;
    [ObservableProperty] private bool _showTotp = true;
    [ObservableProperty] private bool _showTags = true;

    public static EntryColumnSettings Load()
    {
        var saved = AppSettingsStore.Current.VisibleEntryColumns;
        var schema = AppSettingsStore.Current.EntryColumnSchema;

        // While this flag is set, Save returns without writing, so the values being loaded are not
        // written back.
        var s = new EntryColumnSettings { _loading = true };
        s.ShowUserName = IsVisible("UserName", saved, schema);
        s.ShowUrl = IsVisible("Url", saved, schema);
        s.ShowPassword = IsVisible("Password", saved, schema);
        s.ShowNotes = IsVisible("Notes", saved, schema);
        s.ShowTotp = IsVisible("Totp", saved, schema);
        s.ShowTags = IsVisible("Tags", saved, schema);
        s._loading = false;

        // Attached only after loading. From then on, every toggle writes the whole set and stores
        // it at once.
        s.PropertyChanged += (_, _) => s.Save();
        return s;
    }

    // Under the current schema the set is authoritative - a column left out was
    // hidden deliberately. A set saved before a column existed carries no entry
    // for it, so that column falls back to shown.
    public static bool IsVisible(string key, IReadOnlyCollection<string> saved, int savedSchema)
    {
        // An empty set counts as nothing saved, so every column is shown.
        if (saved.Count is 0)
        {
            return true;
        }
        // For example, Tags arrived in schema 1, so a set saved under schema 0 shows Tags even
        // though it does not list it. A key missing from IntroducedIn is decided by set membership
        // alone.
        if (IntroducedIn.TryGetValue(key, out var introduced) && savedSchema < introduced)
        {
            return true;
        }
        return saved.Contains(key);
    }

    // Each column with the schema that introduced it.
    private static readonly Dictionary<string, int> IntroducedIn = new()
    {
        ["UserName"] = 0, ["Password"] = 0, ["Url"] = 0, ["Notes"] = 0, ["Totp"] = 0,
        ["Tags"] = 1,
    };

    private bool _loading;

    private void Save()
    {
        if (_loading)
        {
            return;
        }
        // The list always has this fixed order, whatever the order the columns are shown in.
        var list = new List<string>();
        if (ShowUserName) list.Add("UserName");
        if (ShowUrl) list.Add("Url");
        if (ShowPassword) list.Add("Password");
        if (ShowNotes) list.Add("Notes");
        if (ShowTotp) list.Add("Totp");
        if (ShowTags) list.Add("Tags");
        AppSettingsStore.Current.VisibleEntryColumns = list;
        // Stamped with the current schema, so a column missing from the set reads
        // as hidden.
        AppSettingsStore.Current.EntryColumnSchema = 1;
        AppSettingsStore.Save();
    }
}
