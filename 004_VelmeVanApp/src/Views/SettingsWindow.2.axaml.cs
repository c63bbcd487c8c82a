/*
 * Builds the settings window entirely in code and routes its button clicks to a
 * SettingsWindowViewModel taken from DataContext. InitializeComponent sets window properties and
 * styles, then puts a banner, a footer and a TabControl in a DockPanel; each tab page comes from a
 * Build…Page method built on small static factories. Nearly every control binds by property-name
 * string to the data context, so the view model can be assigned after construction and the
 * bindings pick it up. Handlers check that DataContext is the view model before acting, and a
 * handler on the hotkey conflict collection keeps every shortcut row's conflict flag in step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using VelmeVan.App.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;
using VelmeVan.Sync.Nextcloud;
using Avalonia.Threading;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds the controls first, so every binding and handler exists before a data context
    /// arrives.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
        // Sets the same Title value that InitializeComponent already assigned.
        Title = Tr.T("Einstellungen");
        // Covers a DataContext that is already set when the constructor runs; if none is set yet,
        // only the DataContextChanged handler below subscribes.
        if (DataContext is SettingsWindowViewModel vm)
        {
            vm.HotkeyConflicts.CollectionChanged += (_, _) => ApplyConflictState();
        }

        // Runs on every DataContext change: it subscribes the new view model's HotkeyConflicts and
        // recomputes the flags right away, so rows are correct before any conflict event fires.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SettingsWindowViewModel vm2)
            {
                vm2.HotkeyConflicts.CollectionChanged += (_, _) => ApplyConflictState();
            }
            // Also runs when the new DataContext is not the view model; ApplyConflictState then
            // returns without doing anything.
            ApplyConflictState();
        };
    }

    /// <summary>
    /// Gives every keyboard shortcut row the same flag: if HotkeyConflicts holds any entry, all
    /// rows get HasConflict = true, otherwise all get false. Example: conflicts count 1 with 12
    /// rows sets all 12 to true; count 0 clears all 12. The flag is not limited to the rows that
    /// actually clash.
    /// </summary>
    private void ApplyConflictState()
    {
        // Does nothing when DataContext is not the view model.
        if (DataContext is not SettingsWindowViewModel vm) return;
        var conflictState = vm.HotkeyConflicts.Count > 0;
        foreach (var row in vm.KeyboardShortcuts)
        {
            row.HasConflict = conflictState;
        }
    }

    /// <summary>
    /// Copies LastSyncError to the window's clipboard. It does nothing when there is no top level,
    /// no clipboard, or the text is null, empty or only whitespace.
    /// </summary>
    private async void OnCopyLastSyncError(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // The IsNullOrWhiteSpace test makes the null-forgiving operator on the next line hold.
        if (clipboard != null && !string.IsNullOrWhiteSpace(vm.LastSyncError))
            await clipboard.SetTextAsync(vm.LastSyncError!);
    }

    /// <summary>
    /// Wired to the revoke-all button in the biometric section. The info toast appears only after
    /// RevokeAllBiometricAsync completes without throwing.
    /// </summary>
    private async void OnRevokeAllBiometric(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        await vm.RevokeAllBiometricAsync();
        AppToast.Info(Tr.T("BiometrischerZugriffFurAlleDatenbankenEntfernt"));
    }

    /// <summary>
    /// The sign-in button's caption is bound to SignInButtonText, so this one handler serves both
    /// sign-in and sign-out; the view model decides which.
    /// </summary>
    private async void OnToggleSignIn(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        await vm.ToggleSignInAsync();
    }

    /// <summary>
    /// Wired to the check-now button on the advanced page, which sits next to the access token
    /// field.
    /// </summary>
    private async void OnCheckForUpdates(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        await vm.CheckForUpdatesNowAsync();
    }

    /// <summary>
    /// Wired to the restore button whose label text comes from PreviousVersionText.
    /// </summary>
    private async void OnRollBack(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        await vm.RollBackToPreviousAsync();
    }

    /// <summary>
    /// The skipped-version row is bound to HasSkippedVersion, so it can hide itself once the reset
    /// takes effect. The toast is shown right after the synchronous call.
    /// </summary>
    private void OnResetSkippedVersion(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        vm.ResetSkippedVersion();
        AppToast.Info(Tr.T("DieSkippenEinerVersionWurdeZuruckgesetzt"));
    }

    /// <summary>
    /// Resets the bindings first, then stops any recorder still capturing keys, so no recorder is
    /// left capturing after the reset.
    /// </summary>
    private void OnResetShortcuts(object? s, RoutedEventArgs e)
    {
        if (DataContext is not SettingsWindowViewModel vm) return;
        // Resets the data the shortcut rows are bound to.
        vm.ResetAllShortcuts();

        // Cancel every running inline recorder.
        foreach (var child in ((Avalonia.Controls.Panel)Content!).GetLogicalDescendants())
            if (child is KeyboardShortcutRecorder rec) rec.CancelExternal();

        // Shown only after every recorder found has been cancelled.
        AppToast.Info(Tr.T("TastenkombinationenZurückgesetzt"));
    }

    /// <summary>
    /// Both footer buttons, Cancel and OK, use this handler. Neither one saves or reverts anything
    /// here; it just closes the window.
    /// </summary>
    private void OnClose(object? s, RoutedEventArgs e) => Close();

    /// <summary>
    /// Sets up the window without markup loading. Fixed 780×660 size, no resizing, centred on the
    /// owner. Two window-level styles size every TabItem and dim every TextBlock with class
    /// fieldLabel to 0.7 opacity. The DockPanel children are added as banner (top), footer
    /// (bottom), then tabs; as the last child the tabs fill the space left between them.
    /// OnResetShortcuts depends on Content being that DockPanel.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 780;
        Height = 660;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://VelmeVan.App/Assets/velmevan.ico")));
        Title = Tr.T("Einstellungen");

        Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.7),
            },
        });

        var banner = new DialogBanner
        {
            Symbol = Symbol.Settings,
            Heading = Tr.T("Einstellungen"),
            Subtitle = Tr.T("HierKonnenSieDieGlobalenProgrammoptionen"),
        };
        DockPanel.SetDock(banner, Dock.Top);

        var cancelButton = new Button { Content = Tr.T("Abbrechen") };
        cancelButton.Click += OnClose;
        var okButton = new Button { Content = Tr.T("OK"), MinWidth = 88 };
        okButton.Click += OnClose;
        okButton.Classes.Add("accent");

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14, 8, 14, 12),
            Children =
            {
                InColumn(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { cancelButton, okButton },
                }, 1),
            },
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        var tabs = new TabControl { Margin = new Thickness(0), Padding = new Thickness(0) };
        tabs.Items.Add(CreateTab("Sicherheit", BuildSecurityPage()));
        tabs.Items.Add(CreateTab("Richtlinie", BuildTextPage("PasswortrichtlinienWerdenHierInEinerZukunftigen")));
        tabs.Items.Add(CreateTab("Oberflache1", BuildInterfacePage()));
        tabs.Items.Add(CreateTab("Oberflache2", BuildTextPage("WeitereOberflachenEinstellungenWerdenHierIn")));
        tabs.Items.Add(CreateTab("Integration", BuildIntegrationPage()));
        tabs.Items.Add(CreateTab("Synchronisierung", BuildSyncPage()));
        tabs.Items.Add(CreateTab("Tastatur", BuildKeyboardPage()));
        tabs.Items.Add(CreateTab("Erweitert", BuildAdvancedPage()));

        Content = new DockPanel { Children = { banner, footer, tabs } };
    }

    /// <summary>
    /// Pairs each timed option with a number box whose IsEnabled binds to the same flag as its
    /// checkbox, so the number is editable only while the option is on. The ranges are 1–120
    /// minutes for auto-lock and 1–300 seconds for clipboard clearing.
    /// </summary>
    private Control BuildSecurityPage()
    {
        var page = CreatePage(10);
        page.Children.Add(CreateOptionRow(
            CreateCheckBox("SperrenNachInaktivitatMinuten", "AutoLockEnabled"),
            CreateNumberBox("AutoLockMinutes", "AutoLockEnabled", 120)));
        page.Children.Add(CreateOptionRow(
            CreateCheckBox("ZwischenablageAutomatischLeerenNachSekunden", "ClearClipboardEnabled"),
            CreateNumberBox("ClearClipboardSeconds", "ClearClipboardEnabled", 300)));
        // Spacing 1 and a 28 left margin keep the explanation close to the checkbox and indented
        // under its text rather than its box.
        page.Children.Add(new StackPanel
        {
            Spacing = 1,
            Children =
            {
                CreateCheckBox("BeimSperrenDesBildschirms", "LockOnScreenLock"),
                new TextBlock
                {
                    Text = Tr.T("BeimSperrenErklaerung"),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.6,
                    FontSize = 11,
                    Margin = new Thickness(28, 0, 0, 0),
                },
            },
        });
        page.Children.Add(CreateCheckBox("KennworterImHauptfensterImKlartextAnzeigen", "ShowPasswordsInPlainText"));
        page.Children.Add(BuildBiometricSection());
        page.Children.Add(new TextBlock
        {
            Text = Tr.T("AnderungenWerdenSofortGespeichertUndWirken"),
            Opacity = 0.6,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        return page;
    }

    /// <summary>
    /// Builds a bordered group of biometric status, the list of per-database unlocks, a revoke-all
    /// button and a hint. Each part's visibility is bound to its own view model flag.
    /// </summary>
    private Control BuildBiometricSection()
    {
        var heading = new TextBlock { Text = Tr.T("BiometrieUberschrift"), FontWeight = FontWeight.SemiBold };

        var status = new TextBlock { Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding("BiometricStatusText"));
        status.Bind(Visual.IsVisibleProperty, new Binding("ShowBiometricStatus"));

        // The row template comes from CreateBiometricUnlockRowTemplate, which is not part of this
        // file.
        var unlockList = new ItemsControl { ItemTemplate = CreateBiometricUnlockRowTemplate() };
        unlockList.Bind(ItemsControl.ItemsSourceProperty, new Binding("BiometricUnlocks"));
        // MaxHeight 96 caps the list height; longer lists scroll inside the section instead of
        // stretching the page.
        var unlockScroller = new ScrollViewer
        {
            MaxHeight = 96,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = unlockList,
        };
        // The list and the revoke-all button share HasBiometricUnlocks, so both disappear together
        // when nothing is registered.
        unlockScroller.Bind(Visual.IsVisibleProperty, new Binding("HasBiometricUnlocks"));

        var revokeAllButton = new Button
        {
            Content = Tr.T("BiometrieAlleEntfernen"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        revokeAllButton.Click += OnRevokeAllBiometric;
        revokeAllButton.Bind(Visual.IsVisibleProperty, new Binding("HasBiometricUnlocks"));

        var hint = new TextBlock
        {
            Text = Tr.T("BiometrieHinweis"),
            Opacity = 0.6,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        hint.Bind(Visual.IsVisibleProperty, new Binding("ShowBiometricHint"));

        var section = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 4, 0, 0),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { heading, status, unlockScroller, revokeAllButton, hint },
            },
        };
        // Bound as dynamic resources, so the section's colours follow the theme resources at run
        // time.
        BindResource(section, Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
        BindResource(section, Border.BorderBrushProperty, "SurfaceStrokeColorDefaultBrush");
        return section;
    }

    /// <summary>
    /// Each ComboBox binds its items and selection by path, so the view model owns the lists and
    /// the current choice.
    /// </summary>
    private Control BuildInterfacePage()
    {
        var page = CreatePage(10);
        page.Children.Add(CreateSectionHeader("SPRACHE", new Thickness(0)));
        page.Children.Add(CreateChoice("Languages", "SelectedLanguage", CreateLanguageItemTemplate()));
        page.Children.Add(CreateHint("EineAnderungWirktNachEinemNeustart"));

        page.Children.Add(CreateSectionHeader("ERSCHEINUNGSBILD", new Thickness(0, 10, 0, 0)));
        var themeChoice = CreateChoice("Themes", "SelectedTheme", CreateThemeItemTemplate());
        // The theme picker and the unavailable text below are bound to opposite values of
        // CanChangeTheme ("!" negates it in Avalonia binding paths). So the reason text shows
        // exactly while the picker is disabled.
        themeChoice.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeTheme"));
        page.Children.Add(themeChoice);
        page.Children.Add(CreateHint("ErscheinungsbildErklaerung"));
        var themeUnavailable = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = 0.7 };
        themeUnavailable.Bind(TextBlock.TextProperty, new Binding("ThemeUnavailableText"));
        themeUnavailable.Bind(Visual.IsVisibleProperty, new Binding("!CanChangeTheme"));
        page.Children.Add(themeUnavailable);

        page.Children.Add(CreateSectionHeader("DARSTELLUNG", new Thickness(0, 10, 0, 0)));
        page.Children.Add(CreateChoice("DisplayModes", "SelectedDisplayMode", CreateDisplayModeItemTemplate()));

        page.Children.Add(CreateSectionHeader("EINTRAGSLISTE", new Thickness(0, 10, 0, 0)));
        page.Children.Add(CreateCheckBox("ObersteGruppeInGruppenpfadenAusblenden", "HideRootGroupInPaths"));
        page.Children.Add(CreateHint("DieObersteGruppeTragtDenNamen"));
        var openAfterDuplicate = CreateCheckBox("BeimDuplizierenDenEintragGleichOffnen", "OpenEntryAfterDuplicate");
        // A top margin of 4 separates this checkbox from the preceding hint, which the page
        // spacing alone does not.
        openAfterDuplicate.Margin = new Thickness(0, 4, 0, 0);
        page.Children.Add(openAfterDuplicate);
        page.Children.Add(CreateHint("AnDieKopieOffnetSichSofort"));

        page.Children.Add(new TextBlock
        {
            Text = Tr.T("DieUbrigenOberflachenEinstellungenSymbolleisteVorschaufenster"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.55,
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
        });
        return page;
    }

    /// <summary>
    /// Shows the start-at-login option, its explanation and an error line, then a placeholder for
    /// autotype.
    /// </summary>
    private Control BuildIntegrationPage()
    {
        var page = CreatePage(8);
        page.Children.Add(CreateSectionHeader("MENUELEISTE", new Thickness(0)));

        var startAtLogin = CreateCheckBox("BeimAnmeldenStarten", "StartAtLogin");
        // The checkbox stays visible but is disabled when CanStartAtLogin is false.
        startAtLogin.Bind(InputElement.IsEnabledProperty, new Binding("CanStartAtLogin"));
        page.Children.Add(startAtLogin);

        // The 26 left margin lines these texts up under the checkbox label.
        page.Children.Add(new TextBlock
        {
            Text = Tr.T("AutostartErklaerung"),
            FontSize = 11,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(26, 0, 0, 0),
        });

        var startAtLoginError = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(26, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        startAtLoginError.Bind(TextBlock.TextProperty, new Binding("StartAtLoginError"));
        // Visible only when StartAtLoginError is a non-empty string, so null and "" both hide the
        // line.
        startAtLoginError.Bind(Visual.IsVisibleProperty,
            new Binding("StartAtLoginError") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(startAtLoginError, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        page.Children.Add(startAtLoginError);

        page.Children.Add(CreateSectionHeader("AUTOTYPE", new Thickness(0, 8, 0, 0)));
        page.Children.Add(new TextBlock
        {
            Text = Tr.T("AutoTypeUndBrowserIntegrationseinstellungenWerden"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
        });
        return page;
    }

    /// <summary>
    /// Lays out account sign-in, sync timing and custom application registration IDs, each bound by
    /// name to the view model.
    /// </summary>
    private Control BuildSyncPage()
    {
        var page = CreatePage(8);
        page.Children.Add(CreateSectionHeader("MICROSOFTKONTO", new Thickness(0)));

        var accountStatus = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        };
        accountStatus.Bind(TextBlock.TextProperty, new Binding("SignInStatus"));
        var signInButton = new Button { MinWidth = 96 };
        signInButton.Bind(ContentControl.ContentProperty, new Binding("SignInButtonText"));
        signInButton.Click += OnToggleSignIn;
        // The status text takes the star column and wraps, while the button keeps its own width in
        // the Auto column.
        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { InColumn(accountStatus, 0), InColumn(signInButton, 1) },
        });

        // Shown in the critical colour only when SignInUnavailable is true.
        var signInUnavailable = CreateHint("AufDiesemSystemKannDerZugang");
        signInUnavailable.Bind(Visual.IsVisibleProperty, new Binding("SignInUnavailable"));
        BindResource(signInUnavailable, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        page.Children.Add(signInUnavailable);

        page.Children.Add(CreateCheckBox("AnderungenSofortAbgleichenSpeichertDabeiAutomatisch", "SyncImmediately"));

        var periodicSync = CreateCheckBox("ZusatzlichAlle", "PeriodicSyncEnabled");
        periodicSync.VerticalAlignment = VerticalAlignment.Center;
        // Allows 1 to 1440 minutes, up to one day, in steps of 1, and is enabled only while
        // PeriodicSyncEnabled is true.
        var periodicSyncMinutes = CreateNumberBox("PeriodicSyncMinutes", "PeriodicSyncEnabled", 1440);
        periodicSyncMinutes.Increment = 1;
        var minutesLabel = new TextBlock
        {
            Text = Tr.T("MinutenAbgleichen"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Three Auto columns place checkbox, number box and unit label side by side at their
        // natural widths, so the row reads as one sentence.
        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            Children = { InColumn(periodicSync, 0), InColumn(periodicSyncMinutes, 1), InColumn(minutesLabel, 2) },
        });
        page.Children.Add(CreateHint("GiltNurFurEntsperrteDatenbankenIst"));

        // A 1-pixel Border filled with the stroke brush acts as a horizontal rule.
        var separator = new Border { Height = 1, Margin = new Thickness(0, 2, 0, 2) };
        BindResource(separator, Border.BackgroundProperty, "SurfaceStrokeColorDefaultBrush");
        page.Children.Add(separator);

        page.Children.Add(CreateSectionHeader("ANWENDUNGSREGISTRIERUNG", new Thickness(0)));
        // Both fields share one placeholder key; empty text is what lets the placeholder show.
        var clientId = CreateTextBox("CustomClientId", "LeerEingebauteRegistrierung");
        var tenantId = CreateTextBox("CustomTenantId", "LeerEingebauteRegistrierung");
        // A two-by-two grid: labels in the Auto column, text boxes stretching in the star column.
        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 6,
            Children =
            {
                InCell(CreateFieldLabel("AnwendungsID"), 0, 0),
                InCell(clientId, 0, 1),
                InCell(CreateFieldLabel("VerzeichnisID"), 1, 0),
                InCell(tenantId, 1, 1),
            },
        });
        page.Children.Add(CreateHint("BeideKennungenSindKeineGeheimnisseDas"));
        return page;
    }

    /// <summary>
    /// Uses a DockPanel instead of CreatePage so the reset row and usage hint dock at the bottom
    /// and the two hotkey lists fill the space above. The margins match CreatePage.
    /// </summary>
    private Control BuildKeyboardPage()
    {
        var conflictText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shown in the critical colour; what the text says is up to HotkeyConflictText.
        conflictText.Bind(TextBlock.TextProperty, new Binding("HotkeyConflictText"));
        BindResource(conflictText, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");

        var resetButton = new Button { Content = Tr.T("AlleZurucksetzen") };
        resetButton.Click += OnResetShortcuts;

        var resetRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0),
            Children = { InColumn(conflictText, 0), InColumn(resetButton, 1) },
        };
        // Bottom docking stacks in the order children are added: resetRow is first, so it sits
        // lowest and the usage hint sits above it.
        DockPanel.SetDock(resetRow, Dock.Bottom);

        var usageHint = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = Tr.T("AufDieKombinationKlickenUndDie"),
        };
        DockPanel.SetDock(usageHint, Dock.Bottom);

        // Row templates come from CreateGlobalHotkeyRowTemplate and CreateShortcutRowTemplate,
        // which are not in this file. The bottom margin of 14 separates the global list from the
        // next header.
        var globalHotkeys = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 14),
            ItemTemplate = CreateGlobalHotkeyRowTemplate(),
        };
        globalHotkeys.Bind(ItemsControl.ItemsSourceProperty, new Binding("GlobalHotkeys"));

        var shortcuts = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = CreateShortcutRowTemplate(),
        };
        shortcuts.Bind(ItemsControl.ItemsSourceProperty, new Binding("KeyboardShortcuts"));

        // The Panel is the last child and fills the remaining space.
        return new DockPanel
        {
            Margin = new Thickness(14, 9, 14, 4),
            Children =
            {
                resetRow,
                usageHint,
                new Panel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            Children =
                            {
                                CreateSectionHeader("SYSTEMWEIT", new Thickness(0)),
                                globalHotkeys,
                                CreateSectionHeader("TASTENKURZEL", new Thickness(0)),
                                shortcuts,
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Holds update settings: startup check, access token, feed source, skipped version, rollback,
    /// and version/status lines.
    /// </summary>
    private Control BuildAdvancedPage()
    {
        var page = CreatePage(8);
        page.Children.Add(CreateSectionHeader("UPDATES", new Thickness(0)));
        page.Children.Add(CreateCheckBox("BeimStartAutomatischNachUpdatesSuchen", "CheckForUpdatesOnStartup"));

        // PasswordChar hides the token's characters while keeping two-way text binding to
        // UpdateAccessToken.
        var accessToken = new TextBox
        {
            PasswordChar = '●',
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        accessToken.Bind(TextBox.TextProperty, new Binding("UpdateAccessToken"));
        var checkButton = new Button { Content = Tr.T("JetztPrufen") };
        checkButton.Click += OnCheckForUpdates;
        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                InColumn(CreateFieldLabel("Zugriffstoken"), 0),
                InColumn(accessToken, 1),
                InColumn(checkButton, 2),
            },
        });

        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Children =
            {
                InColumn(CreateFieldLabel("UpdateQuelle"), 0),
                InColumn(CreateTextBox("UpdateFeedUrl", "LeerGitHubReleases"), 1),
            },
        });

        var skippedVersion = CreateStatusText();
        // The Tr.T result is used as the format string for SkippedVersion, so its placeholders
        // decide where the version appears.
        skippedVersion.Bind(TextBlock.TextProperty,
            new Binding("SkippedVersion") { StringFormat = Tr.T("UbersprungenVersion") });
        var resetSkippedButton = new Button { Content = Tr.T("Zurucksetzen") };
        resetSkippedButton.Click += OnResetSkippedVersion;
        var skippedRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { InColumn(skippedVersion, 0), InColumn(resetSkippedButton, 1) },
        };
        // The whole row, label and reset button, is hidden while HasSkippedVersion is false.
        skippedRow.Bind(Visual.IsVisibleProperty, new Binding("HasSkippedVersion"));
        page.Children.Add(skippedRow);

        var rollbackText = CreateStatusText();
        rollbackText.Bind(TextBlock.TextProperty, new Binding("PreviousVersionText"));
        var rollbackButton = new Button { Content = Tr.T("Wiederherstellen") };
        rollbackButton.Click += OnRollBack;
        // Unlike the skipped-version row, this row has no visibility binding, so the restore
        // button always shows.
        page.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { InColumn(rollbackText, 0), InColumn(rollbackButton, 1) },
        });

        page.Children.Add(CreateHint("UpdatesSindSigniertUndWerdenVor"));

        var updateStatus = new TextBlock { FontSize = 11, Opacity = 0.55 };
        updateStatus.Bind(TextBlock.TextProperty, new Binding("UpdateStatus"));
        page.Children.Add(updateStatus);

        var currentVersion = new TextBlock { FontSize = 11, Opacity = 0.55 };
        currentVersion.Bind(TextBlock.TextProperty, new Binding("CurrentVersionText"));
        page.Children.Add(currentVersion);
        return page;
    }

    /// <summary>
    /// Builds a page holding one wrapped line of text looked up by key, used for tabs with nothing
    /// but a note.
    /// </summary>
    private static StackPanel BuildTextPage(string key)
    {
        var page = CreatePage(8);
        page.Children.Add(new TextBlock
        {
            Text = Tr.T(key),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
        });
        return page;
    }

    /// <summary>
    /// Wraps each page in a vertical ScrollViewer. Turning off horizontal scrolling gives the
    /// content a fixed width, which wrapped text blocks need in order to wrap.
    /// </summary>
    private static TabItem CreateTab(string headerKey, Control content) => new TabItem
    {
        Header = Tr.T(headerKey),
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        },
    };

    /// <summary>
    /// Every page uses the same margins; only the gap between rows varies (10 or 8 here).
    /// </summary>
    private static StackPanel CreatePage(double spacing) => new StackPanel
    {
        Margin = new Thickness(14, 9, 14, 4),
        Spacing = spacing,
    };

    private static TextBlock CreateSectionHeader(string key, Thickness margin) => new TextBlock
    {
        Text = Tr.T(key),
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Opacity = 0.6,
        Margin = margin,
    };

    private static TextBlock CreateHint(string key) => new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Opacity = 0.7,
        Text = Tr.T(key),
    };

    private static TextBlock CreateStatusText() => new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 11,
        Opacity = 0.7,
    };

    /// <summary>
    /// The fieldLabel class links this label to the window style that sets opacity 0.7.
    /// </summary>
    private static TextBlock CreateFieldLabel(string key)
    {
        var label = new TextBlock { Text = Tr.T(key), VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("fieldLabel");
        return label;
    }

    /// <summary>
    /// The IsChecked binding path is used as given, so a mistyped path shows no error at
    /// construction.
    /// </summary>
    private static CheckBox CreateCheckBox(string key, string isCheckedPath)
    {
        var box = new CheckBox { Content = Tr.T(key) };
        box.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
        return box;
    }

    private static TextBox CreateTextBox(string textPath, string placeholderKey)
    {
        var box = new TextBox
        {
            PlaceholderText = Tr.T(placeholderKey),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        box.Bind(TextBox.TextProperty, new Binding(textPath));
        return box;
    }

    /// <summary>
    /// An instance method because the converter is found with this.FindResource, at the time the
    /// box is built. The "as" cast leaves Converter null if the resource is missing or is not an
    /// IValueConverter. Minimum 1 keeps zero and negatives out.
    /// </summary>
    private NumericUpDown CreateNumberBox(string valuePath, string isEnabledPath, decimal maximum)
    {
        var box = new NumericUpDown
        {
            Minimum = 1,
            Maximum = maximum,
            Width = 110,
            ShowButtonSpinner = true,
        };
        box.Bind(NumericUpDown.ValueProperty,
            new Binding(valuePath) { Converter = this.FindResource("GanzeZahl") as IValueConverter });
        box.Bind(InputElement.IsEnabledProperty, new Binding(isEnabledPath));
        return box;
    }

    /// <summary>
    /// Takes item and selection paths plus a template, so one helper serves the language, theme and
    /// display-mode pickers.
    /// </summary>
    private static ComboBox CreateChoice(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var box = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = itemTemplate,
        };
        box.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        box.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        return box;
    }

    /// <summary>
    /// Two Auto columns keep the number box right beside its checkbox instead of pushed to the far
    /// edge.
    /// </summary>
    private static Grid CreateOptionRow(Control option, Control value) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
        ColumnSpacing = 8,
        Children = { InColumn(option, 0), InColumn(value, 1) },
    };

    /// <summary>
    /// Subscribes to the resource by key, so the property updates whenever the resource the control
    /// resolves changes, for example after a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Returns the same control, so the grid position can be set inside a collection initializer.
    /// </summary>
    private static T InColumn<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Like InColumn but also sets the row.
    /// </summary>
    private static T InCell<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }
}
