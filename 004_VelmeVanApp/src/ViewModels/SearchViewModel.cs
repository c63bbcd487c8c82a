/*
 * Holds the editable state of a KeePassLib search form. The constructor copies it field by field
 * from a SearchParameters, and ToSearchParameters builds a new one from it. Case handling is kept
 * as one flag: any ignore-case comparison reads as not matching case, and writing back picks
 * current-culture with or without ignore case. Regex and XPath modes exclude each other through
 * their change handlers. TryValidate compiles the pattern for the chosen mode and returns the
 * error message instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using KeePassLib;

namespace VelmeVan.App.ViewModels;

public sealed partial class SearchViewModel : ViewModelBase
{
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _searchInTitles = true;
    [ObservableProperty] private bool _searchInUserNames = true;
    [ObservableProperty] private bool _searchInUrls = true;
    [ObservableProperty] private bool _searchInNotes = true;
    [ObservableProperty] private bool _searchInOther = true;
    [ObservableProperty] private bool _searchInTags = true;
    [ObservableProperty] private bool _searchInPasswords;
    [ObservableProperty] private bool _searchInStringNames;
    [ObservableProperty] private bool _searchInUuids;
    [ObservableProperty] private bool _searchInGroupNames;
    [ObservableProperty] private bool _searchInGroupPaths;
    [ObservableProperty] private bool _searchInHistory;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCaseSensitivityHint))]
    private bool _matchCase;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCaseSensitivityHint))]
    private bool _matchDiacritics;
    [ObservableProperty] private bool _excludeExpired;
    [ObservableProperty] private bool _useRegex;
    [ObservableProperty] private bool _useXPath;
    [ObservableProperty] private bool _respectEntrySearchingDisabled = true;

    /// <summary>
    /// Writes backing fields rather than properties, so no change notifications or mode handlers
    /// fire while loading.
    /// </summary>
    public SearchViewModel(SearchParameters sp)
    {
        _searchText = sp.SearchString;
        _searchInTitles = sp.SearchInTitles;
        _searchInUserNames = sp.SearchInUserNames;
        _searchInUrls = sp.SearchInUrls;
        _searchInNotes = sp.SearchInNotes;
        _searchInOther = sp.SearchInOther;
        _searchInTags = sp.SearchInTags;
        _searchInPasswords = sp.SearchInPasswords;
        _searchInStringNames = sp.SearchInStringNames;
        _searchInUuids = sp.SearchInUuids;
        _searchInGroupNames = sp.SearchInGroupNames;
        _searchInGroupPaths = sp.SearchInGroupPaths;
        _searchInHistory = sp.SearchInHistory;
        // For example, Ordinal or CurrentCulture gives MatchCase true and OrdinalIgnoreCase gives
        // false; the culture choice itself is not kept, since ToSearchParameters writes only
        // CurrentCulture variants.
        _matchCase = !IsIgnoreCase(sp.ComparisonMode);
        _matchDiacritics = sp.MatchDiacritics;
        _excludeExpired = sp.ExcludeExpired;
        _respectEntrySearchingDisabled = sp.RespectEntrySearchingDisabled;
        _useRegex = sp.SearchMode == PwSearchMode.Regular;
        _useXPath = sp.SearchMode == PwSearchMode.XPath;
    }

    private static bool IsIgnoreCase(StringComparison sc) => sc switch
    {
        StringComparison.OrdinalIgnoreCase => true,
        StringComparison.CurrentCultureIgnoreCase => true,
        StringComparison.InvariantCultureIgnoreCase => true,
        _ => false
    };

    public bool CanSearch => !string.IsNullOrWhiteSpace(SearchText);

    public bool ShowCaseSensitivityHint => MatchCase && !MatchDiacritics;

    public bool TryValidate(out string error)
    {
        error = string.Empty;
        try
        {
            // Simple mode needs no check, so any text passes; XPath is tested before Regex, the
            // same precedence ToSearchParameters uses.
            if (UseXPath)
                System.Xml.XPath.XPathExpression.Compile(SearchText);
            else if (UseRegex)
                new System.Text.RegularExpressions.Regex(SearchText);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Xml.XPath.XPathException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// XPath wins if both flags are set, then Regex, otherwise Simple.
    /// </summary>
    public SearchParameters ToSearchParameters() => new()
    {
        SearchString = SearchText,
        SearchMode = UseXPath ? PwSearchMode.XPath : UseRegex ? PwSearchMode.Regular : PwSearchMode.Simple,
        SearchInTitles = SearchInTitles,
        SearchInUserNames = SearchInUserNames,
        SearchInUrls = SearchInUrls,
        SearchInNotes = SearchInNotes,
        SearchInOther = SearchInOther,
        SearchInTags = SearchInTags,
        SearchInPasswords = SearchInPasswords,
        SearchInStringNames = SearchInStringNames,
        SearchInUuids = SearchInUuids,
        SearchInGroupNames = SearchInGroupNames,
        SearchInGroupPaths = SearchInGroupPaths,
        SearchInHistory = SearchInHistory,
        ComparisonMode = MatchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase,
        MatchDiacritics = MatchDiacritics,
        ExcludeExpired = ExcludeExpired,
        RespectEntrySearchingDisabled = RespectEntrySearchingDisabled,
    };

    /// <summary>
    /// CanSearch is a plain computed property, so its change has to be raised by hand whenever
    /// SearchText changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => OnPropertyChanged(nameof(CanSearch));

    /// <summary>
    /// Setting UseRegex to true clears UseXPath, whose handler then sees false and does nothing, so
    /// the two handlers cannot loop.
    /// </summary>
    partial void OnUseRegexChanged(bool value)
    {
        if (value) UseXPath = false;
    }

    partial void OnUseXPathChanged(bool value)
    {
        if (value) UseRegex = false;
    }
}
