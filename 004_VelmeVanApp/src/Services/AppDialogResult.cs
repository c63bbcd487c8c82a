/*
 * Names three dialog results; None is value 0 and so the default.
 */
namespace VelmeVan.App.Services;

public enum AppDialogResult
{
    None,
    Primary,
    Secondary
}
