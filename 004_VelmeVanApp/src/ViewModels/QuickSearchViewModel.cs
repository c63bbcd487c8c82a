using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using KeePassLib;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// ViewModel des Schnellsuche-Overlays. Die Suchlogik (Quellen, Gewichtung, Limit)
/// liegt in <see cref="QuickSearch"/>; hier nur die Darstellung, die Auswahl und die
/// Tastensteuerung der Overlay-Logik.
/// </summary>
public sealed partial class QuickSearchViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _shell;

    public ObservableCollection<QuickSearchHitViewModel> Hits { get; } = new();
    public ObservableCollection<QuickSearchActionViewModel> Actions { get; } = new();
    public ObservableCollection<QuickSearchGroupViewModel> Groups { get; } = new();

    [ObservableProperty] private QuickSearchHitViewModel? _selectedHit;
    [ObservableProperty] private QuickSearchActionViewModel? _selectedAction;
    [ObservableProperty] private QuickSearchGroupViewModel? _selectedGroup;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _canSearch;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _hasNoDatabase;
    [ObservableProperty] private bool _canUnlockBiometrically;
    [ObservableProperty] private string _lockedDatabaseName = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// Gruppenwahl läuft: Die Liste zeigt Gruppen statt Treffer, der Text filtert
    /// diese Gruppen, das Ziel wird mit „Hier speichern“ bestätigt.
    /// </summary>
    [ObservableProperty] private bool _isPickingGroup;

    /// <summary>
    /// Pfadleiste über der Listenauswahl: zeigt, in welcher Gruppe die Liste
    /// gerade steht.
    /// </summary>
    [ObservableProperty] private string _groupBreadcrumb = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HintLine))]
    private string _notice = string.Empty;

    private IReadOnlyList<GroupChoice> _groupChoices = Array.Empty<GroupChoice>();
    private HashSet<PwGroup> _erlaubt = new();
    private PwGroup? _pickRoot;
    private PwGroup? _currentGroup;
    private string _suchtextVorGruppenwahl = string.Empty;

    public QuickSearchViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        Refresh();
    }

    public DatabaseTabViewModel? LockedTab { get; private set; }
    public DatabaseTabViewModel? TargetTab { get; private set; }
    public VaultViewModel? TargetVault => TargetTab?.Vault;
    public bool ShowsDatabase { get; private set; }
    public bool HasHits => Hits.Count > 0;
    public bool HasActions => Actions.Count > 0;

    /// <summary>Gruppenwahl: die Liste zeigt hier Gruppen, nicht Treffer.</summary>
    public bool HasGroups => Groups.Count > 0;
    /// <summary>
    /// In pick mode only groups count as results; hits and actions are ignored.
    /// </summary>
    public bool HasResults => IsPickingGroup ? HasGroups : HasHits || HasActions;
    public string? PendingTitleSeed { get; private set; }

    /// <summary>Navigation in der Gruppenliste: nur ohne getippten Suchtext gibt es
    /// alle Untergruppen; mit Text ist die Liste eine Suche und bleibt flach.</summary>
    public bool CanBrowseLevels => IsPickingGroup && SearchText.Length == 0;

    /// <summary>Suchtext, der nach der Rückkehr in die Schnellsuche wieder vorgegeben
    /// wird. In der Gruppenwahl gehört der gemerkte Text zur Schnellsuche; der
    /// Gruppenfilter hinterlässt keine zweite, unsichtbare Erinnerung.</summary>
    public string RememberedSearchText => IsPickingGroup ? _suchtextVorGruppenwahl : SearchText;

    /// <summary>
    /// Startet die Gruppenwahl: der freie Schnellsucheeintrag bekommt einen Ort.
    /// <paramref name="titleSeed"/> wird getrimmt für den Editor gemerkt.
    /// </summary>
    public bool BeginPickGroup(string? titleSeed)
    {
        if (TargetVault is not { } vault) return false;
        _groupChoices = vault.GroupChoicesFor();
        // Without any selectable group there is nowhere to save, so the mode is not entered.
        if (_groupChoices.Count == 0) return false;

        // Only groups in this set are listed while browsing or counted as children. Subgroups
        // outside the choices stay hidden.
        _erlaubt = new HashSet<PwGroup>(_groupChoices.Select(c => c.Group));
        // The first choice is treated as the root of the pick. LeaveGroup never climbs above it.
        _pickRoot = _groupChoices[0].Group;
        // A blank seed becomes null, so the editor gets no empty title.
        PendingTitleSeed = string.IsNullOrWhiteSpace(titleSeed) ? null : titleSeed.Trim();
        // Save the quick-search text before the mode switch. CancelPickGroup and
        // RememberedSearchText read it back later.
        _suchtextVorGruppenwahl = SearchText;
        IsPickingGroup = true;
        SelectedHit = null;
        SelectedAction = null;
        Hits.Clear();
        Actions.Clear();

        var vorgabe = vault.DefaultGroupForNewEntry();
        // The list shows the parent of the default group so the default appears as a selectable
        // row. If the default is the pick root or has no parent, the root itself is shown.
        _currentGroup = ReferenceEquals(vorgabe, _pickRoot) || vorgabe.ParentGroup is null
            ? _pickRoot
            : vorgabe.ParentGroup;
        // This must come after IsPickingGroup is set and _currentGroup is assigned. The
        // text-change handler then runs FilterGroups against the right group instead of a normal
        // Search.
        SearchText = string.Empty;
        FilterGroups();
        // Preselect the default group if it is among the rows. Otherwise take the first row, which
        // may be the create row.
        SelectedGroup = Groups.FirstOrDefault(g => ReferenceEquals(g.Group, vorgabe))
            ?? Groups.FirstOrDefault();
        Notice = string.Empty;
        RaiseListState();
        return true;
    }

    /// <summary>Eine Ebene tiefer in die markierte Gruppe; nur beim Blättern ohne
    /// Suchtext.</summary>
    public bool EnterSelectedGroup()
    {
        // Levels are only browsable with an empty filter text. A filtered list is flat.
        if (!CanBrowseLevels || SelectedGroup?.Group is not { } gewaehlt) return false;
        // Entering the group already shown does nothing and reports false.
        if (ReferenceEquals(gewaehlt, _currentGroup)) return false;

        _currentGroup = gewaehlt;
        FilterGroups();
        // After entering a group, prefer its first subgroup over the create row.
        SelectedGroup = Groups.FirstOrDefault(g => !g.IsNew) ?? Groups.FirstOrDefault();
        return true;
    }

    /// <summary>Eine Ebene höher: nie über die Wurzel der Gruppenwahl hinaus.</summary>
    public bool LeaveGroup()
    {
        if (!CanBrowseLevels || _currentGroup is not { } aktuell) return false;
        // Stops at the pick root and at any group without a parent.
        if (ReferenceEquals(aktuell, _pickRoot) || aktuell.ParentGroup is not { } eltern) return false;

        _currentGroup = eltern;
        FilterGroups();
        // Reselect the group just left, so the cursor stays where the user came from.
        SelectedGroup = Groups.FirstOrDefault(g => ReferenceEquals(g.Group, aktuell)) ?? Groups.FirstOrDefault();
        return true;
    }

    /// <summary>Die Gruppe, die die Liste gerade zeigt.</summary>
    public PwGroup? CurrentGroup => _currentGroup;

    /// <summary>
    /// Elterngruppe für eine neue Gruppe: die markierte Gruppe, sonst die
    /// angezeigte.
    /// </summary>
    public PwGroup? NewGroupParent => SelectedGroup?.Group ?? _currentGroup;

    public void CancelPickGroup()
    {
        // Outside the pick, cancelling leaves everything untouched, including SearchText.
        if (!IsPickingGroup) return;
        IsPickingGroup = false;
        PendingTitleSeed = null;
        Groups.Clear();
        SelectedGroup = null;
        _currentGroup = null;
        _pickRoot = null;
        GroupBreadcrumb = string.Empty;
        // IsPickingGroup is already false here, so the text change goes to Search. If the restored
        // text equals the current text, no change event fires, which is why Search is also called
        // explicitly below.
        SearchText = _suchtextVorGruppenwahl;
        Search();
    }

    /// <summary>Eine einzige Hinweiszeile: ein gesetzter Hinweis gewinnt, sonst gilt die
    /// Tastenerklärung.</summary>
    public string HintLine => !string.IsNullOrEmpty(Notice) ? Notice : ShortcutHint;

    /// <summary>
    /// Die Tastaturerklärung. Die OTP-Fassung erscheint erst, wenn der markierte
    /// Treffer tatsächlich ein Secret trägt.
    /// </summary>
    public string ShortcutHint => IsPickingGroup
        ? Strings.Get("SchnellsucheTastenhinweisGruppe")
        : SelectedAction is not null
            ? Strings.Get(HasHits ? "SchnellsucheTastenhinweisAktion" : "SchnellsucheTastenhinweisAktionAllein")
            : Strings.Get(SelectedHit?.HasTotp == true ? "SchnellsucheTastenhinweisMitOtp" : "SchnellsucheTastenhinweis");

    /// <summary>
    /// „Nichts gefunden" nur, wenn getippter Text kein Ergebnis liefert.
    /// </summary>
    public bool ShowsNoMatches => CanSearch && !HasResults && !string.IsNullOrWhiteSpace(SearchText);

    public string Placeholder => IsPickingGroup
        ? Strings.Get("SchnellsucheGruppePlatzhalter")
        : Strings.Get("SchnellsucheWasSuchstDu");

    public void Refresh()
    {
        var tabs = _shell.Tabs.ToList();
        // One unlocked tab is enough to search.
        CanSearch = tabs.Any(t => t.Vault is not null);
        HasNoDatabase = tabs.Count == 0;
        // Locked means tabs exist but none has an open vault. With no tabs, only HasNoDatabase is
        // true.
        IsLocked = !CanSearch && !HasNoDatabase;
        // The selected tab wins if it is locked. Otherwise the first locked tab is used, so
        // biometric unlock targets what the user is looking at.
        LockedTab = _shell.SelectedTab is { IsLocked: true } selected
            ? selected
            : tabs.FirstOrDefault(t => t.IsLocked);
        TargetTab = _shell.SelectedTab is { Vault: not null } current
            ? current
            : tabs.FirstOrDefault(t => t.Vault is not null);
        ShowsDatabase = tabs.Count(t => t.Vault is not null) > 1;
        LockedDatabaseName = LockedTab?.Header ?? string.Empty;
        CanUnlockBiometrically = LockedTab?.FilePath is { Length: > 0 } lockedPath
            && BiometricUnlockCommands.IsAvailable
            && BiometricUnlockCommands.IsEnrolledFor(lockedPath);
        StatusText = HasNoDatabase
            ? Strings.Get("SchnellsucheKeineDatenbank")
            : IsLocked
                ? Strings.Format("SchnellsucheGesperrt", LockedDatabaseName)
                : string.Empty;
        // The pick cannot go on without a target database, for example after it was locked or
        // closed. Cancelling first restores the quick-search text before the search below.
        if (IsPickingGroup && TargetVault is null)
            CancelPickGroup();
        Search();
    }

    /// <summary>Lässt die sichtbaren TOTP-Codes der Treffer mit der Uhr weiterlaufen.</summary>
    public void RefreshTotpCodes()
    {
        foreach (var hit in Hits)
            if (hit.HasTotp) hit.RefreshTotpCode();
    }

    /// <summary>Liste im Gruppenwahl-Modus: ohne Text eine Ebene, mit Text eine flache
    /// Suche. Die Pfadleiste sagt, wo die Liste steht.</summary>
    private void FilterGroups()
    {
        Groups.Clear();
        GroupBreadcrumb = PfadVon(_currentGroup);

        // Der Abgleich ignoriert Groß- und Kleinschreibung in beide Richtungen:
        // „pass“ findet „Passwörter“, und ein abweichender Schreibfall schafft kein
        // zweites Element neben einem bestehenden.
        var term = SearchText.Trim();
        if (term.Length == 0)
            BlaetternFuellen();
        else
            FilternFuellen(term);

        // Keep the user's selection while it is still in the list. Otherwise prefer the first real
        // group over the create row.
        if (SelectedGroup is null || !Groups.Contains(SelectedGroup))
            SelectedGroup = Groups.FirstOrDefault(g => !g.IsNew) ?? Groups.FirstOrDefault();
        // CanBrowseLevels depends on SearchText, which has just changed without its own
        // notification.
        OnPropertyChanged(nameof(CanBrowseLevels));
        RaiseListState();
    }

    /// <summary>Ohne Text: Untergruppen der betrachteten Gruppe, plus „Hier anlegen“
    /// am Ende.</summary>
    private void BlaetternFuellen()
    {
        if (_currentGroup is not { } betrachtet) return;
        foreach (var kind in betrachtet.Groups)
            if (_erlaubt.Contains(kind))
                Groups.Add(QuickSearchGroupViewModel.Browsing(kind, KinderZahl(kind)));
        // The create row always sits last when browsing. When filtering it comes first, see below.
        Groups.Add(QuickSearchGroupViewModel.New(null, betrachtet.Name));
    }

    /// <summary>Mit Text: flache Suche über alle wählbaren Gruppen.</summary>
    private void FilternFuellen(string term)
    {
        var treffer = _groupChoices
            .Where(c => c.Group.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || c.Path.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(c => c.Group.Name.StartsWith(term, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(c => c.Path, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Gibt es in der betrachteten Gruppe schon genau diese Untergruppe, ist der
        // Anlegen-Eintrag überflüssig und wird stillschweigend unterdrückt.
        var anlegenMoeglich = _currentGroup is not null
            && !_currentGroup.Groups.Any(g => string.Equals(g.Name, term, StringComparison.CurrentCultureIgnoreCase));
        if (anlegenMoeglich)
            Groups.Add(QuickSearchGroupViewModel.New(term, _currentGroup!.Name));

        foreach (var choice in treffer)
            Groups.Add(QuickSearchGroupViewModel.Filtered(choice, KinderZahl(choice.Group)));
    }

    /// <summary>Wie viele Untergruppen einer Gruppe in dieser Wahl auch wählbar
    /// sind.</summary>
    private int KinderZahl(PwGroup group)
    {
        var zahl = 0;
        foreach (var kind in group.Groups)
            if (_erlaubt.Contains(kind)) zahl++;
        return zahl;
    }

    /// <summary>Der Pfad einer Gruppe, die in <see cref="_groupChoices"/> vorkommt;
    /// für eine andere ihr Name.</summary>
    private string PfadVon(PwGroup? group)
    {
        if (group is null) return string.Empty;
        foreach (var choice in _groupChoices)
            if (ReferenceEquals(choice.Group, group)) return choice.Path;
        return group.Name;
    }

    /// <summary>Versucht, eine Auswahl anhand ihrer UUID wiederherzustellen. Gibt <c>false</c>
    /// zurück, wenn die UUID nicht (mehr) gefunden wird (Eintrag gelöscht oder noch leer).</summary>
    public bool RestoreSelection(PwUuid uuid)
    {
        // A missing or zero UUID never restores anything.
        if (uuid is null || uuid.Equals(PwUuid.Zero)) return false;
        var match = Hits.FirstOrDefault(h => h.Entry.Uuid.Equals(uuid));
        if (match is null) return false;
        SelectedHit = match;
        return true;
    }

    /// <summary>
    /// Übernimmt vom Aufrufer gelieferte Treffer in die Trefferliste, in der
    /// übergebenen Reihenfolge und ohne Aktionen. Der erste Treffer wird markiert.
    /// </summary>
    public void ShowWindowMatches(IReadOnlyList<(PwEntry Entry, DatabaseTabViewModel Tab)> matches)
    {
        Hits.Clear();
        Actions.Clear();
        Groups.Clear();
        SelectedAction = null;
        SelectedGroup = null;
        // Same rule as in Search: label hits only when several databases are open.
        var showLabel = _shell.Tabs.Count(t => t.Vault is not null) > 1;
        foreach (var match in matches)
        {
            var (entry, tab) = match;
            Hits.Add(new QuickSearchHitViewModel(entry, tab.Header, tab, showLabel));
        }
        SelectedHit = Hits.FirstOrDefault();
        RaiseListState();
    }

    private void Search()
    {
        Hits.Clear();
        Actions.Clear();
        // Actions that need a sync link are hidden unless the target vault has one.
        var hasSyncLink = TargetVault is { } targetVault && SyncCommands.LinkFor(targetVault) is not null;
        var exactActionFound = false;
        foreach (var actionMatch in QuickSearchActions.Find(SearchText))
        {
            if (!QuickSearchActions.IsAvailable(actionMatch.Action, CanSearch, hasSyncLink)) continue;
            Actions.Add(new QuickSearchActionViewModel(actionMatch));
            if (actionMatch.IsExact) exactActionFound = true;
        }
        if (CanSearch)
        {
            var tabs = _shell.Tabs.Where(t => t.Vault is not null).ToList();
            // Database names are shown on hits only when more than one database is open.
            var showLabel = tabs.Count > 1;
            var hits = QuickSearch.Find(
                tabs.Select(t => new QuickSearchSource(t.Header, t.Session.Database.RootGroup, t)),
                SearchText,
                VaultViewModel.QuickFindParameters,
                25);
            foreach (var hit in hits)
            {
                // DatabaseTabViewModel steht auf dem Tag (siehe QuickSearch.Find).
                if (hit.Tag is not DatabaseTabViewModel tab) continue;
                Hits.Add(new QuickSearchHitViewModel(hit.Entry, hit.DatabaseName, tab, showLabel));
            }
        }

        var currentText = SearchText.Trim();

        // Ohne Treffer, ohne Vorschläge und mit Text kommt der Anlegen-Vorschlag dazu.
        // Nur in einer offenen Datenbank; sonst gibt es kein Ziel.
        if (Hits.Count == 0 && Actions.Count == 0 && currentText.Length > 0 && TargetVault is not null)
        {
            Actions.Add(QuickSearchActionViewModel.NewEntryTitled(
                currentText,
                ShowsDatabase && TargetTab is not null
                    ? Strings.Format("SchnellsucheAktionNeuIn", TargetTab.Header)
                    : Strings.Get("SchnellsucheAktionNeuErklaerung")));
            // The create suggestion counts as exact so it takes the selection.
            exactActionFound = true;
        }

        // Eine Aktion erhält die Auswahl nur, wenn eine exakt passt oder es keine
        // Treffer gibt; sonst wird der erste Treffer markiert.
        var actionSelected = Actions.Count > 0 && (exactActionFound || Hits.Count == 0);
        SelectedAction = actionSelected ? Actions.FirstOrDefault() : null;
        SelectedHit = actionSelected ? null : Hits.FirstOrDefault();
        RaiseListState();
    }

    private void RaiseListState()
    {
        OnPropertyChanged(nameof(HasHits));
        OnPropertyChanged(nameof(HasActions));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowsNoMatches));
        OnPropertyChanged(nameof(ShortcutHint));
        OnPropertyChanged(nameof(HintLine));
    }

    partial void OnSearchTextChanged(string value)
    {
        if (IsPickingGroup)
        {
            FilterGroups();
            return;
        }
        Search();
    }

    partial void OnSelectedHitChanged(QuickSearchHitViewModel? value)
    {
        // Selecting a hit clears the action and vice versa. Setting the other property to null
        // re-enters its handler, but the null value stops any further clearing.
        if (value is not null)
            SelectedAction = null;
        OnPropertyChanged(nameof(ShortcutHint));
        OnPropertyChanged(nameof(HintLine));
    }

    partial void OnSelectedActionChanged(QuickSearchActionViewModel? value)
    {
        if (value is not null)
            SelectedHit = null;
        OnPropertyChanged(nameof(ShortcutHint));
        OnPropertyChanged(nameof(HintLine));
    }

    partial void OnSelectedGroupChanged(QuickSearchGroupViewModel? value)
    {
        OnPropertyChanged(nameof(ShortcutHint));
        OnPropertyChanged(nameof(HintLine));
    }

    partial void OnIsPickingGroupChanged(bool value)
    {
        OnPropertyChanged(nameof(Placeholder));
        OnPropertyChanged(nameof(ShortcutHint));
        OnPropertyChanged(nameof(HintLine));
    }

    public void MoveSelection(int delta)
    {
        if (IsPickingGroup)
        {
            if (Groups.Count == 0) return;
            // With no group selected, the index starts at -1, so moving down selects the first
            // row.
            var currentIndex = SelectedGroup is null ? -1 : Groups.IndexOf(SelectedGroup);
            var newIndex = Math.Clamp(currentIndex + delta, 0, Groups.Count - 1);
            SelectedGroup = Groups[newIndex];
            return;
        }
        var actionCount = Actions.Count;
        var resultCount = actionCount + Hits.Count;
        if (resultCount == 0) return;
        // Actions come before hits in one combined index. With 2 actions and 3 hits, the second
        // hit has index 2 + 1 = 3.
        var current = SelectedAction is not null ? Actions.IndexOf(SelectedAction)
            : SelectedHit is not null ? actionCount + Hits.IndexOf(SelectedHit)
            : -1;
        // Clamped, not wrapped: moving past either end stays on the last or first row. With
        // nothing selected, current is -1, so a step of +1 lands on row 0.
        var next = Math.Clamp(current + delta, 0, resultCount - 1);
        if (next < actionCount)
            SelectedAction = Actions[next];
        else
            SelectedHit = Hits[next - actionCount];
    }

    public void Clear()
    {
        // Leaving pick mode first lets the SearchText reset run through Search. The lists are
        // cleared afterwards, so nothing from that search remains.
        IsPickingGroup = false;
        PendingTitleSeed = null;
        _groupChoices = Array.Empty<GroupChoice>();
        _erlaubt = new HashSet<PwGroup>();
        _currentGroup = null;
        _pickRoot = null;
        GroupBreadcrumb = string.Empty;
        SearchText = string.Empty;
        Notice = string.Empty;
        Hits.Clear();
        Actions.Clear();
        Groups.Clear();
        SelectedHit = null;
        SelectedAction = null;
        SelectedGroup = null;
        RaiseListState();
    }
}
