using System.Collections.ObjectModel;
using System.ComponentModel;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Стартовая страница и открытые базы в одном окне: после «Открыть» стартовая страница уступает
/// место выбранной вкладке. Любое количество баз одновременно — <see cref="Tabs"/>.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    public StartViewModel StartScreen { get; }

    public bool HasTabs => Tabs.Count > 0;

    /// <summary>Несколько баз открыты одновременно — только тогда вообще рисуется панель вкладок.</summary>
    public bool HasMultipleTabs => Tabs.Count > 1;

    /// <summary>Текущее окно выбранной вкладки; привязкам проще дёргать вот это, чем гонять
    /// <see cref="SelectedTab"/> сквозь разметку целиком.</summary>
    public VaultViewModel? Vault => SelectedTab?.Vault;

    /// <summary>Нужно ли оставлять место под кнопки окна в панели заголовка: когда видна панель
    /// вкладок или окно Vault. Вычисляемое выражение, как <see cref="Vault"/>, новых полей состояния не вводит.</summary>
    public bool NeedsTitleBarRoom => HasMultipleTabs || Vault is not null;

    /// <summary>Открытые базы. Центральная область показывает единственный выбранный экземпляр.</summary>
    public ObservableCollection<DatabaseTabViewModel> Tabs { get; } = [];

    public MainWindowViewModel()
    {
        StartScreen = new StartViewModel(AddTab);

        // The derived flags have no setters, so every change to the tab list must raise their
        // notifications here.
        Tabs.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasTabs));
            OnPropertyChanged(nameof(HasMultipleTabs));
            OnPropertyChanged(nameof(NeedsTitleBarRoom));
            // Refreshing the start screen when the last tab closes lets it show current recent
            // files again.
            if (Tabs.Count == 0)
                StartScreen.Refresh();
        };
    }

    /// <summary>Добавляет вкладку для нового сеанса и выбирает её.</summary>
    public void AddTab(DatabaseSession session)
    {
        var tab = new DatabaseTabViewModel(session, CloseTab);
        Tabs.Add(tab);
        SelectedTab = tab;
    }

    /// <param name="automatic">Блокировка по неактивности, а не вручную.</param>
    /// <returns>Сколько вкладок заблокировано.</returns>
    public int LockAll(bool automatic = false)
    {
        var locked = 0;
        // ToList, а не сама Tabs: блокировка меняет состояние вкладки, и перебор не должен от этого сломаться.
        foreach (var tab in Tabs.ToList())
            if (tab.Vault is not null && tab.Lock(automatic))
                locked++;
        return locked;
    }

    public void CloseTab(DatabaseTabViewModel tab)
    {
        // The session is closed before the tab is removed, so no removed tab keeps a database
        // open.
        if (tab.Session.IsOpen)
            tab.Session.Close();
        Tabs.Remove(tab);
        // Selection moves to the first remaining tab, or to null when none are left, which brings
        // back the start screen.
        if (ReferenceEquals(SelectedTab, tab) || SelectedTab is null)
            SelectedTab = Tabs.FirstOrDefault();
    }

    /// <summary>Переход к уже открытой базе с этим путём.</summary>
    public bool TryFocusTabFor(string path)
    {
        // Paths are compared case-insensitively, so two spellings of the same path that differ
        // only in case focus the existing tab instead of opening a second one.
        var tab = Tabs.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (tab is null)
            return false;
        SelectedTab = tab;
        return true;
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DatabaseTabViewModel.Vault))
            return;
        OnPropertyChanged(nameof(Vault));
        OnPropertyChanged(nameof(NeedsTitleBarRoom));
    }

    [RelayCommand]
    private void Lock() => SelectedTab?.Lock();

    /// <summary>Блокировка по неактивности — тот же путь, что у «Блокировать» в меню, для всех вкладок.</summary>
    public int LockAfterIdle() => LockAll(automatic: true);

    partial void OnSelectedTabChanged(DatabaseTabViewModel? value)
    {
        // Only the selected tab is subscribed; without the unsubscribe, earlier tabs would keep
        // raising Vault changes for the wrong tab.
        if (_hookedTab is not null)
            _hookedTab.PropertyChanged -= OnTabPropertyChanged;
        _hookedTab = value;
        if (_hookedTab is not null)
            _hookedTab.PropertyChanged += OnTabPropertyChanged;
        OnPropertyChanged(nameof(Vault));
        OnPropertyChanged(nameof(NeedsTitleBarRoom));
    }

    private DatabaseTabViewModel? _hookedTab;

    [ObservableProperty] private DatabaseTabViewModel? _selectedTab;
}
