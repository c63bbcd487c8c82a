using VelmeVan.App.Views;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// Opens the built-in help; the command has to be reachable from the menu bar,
    /// the settings page and the database screen, regardless of which page is open.
    /// </summary>
    public static class HelpCommands
    {
        private static HelpWindow? _open;

        public static void Show()
        {
            // Only one help window exists at a time; a second Show brings the open one forward.
            if (_open is not null)
            {
                _open.Activate();
                return;
            }

            var window = new HelpWindow();
            _open = window;
            // The reference is cleared on close, so the next Show builds a fresh window.
            window.Closed += (_, _) => _open = null;
            window.Show();
            // The application is activated before the window, so the window comes to the front
            // even from another app.
            MacApplicationCommands.Activate();
            window.Activate();
        }
    }
}
