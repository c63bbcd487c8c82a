using KeePassLib;

namespace VelmeVan.App.ViewModels;

/// <summary>Одна историческая версия записи для таблицы в окне «Журнал записи…».</summary>
public sealed class HistoryEntryViewModel
{
    public HistoryEntryViewModel(uint index, PwEntry snapshot)
    {
        Index = index;
        Snapshot = snapshot;
    }

    /// <summary>Номер снимка в истории записи — нужен «Восстановить» и «Сравнить…».</summary>
    public uint Index { get; }

    public PwEntry Snapshot { get; }

    /// <summary>
    /// The "g" format follows the current culture, so the text differs between languages.
    /// </summary>
    public string When => Snapshot.LastModificationTime.ToLocalTime().ToString("g");
    public string UserName => Snapshot.Strings.ReadSafe(PwDefs.UserNameField);
    /// <summary>Строка «Что изменилось»; пустая, если сравнение не задано.</summary>
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Drives visibility of the summary column; an empty string means no comparison was given.
    /// </summary>
    public bool HasSummary => Summary.Length > 0;
}
