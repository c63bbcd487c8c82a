using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using KeePassLib;
using KeePassLib.Security;
using VelmeVan.App;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;

[assembly: AvaloniaTestApplication(typeof(VelmeVan.Tests.TestAppBuilder))]

namespace VelmeVan.Tests;

/// <summary>The app's own App class on the headless platform; binding warnings go to <see cref="BindingLog"/>.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The sink is set before the app is built, so warnings raised at startup are caught too.
        Logger.Sink = BindingLog.Instance;
        return AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();
    }
}

/// <summary>Collects what Avalonia logs about bindings (a missing member, a failed conversion).</summary>
public sealed class BindingLog : ILogSink
{
    public static readonly BindingLog Instance = new();
    readonly List<string> _lines = [];

    /// <summary>
    /// Only warnings and worse from the binding area are kept; everything else is dropped.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // Log and Take share this lock.
        if (IsEnabled(level, area)) lock (_lines) _lines.Add($"{source?.GetType().Name}: {messageTemplate} {string.Join(" | ", propertyValues)}");
    }

    public List<string> Take()
    {
        // Copying and then clearing means each call returns only what was logged since the
        // previous call.
        lock (_lines) { var all = _lines.ToList(); _lines.Clear(); return all; }
    }
}

public class ViewTests
{
    static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        // The forced render tick makes layout and rendering run, and the second RunJobs handles
        // the work that tick queued.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Shows the window, lets layout and bindings run, closes it and returns what the binding log caught.</summary>
    static List<string> Open(Window window)
    {
        // Earlier lines are drained so the result belongs to this window alone.
        BindingLog.Instance.Take();
        window.Show();
        Settle();
        window.Close();
        Settle();
        return BindingLog.Instance.Take();
    }

    static (MainWindow Window, MainWindowViewModel Shell, VaultViewModel Vault) OpenVault()
    {
        var session = new DatabaseSession();
        session.New(Path.Combine(Directory.CreateTempSubdirectory("velmevan-view-").FullName, "Test.kdbx"), "pw");
        var shell = new MainWindowViewModel();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        shell.AddTab(session);
        var vault = shell.Tabs[0].Vault!;
        var entry = vault.AddEntryIn(null);
        var editor = vault.Editor!;
        editor.Title = "Mail";
        editor.UserName = "anna";
        // The password and its repeat must match, or the editor's Apply cannot use them.
        editor.Password = editor.PasswordRepeat = "s3cret!";
        editor.TotpInputSecret = "JBFHX9CSUMMI2IFV";
        // TOTP setup runs before Apply, so the secret is saved with the entry.
        editor.SetupTotpCommand.Execute(null);
        editor.ApplyCommand.Execute(null);
        // This field is set on the entry directly, outside the editor.
        entry.Strings.Set("PIN", new ProtectedString(true, "12-34"));
        // Clearing the selection first makes reselecting the same entry a change, so the preview
        // rebuilds and shows the PIN.
        vault.SelectedEntry = null;
        vault.SelectedEntry = vault.Entries[0];
        Settle();
        return (window, shell, vault);
    }

    [AvaloniaFact]
    public void MainWindow_ShowsStart_ThenVaultWithPreview_ThenLocked_WithoutBindingErrors()
    {
        // The log is drained first, so the final check covers only this test's opening, locking
        // and closing.
        BindingLog.Instance.Take();
        var (window, shell, vault) = OpenVault();

        var view = window.GetVisualDescendants().OfType<VaultView>().Single();
        var grid = view.FindControl<DataGrid>("EntryGrid")!;
        // icon and title from the markup, then group, user name, password, URL, notes, tags, OTP
        Assert.Equal(9, grid.Columns.Count);
        Assert.Same(vault.Entries[0], grid.SelectedItem);
        // The preview must show the live TOTP code at the default length of 6.
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vault.Editor!.TotpCode && t.Text.Length == 6);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "PIN");

        Assert.True(shell.Tabs[0].Lock());
        Settle();
        Assert.NotEmpty(window.GetVisualDescendants().OfType<LockedView>());
        shell.CloseTab(shell.Tabs[0]);
        Settle();
        Assert.NotEmpty(window.GetVisualDescendants().OfType<StartView>());
        window.Close();
        Settle();
        Assert.Empty(BindingLog.Instance.Take());
    }

    [AvaloniaFact]
    public void EveryDialog_OpensWithItsViewModel_WithoutBindingErrors()
    {
        var (main, shell, vault) = OpenVault();
        var group = vault.SelectedGroup.Group;
        var dir = Path.GetTempPath();
        var dialogs = new Dictionary<string, Func<Window>>
        {
            ["entry editor"] = () => new EditEntryWindow(vault.CreateEditorFor(vault.Entries[0].Entry)),
            ["settings"] = () => new SettingsWindow(),
            ["database settings"] = () => new DatabaseSettingsWindow(vault.CreateDatabaseSettings(), _ => Task.CompletedTask),
            ["password generator"] = () => new PasswordGeneratorWindow(),
            ["search"] = () => new SearchWindow(new SearchViewModel(vault.CurrentSearchParameters)),
            ["quick search"] = () => new QuickSearchWindow { DataContext = new QuickSearchViewModel(shell) },
            ["help"] = () => new HelpWindow(),
            ["about"] = () => new AboutWindow(),
            ["column picker"] = () => new ColumnPickerWindow(vault.Columns),
            ["field schema"] = () => new FieldSchemaWindow(new FieldSchemaViewModel(vault)),
            ["group edit"] = () => new GroupEditWindow(new GroupEditViewModel(group)),
            ["icon picker"] = () => new IconPickerWindow(),
            // The view models only, without the Opened handlers that would go to the servers.
            ["sync target"] = () => new SyncTargetWindow { DataContext = new SyncTargetViewModel(SyncServices.Graph, "Test.kdbx", dir) },
            ["Nextcloud target"] = () => new NextcloudTargetWindow { DataContext = new NextcloudTargetViewModel("Test.kdbx", dir, _ => Task.CompletedTask) },
        };
        // Every line is prefixed with its dialog's name, and all dialogs are opened before
        // asserting, so one failure names every offender.
        var failures = dialogs.SelectMany(d => Open(d.Value()).Select(line => d.Key + " → " + line)).ToList();
        // The main window is closed before the assertion, so a failure does not leave it open.
        main.Close();
        Assert.Empty(failures);
    }

    [AvaloniaFact]
    public void SwitchingSkin_AppliesEachOfTheFive()
    {
        var app = Application.Current!;
        var backgrounds = new HashSet<string>();
        foreach (var skin in SkinManager.Catalogue)
        {
            SkinManager.Apply(skin.Id);
            // Every required key must resolve under the current theme variant after each switch.
            var missing = SkinManager.RequiredKeys
                .Where(key => !app.TryGetResource(key, app.ActualThemeVariant, out _)).ToList();
            Assert.True(missing.Count == 0, skin.Id + " lacks " + string.Join(", ", missing));
            app.TryGetResource("SkinBackgroundBrush", app.ActualThemeVariant, out var brush);
            backgrounds.Add(brush!.ToString()!);
            app.TryGetResource("SkinAccentColor", app.ActualThemeVariant, out var accent);
            var theme = app.Styles.OfType<FluentAvalonia.Styling.FluentAvaloniaTheme>().Single();
            // The skin's accent colour must also reach the FluentAvalonia theme as its custom
            // accent.
            Assert.Equal(accent, theme.CustomAccentColor);
        }
        // Five distinct backgrounds show that each skin applied its own brush rather than keeping
        // the previous one.
        Assert.Equal(5, backgrounds.Count);
    }
}
