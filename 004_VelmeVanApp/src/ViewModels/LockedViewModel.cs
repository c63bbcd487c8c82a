using System.IO;
using VelmeVan.App.Services;

namespace VelmeVan.App.ViewModels;

/// <summary>Экран заблокированной базы: сеанс остаётся, пока не введён мастер-пароль.</summary>
public sealed class LockedViewModel : ViewModelBase
{
    public LockedViewModel(DatabaseSession session, Action onUnlocked, Action onCloseToStart)
    {
        Session = session;
        OnUnlocked = onUnlocked;
        OnCloseToStart = onCloseToStart;
        // Biometrics need both a capability on this machine and enrolment for this very path, so
        // the locked path takes precedence when it is present.
        CanUseBiometrics = BiometricUnlockCommands.IsAvailable && BiometricUnlockCommands.IsEnrolledFor(Path);
        BiometricLabel = Localisation.Strings.Format("BiometrieEntsperrenMit", BiometricUnlockCommands.GateName);
    }

    /// <summary>Сеанс, оставленный заблокированным: имя и путь для экрана и сам сеанс,
    /// который продолжает после ввода мастер-пароля.</summary>
    public DatabaseSession Session { get; }

    /// <summary>Продолжение после разблокировки.</summary>
    public Action OnUnlocked { get; }

    public Action OnCloseToStart { get; }

    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>Полный путь для панели вкладок: во вкладке есть только имя, а две базы с одним
    /// именем открываются из разных каталогов. Берётся из замка, если он есть.</summary>
    public string FullPath => Path;

    /// <summary>
    /// LockedPath wins over Path, so the screen and the biometric check use the path that was
    /// recorded at locking time.
    /// </summary>
    private string Path => Session.LockedPath ?? Session.Path;

    /// <summary>Доступен ли способ с биометрией — и на этой машине, и для этой базы.</summary>
    public bool CanUseBiometrics { get; }

    public string BiometricLabel { get; }
}
