/*
 * Startup and environment switching for the main window. The constructor loads settings, builds
 * the services in dependency order, restores the window, wires tray and service events, and
 * creates the dispatcher timers. The interactive setup waits for the root's Loaded event, because
 * dialogs need a XamlRoot. EnsureEnvironmentConfigurationAsync settles the manager mode from the
 * configured installs, using the Ask* dialogs to classify a folder as Main or RaidSeason.
 * ActivateEnvironmentAsync later switches the active install, guarded by the busy flags. These
 * paths share the string ManagerMode in _settings, the _environments service and the static
 * AppPaths values that describe the active install.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using SPTModManager.Models;
using SPTModManager.Services;
using WinRT.Interop;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    readonly SettingsService _settings = new();
    readonly SelfUpdateService _selfUpdate = new();
    readonly NewInstallCoordinator _newInstall = new();
    readonly RuntimeStatusClientService _runtimeStatusClient = new();
    readonly DbBrowserService _dbBrowser = new();
    readonly ConcurrentQueue<string> _pendingActivityLogLines = new();
    readonly List<string> _visibleActivityLogLines = [];
    readonly object _modSyncUiGate = new();
    bool _windowHasFocus = true;
    /// <summary>
    /// Bound to DbRuleList in the constructor and emptied whenever the active environment changes,
    /// because its rules belong to the previous install.
    /// </summary>
    readonly ObservableCollection<string> _dbRuleItems = new();
    readonly List<TreeViewNode> _dbBrowserSelections = new();
    List<HelpTourStep> _helpSteps = new();
    /// <summary>
    /// Starts at -1, an index no help step can have, so the first step is treated as not yet
    /// scrolled into view.
    /// </summary>
    int _helpLastBroughtIntoViewIndex = -1;

    /// <summary>
    /// Compared case-insensitively. If ManagerMode is null, empty or any other word, both this and
    /// IsClientManager are false, which EnsureEnvironmentConfigurationAsync treats as "mode not
    /// decided yet".
    /// </summary>
    bool IsServerManager => string.Equals(_settings.Settings.ManagerMode, "server", StringComparison.OrdinalIgnoreCase);

    bool IsClientManager => string.Equals(_settings.Settings.ManagerMode, "client", StringComparison.OrdinalIgnoreCase);

    public MainWindow()
    {
        // Order matters here: settings must be loaded before any service that takes _settings is
        // built, and the environment service must be initialized before Detect reads its
        // ActiveProfile.
        AppPaths.Ensure();
        _settings.Load();
        _sptUpdate = new SptUpdateService(_settings);
        _environments = new EnvironmentService(_settings);
        _environments.Initialize();

        MigrateGlobalMinimizePreference();

        FikaInstallationRoleService.Detect(_environments.ActiveProfile);
        // InitializeComponent creates the named XAML elements, so DbRuleList, VersionBadgeText and
        // Root can only be touched after this call.
        InitializeComponent();
        DbRuleList.ItemsSource = _dbRuleItems;

        // The native handle is needed both to get the AppWindow and to restore the saved window
        // placement.
        _hwnd = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));
        // Any failure while setting the icon is swallowed, so a missing or bad icon file never
        // stops the window from opening.
        try
        {
            string iconPath = AppIconService.GetIconPath();
            if (!string.IsNullOrWhiteSpace(iconPath))
                _appWindow.SetIcon(iconPath);
        }
        catch { }
        WindowStateService.Restore(_hwnd, _settings.Settings);
        _appWindow.Closing += AppWindow_Closing;
        _appWindow.Changed += MainAppWindow_Changed;

        Title = $"SPT Mod Manager (v{AppIdentity.Version})";
        VersionBadgeText.Text = $"v{AppIdentity.Version}";
        // Any theme value other than "light", including a missing one, falls back to dark.
        Root.RequestedTheme = _settings.Settings.Theme == "light" ? ElementTheme.Light : ElementTheme.Dark;
        ApplyProgressColor();
        LoadSettingsUi();

        // Refreshes the activity UI every 200 ms by calling FlushActivityUi from the dispatcher.
        _activityUiTimer = DispatcherQueue.CreateTimer();
        _activityUiTimer.Interval = TimeSpan.FromMilliseconds(200);
        _activityUiTimer.Tick += (_, _) => FlushActivityUi();
        _activityUiTimer.Start();

        // The watcher must exist before ModSyncService, which takes it as a dependency; it logs
        // through AppendLog.
        _watcher = new ModWatcherService(_settings, AppendLog);
        _watcher.InitializeSession();
        _modSync = new ModSyncService(_settings, _watcher);
        BindModSync();
        BindSptUpdate();
        _newInstall.Log += AppendLog;
        _tray = new TrayService(DispatcherQueue);
        _tray.ShowRequested += RestoreFromTray;
        // The update check returns a task that is discarded, so the tray menu does not wait for
        // it.
        _tray.CheckUpdatesRequested += () => _ = CheckForUpdatesAsync(true);
        _tray.VerifyRequested += () => StartModSync(true);
        _tray.ExitRequested += ExitApplication;

        // Created but not started in this constructor. Each tick returns at once while an SPT
        // update is running, so slow updates never overlap. In server mode the auto-update runs on
        // the thread pool; otherwise the status is refreshed from the dispatcher.
        _sptTimer = DispatcherQueue.CreateTimer();
        _sptTimer.Interval = TimeSpan.FromMinutes(1);
        _sptTimer.Tick += async (_, _) =>
        {
            if (_sptUpdate.IsBusy)
                return;
            if (AppPaths.IsServerMode)
                await Task.Run(() => _sptUpdate.ServerAutoUpdateOnceAsync());
            else
                await RefreshSptAsync();
        };
        _environmentPulseTimer = DispatcherQueue.CreateTimer();
        // About 30 ticks per second drive the environment animation, so UpdateEnvironmentSnake
        // must stay cheap.
        _environmentPulseTimer.Interval = TimeSpan.FromMilliseconds(33); // ~30 FPS
        _environmentPulseTimer.Tick += (_, _) => UpdateEnvironmentSnake();
        _environmentPulseTimer.Start();

        Activated += MainWindow_Activated;

        // Started only in MainRoot_Loaded, after the runtime status host may have been created.
        // Every 2 seconds it refreshes the environment cards, and it also refreshes the server
        // runtime state when the manager is in server mode.
        _serverStatusTimer = DispatcherQueue.CreateTimer();
        _serverStatusTimer.Interval = TimeSpan.FromSeconds(2);
        _serverStatusTimer.Tick += async (_, _) =>
        {
            if (IsServerManager)
                await RefreshServerRuntimeStateAsync();
            await RefreshEnvironmentRuntimeCardsAsync();
        };
        // Started at once, but it only does work when the manager is in client mode. The mode is
        // re-read on every tick, so a later mode change takes effect without restarting the timer.
        _profileSnapshotTimer = DispatcherQueue.CreateTimer();
        _profileSnapshotTimer.Interval = TimeSpan.FromSeconds(5);
        _profileSnapshotTimer.Tick += async (_, _) =>
        {
            if (IsClientManager)
                await RefreshClientProfileCardsAsync();
        };
        _profileSnapshotTimer.Start();

        ShowWorkspace(WorkspaceKind.Mods);
        ConfigureModeUi();
        WindowsIntegrationService.MigrateLegacyStartupIfPresent(_settings.Settings.StartWithWindows);
        // The file watcher runs only if the setting enables it; InitializeSession above has
        // already been called either way.
        if (_settings.Settings.ModFileWatcherEnabled)
            _watcher.Start();

        AppendLog("Mod Updater (EVRIVO) started.");
        AppendLog("🔒 Secure connection: Windows certificate store");
        AppendLog(_modSync.ModeMessage);

        // The rest of startup shows ContentDialogs, which need Content.XamlRoot, and that only
        // exists once the root element has loaded.
        Root.Loaded += MainRoot_Loaded;
    }

    /// <summary>
    /// An async void handler, so every await after the first cleanup call sits inside try/catch,
    /// which logs failures rather than letting them escape. The handler unsubscribes itself first,
    /// so it runs only once even if Root loads again.
    /// </summary>
    async void MainRoot_Loaded(object sender, RoutedEventArgs e)
    {
        Root.Loaded -= MainRoot_Loaded;
        // Runs fire-and-forget; startup does not wait for the rollback cleanup to finish.
        _ = CleanupRollbackArtifactsAfterSuccessfulStartupAsync();

        await Task.Delay(150);
        try
        {
            // _whatsNewShown is set only if the release-notes step completes without throwing.
            await MaybeShowWhatsNewAsync();
            _whatsNewShown = true;
        }
        catch (Exception ex)
        {
            AppLog.Write("Failed to show startup release notes: " + ex);
        }

        // One try block covers the whole environment setup, so an exception at any step logs the
        // error and skips every later step, including StartupAsync.
        try
        {
            await EnsureEnvironmentConfigurationAsync();
            await InitializeSessionFikaPortCacheAsync();
            if (IsServerManager)
            {
                // The runtime status host is created only in server mode, before the status timer
                // starts polling.
                _runtimeStatusHost = new RuntimeStatusHost(_settings, AppendLog);
                _runtimeStatusHost.Start();
            }
            _serverStatusTimer.Start();
            if (_environments.IsConfigured(_environments.ActiveKind))
            {
                // Detects the role again, because EnsureEnvironmentConfigurationAsync may have
                // changed or configured the active install.
                FikaInstallationRoleService.Detect(_environments.ActiveProfile);
                ConfigureModeUi();
                UpdateEnvironmentUi();
                await RefreshEnvironmentRuntimeCardsAsync(true);
                if (IsClientManager)
                {
                    await EnsureAllConfiguredFikaCoresAsync(true);
                    await EnsureAllConfiguredProfileBridgesAsync(true);
                    await RefreshActiveLauncherRoutingAsync(true);
                }
                // A server manager whose install shows headless markers, while AppPaths is not yet
                // in server mode, is offered role configuration. The check below reads
                // IsServerMode again afterwards, so if it is still false the environment actions
                // stay disabled and StartupAsync does not run.
                if (IsServerManager && FikaInstallationRoleService.Current.HeadlessDetected && !AppPaths.IsServerMode)
                    await ConfigureFikaServerRoleAsync();
                if (IsServerManager && !AppPaths.IsServerMode)
                    DisableEnvironmentActions("Verify the Fika headless profile before running server updates.");
                else
                {
                    if (IsServerManager) await RefreshServerRuntimeStateAsync(true);
                    await StartupAsync();
                }
            }
            else
            {
                UpdateEnvironmentUi();
                DisableEnvironmentActions(IsServerManager
                    ? "Configure at least one SPT FIKA or Raid Season Fika server installation to begin."
                    : "Configure an SPT FIKA or Raid Season installation to begin.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Failed during startup environment initialization: " + ex);
        }
    }

    /// <summary>
    /// Only applies in server mode. It collects the install paths of the Main and RaidSeason
    /// environments that are marked configured and have a non-blank path. Paths are de-duplicated
    /// ignoring case, so "D:\Srv" and "d:\srv" give one InitializeSptHttpPort call. The file work
    /// runs on the thread pool.
    /// </summary>
    async Task InitializeSessionFikaPortCacheAsync()
    {
        if (!IsServerManager)
            return;

        var roots = new List<string>();
        if (_settings.Settings.MainEnvironment.Configured &&
            !string.IsNullOrWhiteSpace(_settings.Settings.MainEnvironment.InstallPath))
            roots.Add(_settings.Settings.MainEnvironment.InstallPath);
        if (_settings.Settings.RaidSeasonEnvironment.Configured &&
            !string.IsNullOrWhiteSpace(_settings.Settings.RaidSeasonEnvironment.InstallPath))
            roots.Add(_settings.Settings.RaidSeasonEnvironment.InstallPath);
        if (roots.Count == 0)
            return;

        await Task.Run(() =>
        {
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                FikaServerConfigService.InitializeSptHttpPort(root, AppendLog);
        });
    }

    /// <summary>
    /// When ManagerMode is undecided, it is derived from the configured installs. Main or
    /// RaidSeason with headless indicators gives "server"; Main alone without indicators gives
    /// "client". With neither, the app's own folder is checked and otherwise the install setup
    /// runs. The role-specific onboarding at the end then runs for whichever mode resulted.
    /// </summary>
    async Task EnsureEnvironmentConfigurationAsync()
    {
        if (!IsClientManager && !IsServerManager)
        {
            bool hasMain = _environments.IsConfigured(EvrivoEnvironmentKind.Main);
            bool hasRaidSeason = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
            bool mainIsServer = hasMain &&
                                FikaInstallationRoleService.HasAnyHeadlessIndicator(_settings.Settings.MainEnvironment.InstallPath);
            bool raidSeasonIsServer = hasRaidSeason &&
                                      FikaInstallationRoleService.HasAnyHeadlessIndicator(_settings.Settings.RaidSeasonEnvironment.InstallPath);
            if (mainIsServer || raidSeasonIsServer)
            {
                // Only a lone Main install is asked about. If the user picks RaidSeason, the
                // install is moved to the RaidSeason slot. If that move fails, the error is shown
                // but the mode is still set to "server".
                if (hasMain && !hasRaidSeason)
                {
                    var classification = await AskServerEnvironmentKindAsync(_settings.Settings.MainEnvironment.InstallPath);
                    if (classification == EvrivoEnvironmentKind.RaidSeason &&
                        !_environments.TryReassignConfiguredEnvironment(EvrivoEnvironmentKind.Main,
                            EvrivoEnvironmentKind.RaidSeason, out string reassignmentError))
                        await ShowErrorAsync("Fika Server Classification", reassignmentError);
                }
                _settings.Settings.ManagerMode = "server";
                // Read after any reassignment above, so a Main install just moved to RaidSeason
                // turns RaidSeason on.
                _settings.Settings.RaidSeasonEnabled = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
                _settings.Save();
            }
            else if (hasMain)
            {
                _settings.Settings.ManagerMode = "client";
                _settings.Save();
            }
            else if (hasRaidSeason && raidSeasonIsServer)
            {
                _settings.Settings.ManagerMode = "server";
                _settings.Settings.RaidSeasonEnabled = true;
                _settings.Save();
            }
            else
            {
                // Nothing usable is configured, so the folder the app runs from is tested as a
                // server install. It must be a valid installation and show headless indicators
                // before the user is asked to classify it.
                string containingRoot = SptInstallationValidator.Normalize(AppPaths.BaseDirectory);
                if (SptInstallationValidator.IsValid(containingRoot) &&
                    FikaInstallationRoleService.HasAnyHeadlessIndicator(containingRoot))
                {
                    var classification = await AskServerEnvironmentKindAsync(containingRoot);
                    if (_environments.TryConfigureExplicitServerIdentity(classification,
                            containingRoot, out string configurationError))
                    {
                        _settings.Settings.ManagerMode = "server";
                        _settings.Settings.RaidSeasonEnabled = classification == EvrivoEnvironmentKind.RaidSeason;
                        _settings.Settings.ActiveEnvironment = EnvironmentService.Id(classification);
                        // The environment is activated only after it has been configured, and the
                        // settings are saved in the same step.
                        _environments.Activate(classification, false);
                        _settings.Save();
                    }
                    else
                    {
                        await ShowErrorAsync("Fika Server Setup", configurationError);
                    }
                }
                else if (!await EnsureInstallSetupAsync())
                {
                    return;
                }
            }
        }

        if (IsServerManager)
            await AutoOnboardIfNeededAsync();
        else
            await EnsureClientInstallationConfigurationAsync();
    }

    // A manager instance has one role. If the previous server setting somehow
    // disappears, derive the new configuration from the selected install rather
    // than showing the shared client setup before that instance is configured.
    async Task<bool> ConfigureFirstInstallationAsync()
    {
        // Clicking one of these buttons does not close the dialog; it only stamps its Tag. The
        // later checks read the tags: if both "Fika Server Setup" and "Create New Installation…"
        // were clicked, createMode is true and the new-install flow runs. If no tag is set, the
        // primary "Select Existing" result takes the client path.
        var install = new Button { Content = "Configure Existing Installation" };
        var server = new Button { Content = "Fika Server Setup" };
        var create = new Button { Content = "Create New Installation…" };
        install.Click += (_, _) => install.Tag = "install";
        server.Click += (_, _) => server.Tag = "server";
        create.Click += (_, _) => create.Tag = "create";
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "No SPT or mod server component has been modified yet.\n\n" +
                   "• Configure Existing Installation adopts the compatible SPT FIKA, Raid Season, or existing Fika Server folder you choose.\n" +
                   "• Fika Server Setup is for an existing server folder that has no recognizable Fika/BepInEx client marker.\n" +
                   "• Create New Installation guides SPT, Fika, and BepInEx setup after you choose an empty folder."
        });
        panel.Children.Add(install);
        panel.Children.Add(server);
        panel.Children.Add(create);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Set Up SPT Mod Manager (v" + AppIdentity.Version + ")",
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Select Existing",
            Content = panel
        };
        var choice = await dialog.ShowAsync();
        // None means the dialog was closed with Cancel or dismissed; nothing is saved in that
        // case.
        if (choice == ContentDialogResult.None)
            return false;
        bool serverMode = server.Tag is "server";
        bool createMode = create.Tag is "create";
        if (serverMode || createMode)
        {
            _settings.Settings.ManagerMode = "server";
            _settings.Settings.RaidSeasonEnabled = false;
            _settings.Settings.ActiveEnvironment = EnvironmentService.MainId;
        }
        else
        {
            // An empty path tells the prompt that no folder has been chosen yet.
            var kind = await PromptForInitialEnvironmentAsync(string.Empty);
            _settings.Settings.ManagerMode = "client";
            _settings.Settings.ActiveEnvironment = EnvironmentService.Id(kind);
            if (kind == EvrivoEnvironmentKind.RaidSeason)
                _settings.Settings.RaidSeasonEnabled = true;
        }
        _settings.Save();

        // Reports success only if the chosen flow succeeded and the active kind ended up
        // configured. A flow can return true and still leave the active environment unset, which
        // counts as failure.
        bool configured = createMode
            ? await RunNewInstallationAsync()
            : await SetupRequiredEnvironmentSelectionAsync();
        return configured && _environments.IsConfigured(_environments.ActiveKind);
    }

    async Task ShowNewInstallBootstrapInstructionsAsync(string message,
        IReadOnlyList<(EvrivoEnvironmentKind kind, string path)> targets)
    {
        // Lists each target with its display name and path, and marks whether it is already
        // configured or still needs this exact folder.
        var destinations = new StackPanel { Spacing = 6 };
        foreach (var target in targets)
        {
            bool configured = _environments.IsConfigured(target.kind);
            destinations.Children.Add(new TextBlock
            {
                Text = $"{EnvironmentService.DisplayName(target.kind)} EVRIVO scope — {target.path}" +
                       (configured ? " (already configured)" : " → configure this exact folder")
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "New Installation — outside EVRIVO",
            PrimaryButtonText = "Configure these roots",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "The current destinations are:", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    destinations,
                    new TextBlock { Text = "\nExact sequence:\n1. Exit SPTRELZ/SPT/FIKA. Install or update BepInEx directly in this same root.\n2. Run Mod Updater, load/create a profile if prompted, then close it.\n3. Return here and click “Configure these roots.”\n4. Choose this same root for a server, or a separate root for a Raid Season/client install.\n5. Select “Repair / Update Components” and apply SPT, Fika, Raid Season content, and Tarkov Profile.\n6. Run Sync Mods when there is actual mod work to do.",
                        TextWrapping = TextWrapping.Wrap, Opacity = 0.85 },
                }
            }
        };
        // The dialog result is not inspected, so callers cannot tell "Configure these roots" from
        // Cancel here.
        await dialog.ShowAsync();
    }

    async Task<EvrivoEnvironmentKind> AskServerEnvironmentKindAsync(string installPath)
    {
        var combo = new ComboBox { ItemsSource = new[] { "SPT FIKA Server", "Raid Season Fika Server" }, SelectedIndex = 0, MinWidth = 280 };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Classify detected Fika Server install",
            PrimaryButtonText = "Configure Server Environment",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 10, Children =
            {
                new TextBlock{ Text=installPath, TextWrapping=TextWrapping.Wrap },
                combo,
                new TextBlock{ Text="Fika Server install detected", TextWrapping=TextWrapping.Wrap }
            }}
        };
        // Any result other than Primary, including Cancel, returns Main. RaidSeason is returned
        // only for Primary with the second entry (index 1) selected.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && combo.SelectedIndex == 1
            ? EvrivoEnvironmentKind.RaidSeason
            : EvrivoEnvironmentKind.Main;
    }

    async Task<EvrivoEnvironmentKind> AskClientEnvironmentKindAsync(string installPath)
    {
        var combo = new ComboBox { ItemsSource = new[] { "SPT FIKA", "Raid Season" }, SelectedIndex = 0, MinWidth = 280 };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Classify SPT/FIKA installation",
            PrimaryButtonText = "Use Installation",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = string.IsNullOrWhiteSpace(installPath)
                        ? "Choose the installation type. EVRIVO does not import every folder as SPT FIKA."
                        : installPath, TextWrapping = TextWrapping.Wrap },
                    combo,
                    new TextBlock { Text = "Raid Season is the standalone SPT 1.0 build (separate BepInEx and SPT install).", TextWrapping = TextWrapping.Wrap }
                }
            }
        };
        // Same mapping as the server prompt: Cancel or index 0 gives Main, and Primary with index
        // 1 gives RaidSeason.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && combo.SelectedIndex == 1
            ? EvrivoEnvironmentKind.RaidSeason
            : EvrivoEnvironmentKind.Main;
    }

    async Task<bool> ActivateEnvironmentAsync(EvrivoEnvironmentKind kind, bool showConfirmation = true,
        bool promptHeadlessVerification = true, bool internalBatchSwitch = false)
    {
        // Refuses to switch while any mod, SPT or server-runtime operation is busy. Batch client
        // updates and new installs block the switch too, unless the call comes from inside those
        // flows with internalBatchSwitch set.
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy ||
            ((_batchClientUpdateActive || _newInstallInProgress) && !internalBatchSwitch))
        {
            await ShowInfoAsync("Change Environment", "Finish the active mod/SPT/server runtime operation before switching environments.");
            return false;
        }
        if (IsManagedGameRunning())
        {
            await ShowInfoAsync("Change Environment", "Close the game before switching between SPT FIKA and Raid Season. EVRIVO will not launch or manage both game environments at the same time.");
            return false;
        }

        // Captured before any setup dialog, so the no-op shortcut below applies only to an install
        // that was already configured when the request came in.
        bool wasConfiguredBeforeClick = _environments.IsConfigured(kind);
        if (!wasConfiguredBeforeClick)
        {
            if (IsServerManager)
            {
                if (!await ConfigureEnvironmentSelectionAsync(kind, true,
                        kind == EvrivoEnvironmentKind.Main ? "Add SPT FIKA Server" : "Add Raid Season Server",
                        "Select the root folder for the " + EnvironmentService.DisplayName(kind) + " Fika server installation.",
                        false))
                    return false;
            }
            else
            {
                // RaidSeasonEnabled is saved before setup starts, so it stays on even if the user
                // then cancels the folder selection.
                if (kind == EvrivoEnvironmentKind.RaidSeason && _settings.Settings.RaidSeasonEnabled != true)
                {
                    _settings.Settings.RaidSeasonEnabled = true;
                    _settings.Save();
                }
                if (!await EnsureEnvironmentSetupAsync(kind,
                        kind == EvrivoEnvironmentKind.Main ? "Add SPT FIKA" : "Add Raid Season",
                        kind == EvrivoEnvironmentKind.Main
                            ? "Select the root folder for the SPT FIKA installation."
                            : "Select the root folder for the separate Raid Season SPT installation."))
                    return false;
            }
        }

        // If the requested kind is already active and AppPaths still points at its install and
        // database, only the UI is refreshed and nothing is re-activated.
        if (wasConfiguredBeforeClick && kind == _environments.ActiveKind && _environments.IsConfigured(kind) &&
            RuntimeEnvironmentBindingMatches(kind))
        {
            UpdateEnvironmentUi();
            return true;
        }

        // The watcher is prepared and the SPT timer stopped before Activate changes paths, so
        // neither acts on a half-switched install. If activation fails, the watcher is restored
        // for the current role.
        PrepareWatcherForRoleChange();
        _sptTimer.Stop();
        if (!_environments.Activate(kind, true))
        {
            RestoreWatcherForCurrentRole();
            await ShowErrorAsync("Change Environment", EnvironmentService.DisplayName(kind) + " is not configured as a valid SPT installation.");
            return false;
        }

        // Runs again after activation so the new environment's folders exist. The role is
        // re-detected, and the cached server runtime state is cleared so no state from the old
        // install carries over.
        AppPaths.Ensure();
        FikaInstallationRoleService.Detect(_environments.ActiveProfile);
        _lastServerRuntimeState = null;
        RestoreWatcherForCurrentRole();
        SetServerPage(false);
        // The database tree and rule list belong to the previous install; the tree is rebuilt
        // below only when AppPaths is in server mode.
        DbTree.RootNodes.Clear();
        _dbRuleItems.Clear();
        ConfigureModeUi();
        UpdateEnvironmentUi();
        if (IsClientManager && !internalBatchSwitch)
            await RefreshActiveLauncherRoutingAsync(true);
        // If the integrated launcher cannot rebind, the error is shown but the switch is not
        // undone and still counts as successful.
        if (_launcherWindow is not null && !internalBatchSwitch)
        {
            try
            {
                await _launcherWindow.RebindToActiveEnvironmentAsync(false);
            }
            catch (Exception ex)
            {
                await ShowErrorAsync("SPT Launcher", "The environment changed, but the integrated launcher could not reload the new environment: " + ex.Message);
            }
        }

        AppendLog("Active environment changed to " + _environments.ActiveDisplayName + ".");
        AppendLog(_modSync.ModeMessage);
        if (IsServerManager && promptHeadlessVerification && FikaInstallationRoleService.Current.HeadlessDetected && !AppPaths.IsServerMode)
            await ConfigureFikaServerRoleAsync();
        // Returns true because the switch itself succeeded, even though actions stay disabled
        // until the server role is verified.
        if (IsServerManager && !AppPaths.IsServerMode)
        {
            DisableEnvironmentActions("Verify the Fika headless profile before running server updates.");
            return true;
        }

        await RefreshSptAsync();
        if (AppPaths.IsServerMode)
            await InitializeDbTreeAsync();
        if (IsServerManager)
            await RefreshServerRuntimeStateAsync(true);
        UpdateActionAvailability();
        // Only the status text depends on showConfirmation; every other refresh runs regardless.
        if (showConfirmation)
            ModStatusText.Text = "Active target: " + _environments.ActiveDisplayName + ".";
        return true;
    }

    /// <summary>
    /// Checks that the static AppPaths state really describes this kind. The environment id must
    /// match ignoring case, the install path must be the same, and the database root must match
    /// ignoring trailing '/'. For example, "db/" and "db" count as equal, and a null
    /// ActiveDatabaseRoot is compared as an empty string.
    /// </summary>
    bool RuntimeEnvironmentBindingMatches(EvrivoEnvironmentKind kind)
    {
        if (!_environments.IsConfigured(kind))
            return false;
        EnvironmentProfileSettings profile = _environments.Profile(kind);
        if (!string.Equals(AppPaths.ActiveEnvironmentId, EnvironmentService.Id(kind), StringComparison.OrdinalIgnoreCase))
            return false;
        if (!SptInstallationValidator.SamePath(AppPaths.InstallRoot, profile.InstallPath))
            return false;
        string databaseRoot = EnvironmentService.DatabaseRoot(kind).TrimEnd('/');
        return string.Equals((AppPaths.ActiveDatabaseRoot ?? string.Empty).TrimEnd('/'), databaseRoot, StringComparison.OrdinalIgnoreCase);
    }
}
