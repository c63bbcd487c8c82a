using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>Одна строка таблицы переименуемых сочетаний: отображение, состояние и запись/сброс.
/// Как читать и записывать сочетание — в <see cref="GlobalHotkeyCommands"/>, здесь только то, что нужно строке.</summary>
public sealed partial class GlobalHotkeyRowViewModel : ViewModelBase
{
    private readonly GlobalHotkeyCommands _commands;
    private readonly bool _isMacOS;
    private PhysicalKey _physicalKey;

    /// <param name="commands">То, чем строка читает сочетание и записывает его обратно.</param>
    public GlobalHotkeyRowViewModel(GlobalHotkeyCommands commands, bool isMacOS)
    {
        _commands = commands;
        _isMacOS = isMacOS;
        Label = Strings.Get(commands.LabelKey);
        Explanation = Strings.Get(commands.ExplanationKey);
        // Defaults are set first so the row has a gesture and physical key even before Load reads
        // the stored values.
        _gesture = commands.DefaultGesture;
        _physicalKey = commands.DefaultPhysicalKey;
        _isEnabled = commands.IsEnabled;
        // Load overwrites the defaults with the current binding, the reset state and the last
        // registration result.
        Load();
    }

    public GlobalHotkey Which => _commands.Which;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>Выбранная клавиша в виде читаемой строки.</summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>Пояснение после записи или сброса: занято или зарезервировано, ошибка хуков. Пусто, когда записалось.</summary>
    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _warning = string.Empty;

    [ObservableProperty]
    private bool _isDefault = true;

    [ObservableProperty]
    private bool _isRecording;

    public KeyGesture Gesture => _gesture;
    private KeyGesture _gesture;
    public string Label { get; }
    public string Explanation { get; }

    /// <summary>Перечитывает сочетание, сброс и пояснение.</summary>
    public void Load()
    {
        (_gesture, _physicalKey) = _commands.Current();
        IsDefault = _commands.IsDefault();
        Status = GlobalHotkeyCommands.Describe(_commands.LastResult);
        RefreshWarning();
        RefreshText();
    }

    /// <summary>Режим записи сочетания: следующая клавиша придёт в <see cref="Apply"/>.</summary>
    public void StartRecording()
    {
        IsRecording = true;
        RefreshText();
    }

    /// <summary>Выходит из режима записи.</summary>
    public void StopRecording()
    {
        IsRecording = false;
        RefreshText();
    }

    /// <summary>Записывает нажатое сочетание, если его можно привязать и зарегистрировать.</summary>
    /// <returns>Записалось ли — тогда строка выходит из режима записи.</returns>
    public bool Apply(Window mainWindow, Key key, PhysicalKey physical, KeyModifiers modifiers)
    {
        // Checks run in order: bindable as a shortcut, then translatable for the system hook, and
        // only then registration; a failure at either check leaves the stored binding untouched.
        if (!ShortcutBindings.CanBind(key, modifiers))
        {
            Status = Strings.Get("HinweisZusatztaste");
            return false;
        }
        if (!GlobalHotkeyHost.CanTranslate(physical, modifiers))
        {
            Status = Strings.Get("HotkeyTasteNichtGeeignet");
            return false;
        }
        var result = _commands.TryRegister(mainWindow, physical, modifiers);
        if (!result.Ok)
        {
            Status = GlobalHotkeyCommands.Describe(result);
            // A failed TryRegister can leave the old combination unregistered, so Apply
            // re-registers whatever is still stored.
            _commands.Apply(mainWindow); // вернуть прежнее рабочее, а не оставить сочетание без обработчика
            return false;
        }
        // The new gesture is kept and stored only after registration succeeded, so the row never
        // shows a combination that has no handler.
        _gesture = new KeyGesture(key, modifiers);
        _physicalKey = physical;
        _commands.Store(_gesture, physical);
        IsDefault = false;
        Status = string.Empty;
        RefreshWarning();
        // Leaving recording mode rebuilds Text from the new gesture instead of the prompt.
        StopRecording();
        return true;
    }

    /// <summary>Отказ при записи с пояснением.</summary>
    public void Reject(string status) => Status = status;

    /// <summary>Возвращает стандартное сочетание и тут же устанавливает его, чтобы в строке было то, что реально работает.</summary>
    public void Reset(Window mainWindow)
    {
        // Reset only changes the stored value; Apply registers it, and Load then shows the result,
        // including any registration failure.
        _commands.Reset();
        _commands.Apply(mainWindow);
        Load();
    }

    /// <summary>Записывает изменившуюся включаемость.</summary>
    public void StoreEnabled() => _commands.IsEnabled = IsEnabled;

    private void RefreshText()
    {
        Text = IsRecording ? Strings.Get("TasteDrucken") : ShortcutBindings.Display(_gesture, _isMacOS);
    }

    private void RefreshWarning()
    {
        // A non-null key is a localisation key for the reservation notice; null clears the
        // warning.
        var key = GlobalHotkeyHost.ReservedBy(_physicalKey, _gesture.KeyModifiers);
        Warning = key is null ? string.Empty : Strings.Get(key);
    }
}
