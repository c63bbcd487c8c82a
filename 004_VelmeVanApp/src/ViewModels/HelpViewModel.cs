using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>Окно справки: разделы слева, содержимое выбранного — справа. Содержимое само строится
/// из актуальных сведений о языке и сочетаниях клавиш.</summary>
public sealed partial class HelpViewModel : ViewModelBase
{
    public HelpViewModel()
        : this(Strings.Current, HelpContent.Shortcuts(AppSettingsStore.Current.ShortcutOverrides, true, HelpContent.SystemWide()))
    {
    }

    /// <summary>Тест пускает сюда фиксированный язык и сочетания вместо текущих настроек машины.</summary>
    public HelpViewModel(string language, IReadOnlyList<HelpItem> shortcuts)
    {
        // With no topics, Selected stays null and the content pane stays empty.
        Topics = HelpContent.Build(language, shortcuts);
        if (Topics.Count > 0)
            Selected = Topics[0];
    }

    public IReadOnlyList<HelpTopic> Topics { get; }

    // Никакого SelectionChanged в коде View: смена раздела проходит только через эту привязку,
    // так что справку можно проверить без окна.
    [ObservableProperty]
    private HelpTopic? _selected;
}
