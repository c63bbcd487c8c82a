using Avalonia.Controls;
using Avalonia.Threading;
using VelmeVan.App.Localisation;
using VelmeVan.AutoType;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

/// <summary>
/// Die eigentliche Auto-Type Tat, an einer Stelle: prüft die Berechtigung, gibt den Fokus an
/// das Zielfenster zurück, tippt die Sequenz und zeigt Fehler in einem Dialog.
/// </summary>
public static class AutoTypeCommands
{
    /// <summary>
    /// Created on first use and shared; the factory runs only once.
    /// </summary>
    private static readonly Lazy<IAutoTypeService> ServiceInstance = new(AutoTypeServiceFactory.Create);

    public static IAutoTypeService Service => ServiceInstance.Value;

    /// <summary>Führt Auto-Type mit der macOS Bedienungshilfen Berechtigung aus.</summary>
    public static async Task RunAsync(Window? owner, string sequence, Func<string, string?> resolvePlaceholder,
        nint restoreFocusTo = 0)
    {
        var service = Service;

        // Ohne das Recht kommen keine Tastendrücke an, daher ein eigener Hinweis mit der
        // Aktion, die das Recht anfordert.
        if (service.CheckPermission() == AutoTypePermission.Denied)
        {
            await ShowAccessibilityPermissionDialog(owner, service);
            return;
        }

        var isMacOS = OperatingSystem.IsMacOS();

        // Den Fokus an das vorherige Fenster zurückgeben.
        var restored = restoreFocusTo != 0 && FrontmostApplication.Restore(restoreFocusTo);

        if (isMacOS)
        {
            // macOS hands focus back through the service; elsewhere minimizing our own window
            // exposes the previous one.
            if (!restored) service.YieldFocusToPreviousApplication();
        }
        else
        {
            if (!restored && owner is not null)
                owner.WindowState = WindowState.Minimized;
        }

        Exception? failure = null;

        try
        {
            // Gives the focus change time to take effect before the target is checked.
            await Task.Delay(TimeSpan.FromMilliseconds(400));

            var expected = ForegroundTarget.Of(restoreFocusTo);
            var target = AutoTypeTarget.Lock(expected, ForegroundTarget.Current());

            // Der Vordergrundwechsel kann sich verzögern, daher kurz erneut prüfen.
            for (var retry = 0; target == 0 && retry < 12; retry++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50));
                target = AutoTypeTarget.Lock(expected, ForegroundTarget.Current());
            }

            // Zero means the expected window never came to the front; typing now would hit the
            // wrong window.
            if (target == 0)
            {
                throw new InvalidOperationException(Strings.Get("AutoTypeZielNichtVorn"));
            }

            if (!WindowsElevation.ForegroundAcceptsInput(out var blocking))
            {
                throw new InvalidOperationException(Strings.Format(
                    "AutoTypeZielErhoeht", blocking ?? Strings.Get("AutoTypeZielUnbekannt")));
            }

            await new AutoTypeEngine(service).PlaySequenceAsync(sequence, resolvePlaceholder, CancellationToken.None,
                () =>
                {
                    // Checked during playback on the UI thread; a switch of foreground window
                    // aborts typing with an error.
                    if (AutoTypeTarget.StillOn(target, Dispatcher.UIThread.Invoke(ForegroundTarget.Current)))
                    {
                        return;
                    }

                    throw new InvalidOperationException(Strings.Get("AutoTypeZielGewechselt"));
                });
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure is null) return;

        // Vor dem Dialog wieder vorholen, damit der Hinweis nicht auf einem verdeckten Fenster liegt.
        if (!isMacOS && owner is not null) owner.WindowState = WindowState.Normal;
        // Activated even on macOS, where the window was never minimized.
        owner?.Activate();

        var dialog = new AppDialog
        {
            Title = Strings.Get("TitelAutoTypeFehlgeschlagen"),
            Symbol = Symbol.Cut,
            Content = DialogText.Body(failure.Message),
            CloseButtonText = "OK"
        };
        _ = await dialog.ShowAsync(owner);
    }

    /// <summary>Hinweis mit dem Knopf der Systemeinstellungen.</summary>
    public static Task<AppDialogResult> ShowAccessibilityPermissionDialog(Window? owner, IAutoTypeService service)
    {
        var dialog = new AppDialog
        {
            Title = Strings.Get("TitelBedienungshilfen"),
            Symbol = Symbol.Settings,
            Content = DialogText.Body(Strings.Get("TextBedienungshilfen")),
            PrimaryButtonText = Strings.Get("SystemeinstellungenOffnen"),
            CloseButtonText = Strings.Get("Abbrechen")
        };
        // The primary button only asks for the permission; this run does not retry, so the user
        // has to start Auto-Type again.
        dialog.PrimaryButtonClick += (_, _) => service.RequestPermission();
        return dialog.ShowAsync(owner);
    }
}
