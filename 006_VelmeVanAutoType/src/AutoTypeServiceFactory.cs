using VelmeVan.AutoType.MacOS;

namespace VelmeVan.AutoType;

/// <summary>
/// Picks the auto-type service for the running system. Only macOS has one; elsewhere a service
/// stands in that types nothing and says why.
/// </summary>
public static class AutoTypeServiceFactory
{
    public static IAutoTypeService Create() =>
        OperatingSystem.IsMacOS() ? new MacAutoTypeService() : new UnavailableAutoTypeService();
}

/// <summary>
/// Stands in where no auto-type service exists: it needs no permission, and every keystroke
/// request fails with the reason.
/// </summary>
internal sealed class UnavailableAutoTypeService : IAutoTypeService
{
    private static Task Refuse() =>
        Task.FromException(new PlatformNotSupportedException("Auto-Type is only available on macOS."));

    public AutoTypePermission CheckPermission() => AutoTypePermission.NotRequired;

    public void RequestPermission()
    {
    }

    public Task SendTextAsync(string text, CancellationToken ct = default) => Refuse();

    public Task SendKeyAsync(AutoTypeKey key, CancellationToken ct = default) => Refuse();

    public void YieldFocusToPreviousApplication()
    {
    }
}
