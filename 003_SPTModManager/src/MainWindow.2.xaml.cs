using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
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
    readonly ObservableCollection<string> _dbRuleItems = new();
    readonly List<TreeViewNode> _dbBrowserSelections = new();
    List<HelpTourStep> _helpSteps = new();
    int _helpLastBroughtIntoViewIndex = -1;

    /// <summary>
    /// The comparison is ordinal and ignores case. When ManagerMode is empty or unknown, both this
    /// and IsClientManager are false, which is the state EnsureEnvironmentConfigurationAsync
    /// resolves.
    /// </summary>
    bool IsServerManager => string.Equals(_settings.Settings.ManagerMode, "server", StringComparison.OrdinalIgnoreCase);

    bool IsClientManager => string.Equals(_settings.Settings.ManagerMode, "client", StringComparison.OrdinalIgnoreCase);

    public MainWindow()
    {
        // Paths must exist before settings load, and settings must load before any service that
        // takes _settings is constructed.
        AppPaths.Ensure();
        _settings.Load();
        _sptUpdate = new SptUpdateService(_settings);
        _environments = new EnvironmentService(_settings);
        _environments.Initialize();

        MigrateGlobalMinimizePreference();

        // The role is detected before the XAML is built, so mode-dependent UI configured later in
        // the constructor reads a current role.
        FikaInstallationRoleService.Detect(_environments.ActiveProfile);
        InitializeComponent();
        DbRuleList.ItemsSource = _dbRuleItems;

        _hwnd = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));
        // An icon failure is ignored so the window still opens.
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
        Root.RequestedTheme = _settings.Settings.Theme == "light" ? ElementTheme.Light : ElementTheme.Dark;
        ApplyProgressColor();
        LoadSettingsUi();

        // AppendLog queues lines into a ConcurrentQueue that any thread may fill. This timer
        // drains the queue onto the UI every 200 ms.
        _activityUiTimer = DispatcherQueue.CreateTimer();
        _activityUiTimer.Interval = TimeSpan.FromMilliseconds(200);
        _activityUiTimer.Tick += (_, _) => FlushActivityUi();
        _activityUiTimer.Start();

        _watcher = new ModWatcherService(_settings, AppendLog);
        _watcher.InitializeSession();
        _modSync = new ModSyncService(_settings, _watcher);
        BindModSync();
        BindSptUpdate();
        _newInstall.Log += AppendLog;
        _tray = new TrayService(DispatcherQueue);
        _tray.ShowRequested += RestoreFromTray;
        _tray.CheckUpdatesRequested += () => _ = CheckForUpdatesAsync(true);
        _tray.VerifyRequested += () => StartModSync(true);
        _tray.ExitRequested += ExitApplication;

        // This timer is created but not started in the constructor. On each minute it skips the
        // tick while an update is busy. Server mode runs the auto-update on the thread pool; a
        // client refreshes SPT status instead.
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
        // 33 ms gives about 1000 / 33 ≈ 30 ticks per second.
        _environmentPulseTimer.Interval = TimeSpan.FromMilliseconds(33); // ~30 FPS
        _environmentPulseTimer.Tick += (_, _) => UpdateEnvironmentSnake();
        _environmentPulseTimer.Start();

        Activated += MainWindow_Activated;

        // Started only in MainRoot_Loaded, after the runtime status host exists for a server
        // manager.
        _serverStatusTimer = DispatcherQueue.CreateTimer();
        _serverStatusTimer.Interval = TimeSpan.FromSeconds(2);
        _serverStatusTimer.Tick += async (_, _) =>
        {
            if (IsServerManager)
                await RefreshServerRuntimeStateAsync();
            await RefreshEnvironmentRuntimeCardsAsync();
        };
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
        if (_settings.Settings.ModFileWatcherEnabled)
            _watcher.Start();

        AppendLog("Mod Updater (EVRIVO) started.");
        AppendLog("🔒 Secure connection: Windows certificate store");
        AppendLog(_modSync.ModeMessage);

        Root.Loaded += MainRoot_Loaded;
    }

    async void MainRoot_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler unsubscribes itself so startup runs once even if Root is loaded again.
        Root.Loaded -= MainRoot_Loaded;
        _ = CleanupRollbackArtifactsAfterSuccessfulStartupAsync();

        // A short delay after Loaded before the first ContentDialog is shown.
        await Task.Delay(150);
        try
        {
            await MaybeShowWhatsNewAsync();
            // Set only when the notes were shown without throwing.
            _whatsNewShown = true;
        }
        catch (Exception ex)
        {
            AppLog.Write("Failed to show startup release notes: " + ex);
        }

        // Exceptions are logged and not rethrown. An exception escaping this async void handler
        // would be raised on the UI context and end the process.
        try
        {
            await EnsureEnvironmentConfigurationAsync();
            await InitializeSessionFikaPortCacheAsync();
            if (IsServerManager)
            {
                _runtimeStatusHost = new RuntimeStatusHost(_settings, AppendLog);
                _runtimeStatusHost.Start();
            }
            _serverStatusTimer.Start();
            if (_environments.IsConfigured(_environments.ActiveKind))
            {
                FikaInstallationRoleService.Detect(_environments.ActiveProfile);
                ConfigureModeUi();
                UpdateEnvironmentUi();
                await RefreshEnvironmentRuntimeCardsAsync(true);
                if (IsClientManager)
                {
                    await EnsureAllConfiguredFikaCoresAsync();
                    await EnsureAllConfiguredProfileBridgesAsync(true);
                    await RefreshActiveLauncherRoutingAsync(true);
                }
                if (IsServerManager && FikaInstallationRoleService.Current.HeadlessDetected && !AppPaths.IsServerMode)
                    await EnsureFikaRoleVerifiedAsync();
                // A server manager outside server mode keeps its actions disabled until the
                // headless profile is verified. StartupAsync is skipped in that case.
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
    /// Only a server manager initializes the port cache. The same folder configured for both
    /// environments is initialized once, because paths are compared without case. The work runs off
    /// the UI thread; AppendLog can be called there because it only enqueues.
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
    /// When no manager mode is stored, the mode is inferred here. A headless indicator in any
    /// configured install wins over client mode. With nothing configured, the folder that contains
    /// the manager is checked before the first-run chooser is offered.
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
                if (hasMain && !hasRaidSeason)
                {
                    // Only a lone Main install is asked to classify. Choosing Raid Season moves
                    // its configuration. If the move fails, the error is shown but the manager
                    // still becomes a server below.
                    var classification = await AskServerEnvironmentKindAsync(_settings.Settings.MainEnvironment.InstallPath);
                    if (classification == EvrivoEnvironmentKind.RaidSeason &&
                        !_environments.TryReassignConfiguredEnvironment(EvrivoEnvironmentKind.Main,
                            EvrivoEnvironmentKind.RaidSeason, out string reassignmentError))
                        await ShowErrorAsync("Fika Server Classification", reassignmentError);
                }
                _settings.Settings.ManagerMode = "server";
                // Derived after any reassignment, so the flag follows where the server install
                // actually ended up.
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
                // The containing folder is considered only when it is a valid SPT root that also
                // carries a headless indicator.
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
                        _environments.Activate(classification, false);
                        _settings.Save();
                    }
                    else
                    {
                        await ShowErrorAsync("Fika Server Setup", configurationError);
                    }
                }
                else if (!await ConfigureFirstInstallationAsync())
                {
                    // A cancelled first run skips the mode-specific checks entirely.
                    return;
                }
            }
        }

        // Any mode that is not server, including one still unset after a cancelled inference, is
        // handled as a client.
        if (IsServerManager)
            await EnsureServerEnvironmentConfigurationAsync();
        else
            await EnsureClientEnvironmentConfigurationAsync();
    }

    // A manager instance has one role. If the previous server setting somehow
    // disappears, derive the new configuration from the selected install rather
    // than showing the shared client setup before that instance is configured.
    async Task<bool> ConfigureFirstInstallationAsync()
    {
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
        // Cancel returns before any setting is written.
        if (choice == ContentDialogResult.None)
            return false;
        // The buttons inside the panel do not close the dialog. They only tag themselves, so a
        // later Primary press reads which ones were clicked. Server and create both lead to server
        // mode, and with neither clicked the choice is client.
        bool serverMode = server.Tag is "server";
        bool createMode = create.Tag is "create";
        if (serverMode || createMode)
        {
            _settings.Settings.ManagerMode = "server";
            _settings.Settings.RaidSeasonEnabled = false;
            _settings.Settings.ActiveEnvironment = "main";
        }
        else
        {
            var kind = await AskClientEnvironmentKindAsync(string.Empty);
            _settings.Settings.ManagerMode = "client";
            _settings.Settings.ActiveEnvironment = EnvironmentService.Id(kind);
            if (kind == EvrivoEnvironmentKind.RaidSeason)
                _settings.Settings.RaidSeasonEnabled = true;
        }
        // Mode and active environment are saved before configuration is attempted, so a later
        // cancellation leaves this choice persisted but unconfigured.
        _settings.Save();

        bool configured = createMode
            ? await CreateNewInstallationAsync()
            : await ConfigureExistingFirstInstallationAsync();
        // Success also requires the now-active environment to be configured, not just a true
        // result from the chosen flow.
        return configured && _environments.IsConfigured(_environments.ActiveKind);
    }

    // The returned bool means a complete client/server setup exists and the
    // first startup sequence may continue. It deliberately does not mean an
    // install/re-point applied: internal new-install, component settings, picker,
    // and detection-failure cancellation all return false without mutating EVRIVO
    // identity, allowing the pending brand-new server to remain unconfigured.
    async Task<bool> CreateNewInstallationAsync(NewInstallSelection? forcedSelection = null)
    {
        NewInstallSelection options;
        NewInstallPreflightResult preflight;
        if (forcedSelection is { } supplied)
        {
            // The explicit Configure-wizard entries modify the selector rather
            // than bypassing it. A Configure selection is therefore accepted even
            // while BepInEx is running; the general workflow blocker then directs
            // it to the existing audited change-component path. BepInEx remains
            // mandatory and no package choice is retained as defined state.
            options = supplied;
            // An explicit selection still goes through preflight. Anything other than Ready shows
            // the message and returns false with no changes made.
            preflight = NewInstallPreflight.Evaluate(options, AppPaths.IsBepInExRunning());
            if (preflight.State != NewInstallPreflightState.Ready)
            {
                await ShowInfoAsync("Create New Installation", preflight.Message);
                return false;
            }
        }
        else
        {
            // First-/app-level bootstrap. The shared preflight service owns the
            // strict prerequisite order: BepInEx first, then the existing safe
            // mod-sync workflow. Server-only callers must force an SPT Server
            // identity; its Main Menu suffix is the only place those component
            // labels are exposed in this front end.
            var init = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "New Installation", CloseButtonText = "Cancel", PrimaryButtonText = "Configure" };
            var status = new InfoBar { IsOpen = true, IsClosable = false, IsIconVisible = true, Severity = InfoBarSeverity.Informational, Title = "Evaluating prerequisites" };
            var startWithWindows = CreateColourTickCheckBox("Start with Windows ✅");
            startWithWindows.IsChecked = false;
            var runInTray = CreateColourTickCheckBox("Run in System Tray ✅");
            runInTray.IsChecked = true;
            var runServer = CreateColourTickCheckBox("Run Fika Server (SPT_Server) ✅");
            runServer.IsChecked = true;
            var buildTarkov = CreateColourTickCheckBox("Build Tarkov Profile Editor ✅");
            buildTarkov.IsChecked = false;
            var raidSeason = CreateColourTickCheckBox("Build Raid Season SPT Profile (Tarkov 1.0) ✅");
            raidSeason.IsChecked = false;
            var standaloneSeason = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            var seasonInstall = new Button { Content = "Install 1.0 SPT", MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
            var seasonLocation = new Button { Content = "Update Location", MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
            standaloneSeason.Children.Add(new TextBlock { Text = "Standalone 1.0 SPT profile installation or location update", FontWeight = FontWeights.SemiBold });
            standaloneSeason.Children.Add(new TextBlock { Text = "Uses the selected Profile 3 destination; selector state is unchanged", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
            standaloneSeason.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { seasonInstall, seasonLocation } });
            // Index 0 and index 1 lock dependent boxes in the click handlers below. While either
            // flag is set, Start with Windows cannot be unticked. Flag 0 also keeps the tray
            // option on, and flag 1 keeps the server option on.
            var installMeta = new bool[2]; // Updater, integration
            var layout = new StackPanel { Spacing = 8 };
            var queueNote = new TextBlock { Text = "Choose any combination; EVRIVO installs only the selected queue. Main Menu shows the selected items.", TextWrapping = TextWrapping.Wrap };
            layout.Children.Add(status);
            layout.Children.Add(queueNote);
            layout.Children.Add(startWithWindows);
            layout.Children.Add(runInTray);
            layout.Children.Add(runServer);
            layout.Children.Add(buildTarkov);
            layout.Children.Add(raidSeason);
            layout.Children.Add(new TextBlock { Text = "Standalone", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            layout.Children.Add(standaloneSeason);

            void RefreshInit()
            {
                options = NewInstallSelection.Create(startWithWindows.IsChecked == true, runInTray.IsChecked == true,
                    runServer.IsChecked == true, buildTarkov.IsChecked == true, raidSeason.IsChecked == true);
                preflight = NewInstallPreflight.Evaluate(options, AppPaths.IsBepInExRunning());
                status.Title = preflight.State == NewInstallPreflightState.Ready ? "Prerequisites resolved" : "Workflow blocked";
                status.Message = preflight.Message + (preflight.Summary.Length == 0 ? string.Empty : " Selected: " + string.Join(", ", preflight.Summary) + ".");
                status.Severity = preflight.State switch
                {
                    NewInstallPreflightState.Ready => InfoBarSeverity.Success,
                    NewInstallPreflightState.InvalidSelection or NewInstallPreflightState.BlockedByRunningBepInEx => InfoBarSeverity.Warning,
                    _ => InfoBarSeverity.Informational
                };
                // Configure stays enabled when the selection can be applied, or when the only
                // blocker is a BepInEx process that is still running. That second case is
                // re-checked live rather than taken from the preflight result.
                init.IsPrimaryButtonEnabled = preflight.CanApply || (preflight.BlockedByRunningBepInEx && AppPaths.IsBepInExRunning());
                // Both standalone season actions are disabled while BepInEx, the game or the
                // launcher is running, because each one writes into the season folder.
                foreach (Button button in new[] { seasonInstall, seasonLocation })
                    button.IsEnabled = !AppPaths.IsBepInExRunning() && !AppPaths.IsGameRunning() && !AppPaths.IsLauncherRunning();
            }

            void WireSeason(Button button, bool updateLocation)
            {
                button.Click += async (_, _) =>
                {
                    // The season root is re-derived from the currently selected install root on
                    // every click, so a changed selection takes effect without rebuilding the
                    // dialog.
                    string seasonRoot = FirstInstallSeasonCoordinator.SeasonDirectory(NewInstallation.SelectedInstallRoot());
                    StorageFolder? choice = null;
                    if (updateLocation)
                    {
                        var folder = new FolderPicker();
                        foreach (var extension in new[] { "*", ".exe", ".png", ".ico", ".txt" }) folder.FileTypeFilter.Add(extension);
                        InitializeWithWindow.Initialize(folder, _hwnd);
                        choice = await folder.PickSingleFolderAsync();
                        if (choice is null) return;
                        // The Raid Season database must be prepared before the preview. On
                        // failure, the warning is shown and nothing is written.
                        if (!EnvironmentService.TryPrepareRuntimeDatabase(EvrivoEnvironmentKind.RaidSeason,
                                out string locationWarning))
                        {
                            ModStatusText.Text = locationWarning;
                            return;
                        }
                        var change = LocationUpdateService.PreviewChange(seasonRoot, choice.Path);
                        var confirm = new ContentDialog
                        {
                            XamlRoot = Content.XamlRoot,
                            Title = "Update Raid Season Location",
                            Content = "Write new/changed config.json values in the Profile 3 SPT folder whose SPT server owns this selected folder?\n\nProduction target: " + StripManifestKeyPrefix(change.CurrentValue) + "\n\nThis does not change EVRIVO’s active-environment selector. EVRIVO does not open a browser or change Fika server.jsonc.",
                            PrimaryButtonText = "Update",
                            CloseButtonText = "Cancel"
                        };
                        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
                    }
                    else
                    {
                        var warning = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Install 1.0 SPT", Content = "This one-time action installs SPT " + FirstInstallSeasonPackage.ExpectedSptVersion + " only into the selected Profile 3 SPT folder, adds its required NextConfig patches, and writes Raid Season manager-management/integration metadata. The active production selector and FIKA Server settings are unchanged.", PrimaryButtonText = "Install", CloseButtonText = "Cancel" };
                        if (await warning.ShowAsync() != ContentDialogResult.Primary) return;
                    }
                    // The watcher is stopped before any file writes so the install or update is
                    // not reported as user mod changes.
                    PrepareWatcherForRoleChange(); _watcher.Stop();
                    var progress = new ContentDialog { XamlRoot = Content.XamlRoot, Title = updateLocation ? "Update Location" : "Install 1.0 SPT", CloseButtonText = "Running" };
                    var bar = new ProgressBar { Minimum = 0, Maximum = 100 };
                    progress.Content = bar;
                    Progress<SeasonHashGeneratorService.Progress> progressReporter = new(info =>
                    {
                        // If replacing the dialog content with text throws, only the bar value is
                        // updated and progress still advances.
                        try { bar.IsIndeterminate = false; bar.Value = info.Percent; progress.Content = $"Hashing {info.FilesProcessed:N0}/{info.TotalFiles:N0} files — {info.MegabytesPerSecond:N1} MB/s {info.EstimatedTimeRemaining.TotalMinutes:0} min"; }
                        catch { bar.Value = info.Percent; }
                    });
                    var operation = updateLocation
                        ? LocationUpdateService.UpdateAsync(seasonRoot, EnvironmentService.DatabaseRoot(EvrivoEnvironmentKind.RaidSeason), choice!.Path, AppPaths.HashCache, progressReporter)
                        : Task.Run(() => new LocationUpdateResult(FirstInstallSeasonCoordinator.InstallPackage(NewInstallation.SelectedInstallRoot(), seasonRoot).TotalPatches, string.Empty, string.Empty, Array.Empty<string>()));
                    // The progress dialog is not awaited so the operation can run beneath it. Hide
                    // in the finally block always closes it, even when the operation fails.
                    _ = progress.ShowAsync(); string? completionMessage = null; string? error = null;
                    // A registration failure does not fail the install. It adds a "waiting" note,
                    // and that note blocks verification further down.
                    try { var result = await operation; bool registered = EnvironmentService.RegisterOptionalManagedFollower(EvrivoEnvironmentKind.RaidSeason, seasonRoot); completionMessage = result.Message + (registered ? string.Empty : " Raid Season was installed; EVRIVO management registration is waiting and can be repaired without reinstalling SPT."); }
                    catch (Exception exception) { error = exception.Message; }
                    finally
                    {
                        progress.Hide();
                        // Status text follows a precedence order: a running game or launcher
                        // first, then BepInEx (install only), then an error, then the completion
                        // message.
                        if (AppPaths.IsGameRunning() || AppPaths.IsLauncherRunning())
                            ModStatusText.Text = updateLocation
                                ? "Profile 3 location changes deferred while the game or launcher is running."
                                : "Profile 3 installation deferred while the game or launcher is running.";
                        else if (!updateLocation && AppPaths.IsBepInExRunning())
                            ModStatusText.Text = "Profile 3 installation deferred while BepInEx is running.";
                        else if (error != null)
                            ModStatusText.Text = (updateLocation ? "Profile 3 update failed" : "Profile 3 installation failed") + ": " + error;
                        else if (completionMessage != null)
                            ModStatusText.Text = completionMessage;
                        // Deferral is also LocationUpdate/Init success because no write
                        // occurred. It must therefore leave verification pending; a
                        // successful real update/install remains the completion gate.
                        if (error is null && completionMessage?.Contains("deferred") != true && completionMessage?.Contains("waiting") != true)
                            FirstInstallSeasonCoordinator.TryMarkVerified(seasonRoot);
                        // A retry is queued only while one of the blocking processes is still
                        // running. The label chooses between location update, BepInEx repair and a
                        // plain install.
                        if (AppPaths.IsGameRunning() || AppPaths.IsLauncherRunning() ||
                            (!updateLocation && AppPaths.IsBepInExRunning()))
                            FirstInstallSeasonCoordinator.QueueRetry(updateLocation ? "Update Location" : (completionMessage?.Contains("BepInEx", StringComparison.OrdinalIgnoreCase) == true ? "BepInEx component repair/recovery" : "1.0 SPT install"));
                        ConfigureModeUi(); UpdateEnvironmentUi();
                        // A client with an enabled and configured Raid Season switches to it after
                        // a successful run. Every other outcome only refreshes the SPT state.
                        if (error == null && IsClientManager && _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason) && _settings.Settings.RaidSeasonEnabled == true) await ActivateEnvironmentAsync(EvrivoEnvironmentKind.RaidSeason);
                        else await RefreshSptAsync();
                    }
                };
            }

            WireSeason(seasonInstall, false); WireSeason(seasonLocation, true);
            startWithWindows.Click += (_, _) => { if (installMeta[0] || installMeta[1]) startWithWindows.IsChecked = true; RefreshInit(); };
            runInTray.Click += (_, _) => { if (installMeta[0] && runInTray.IsChecked != true) runInTray.IsChecked = true; RefreshInit(); };
            runServer.Click += (_, _) => { if (installMeta[1]) runServer.IsChecked = true; RefreshInit(); };
            buildTarkov.Click += (_, _) => RefreshInit();
            raidSeason.Click += (_, _) => RefreshInit();
            // RefreshInit runs once before the dialog opens, so options and preflight hold values
            // on every path that reaches the code below.
            RefreshInit();
            init.Content = layout;
            if (await init.ShowAsync() != ContentDialogResult.Primary) { AppLog.Write("[New Install] Initialization configuration was cancelled."); return false; }
        }

        var queueStatus = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Initialization Status",
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Save"
        };
        var dialogContent = new StackPanel { Spacing = 8 };
        dialogContent.Children.Add(new TextBlock
        {
            Text = "Prerequisite: HIGHLY RECOMMENDED. Install or update BepInEx. Selected Server and Raid Season dependencies are included.\n\nRequired: Sync mods.",
            TextWrapping = TextWrapping.Wrap
        });
        var bepInExMark = new TextBlock
        {
            Style = (Style)Application.Current.Resources["DialogQueueMarkStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EvrivoDialogNullBrush"]
        };
        var bepInExText = new TextBlock { Text = "[ 📦 ]  Install or update BepInEx (highly recommended)", TextWrapping = TextWrapping.Wrap };
        var bepInExRow = new Grid { ColumnSpacing = 9 };
        bepInExRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bepInExRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bepInExRow.Children.Add(bepInExMark);
        Grid.SetColumn(bepInExText, 1);
        bepInExRow.Children.Add(bepInExText);
        dialogContent.Children.Add(bepInExRow);
        var syncMark = new TextBlock
        {
            Style = (Style)Application.Current.Resources["DialogQueueMarkStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EvrivoDialogNullBrush"]
        };
        var syncText = new TextBlock { Text = "[ 📦 ]  Sync all mods — Automatic", TextWrapping = TextWrapping.Wrap };
        var syncRow = new Grid { ColumnSpacing = 9 };
        syncRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        syncRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        syncRow.Children.Add(syncMark);
        Grid.SetColumn(syncText, 1);
        syncRow.Children.Add(syncText);
        dialogContent.Children.Add(syncRow);
        dialogContent.Children.Add(new TextBlock
        {
            Text = "The queue is empty in the new directory. BepInEx is required first. When ready, Save runs BepInEx and Sync Mods automatically: Save → applying updates → applied.",
            TextWrapping = TextWrapping.Wrap
        });
        queueStatus.Content = new ScrollViewer { Content = dialogContent };

        // When not working, the BepInEx mark shows a tick whether or not it is complete, because
        // Save adds BepInEx when it is missing. The sync mark shows a cross until sync completes.
        static void SetInitializationQueueMarks(TextBlock bepInExMark, TextBlock syncMark, bool bepInExComplete, bool syncComplete, bool working)
        {
            bool saveAddsBepInEx = !bepInExComplete;
            bepInExMark.Text = bepInExComplete ? "[ ✔️ ]" : working ? "[ .. ]" : saveAddsBepInEx ? "[ ✔️ ]" : "[ ❌ ]";
            syncMark.Text = syncComplete ? "[ ✔️ ]" : working ? "[ .. ]" : "[ ❌ ]";
            bepInExMark.Foreground = (Microsoft.UI.Xaml.Media.Brush)(bepInExComplete || working || saveAddsBepInEx
                ? Application.Current.Resources["EvrivoDialogCheckBrush"]
                : Application.Current.Resources["EvrivoDialogNullBrush"]);
            syncMark.Foreground = (Microsoft.UI.Xaml.Media.Brush)(syncComplete || working
                ? Application.Current.Resources["EvrivoDialogCheckBrush"]
                : Application.Current.Resources["EvrivoDialogNullBrush"]);
        }

        void CompleteInitializationStep(int step)
        {
            // Step 0 is BepInEx and is reported as "1 of 2". Any other step is reported as "2 of
            // 2".
            int current = step == 0 ? 1 : 2;
            var complete = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EvrivoDialogCheckBrush"];
            var working = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EvrivoDialogWorkBrush"];
            if (step == 0)
            {
                bepInExMark.Text = "[ ✔️ ]";
                bepInExMark.Foreground = complete;
                syncMark.Text = "[ .. ]";
                syncMark.Foreground = working;
            }
            else
            {
                syncMark.Text = "[ ✔️ ]";
                syncMark.Foreground = complete;
            }

            // Clearing PrimaryButtonText removes the Save button. The re-shown dialog then offers
            // only OK, so a finished step cannot be submitted twice.
            queueStatus.PrimaryButtonText = null;
            queueStatus.IsPrimaryButtonEnabled = false;
            queueStatus.CloseButtonText = "OK";
            queueStatus.Title = "Initialization " + current + " of 2";
        }

        void SpinTenWhenComplete(int step)
        {
            FunqVisualEffectsService.SpinTenWhenComplete(queueStatus,
                (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EvrivoDialogCheckBrush"],
                () => CompleteInitializationStep(step));
        }

        async Task<bool> ShowInitializationDialogAsync()
        {
            // Save is intentionally the gate. Cancel commits nothing, and Save also
            // commits no child selection until every required child succeeds.
            return await queueStatus.ShowAsync() == ContentDialogResult.Primary;
        }

        ClientActionResult syncResult = ClientActionResult.Skipped("Sync mods to new directory");
        // BepInEx is part of the queue only when a new-install root has been selected. Without
        // one, only the sync row applies.
        bool includeBepInEx = NewInstallation.SelectedInstallRoot() != null;
        var bepInExComponent = ComponentRepairRegistry.Get(ClientActionKind.BepInEx);
        // If the registry entry for BepInEx cannot execute, stop before the initialization dialog
        // opens, so nothing is installed and no settings change.
        if (includeBepInEx && !bepInExComponent.Executable)
        {
            ClientActionResult unavailable = new(ClientActionKind.BepInEx, ClientActionResultStatus.NotApplicable,
                "BepInEx repair/present-installation workflow is not wired in this build.", false, true);
            var message = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "New Installation",
                Content = NewInstallation.Summarize(NewInstallation.Banner("BepInEx Not found", new[] { unavailable })),
                CloseButtonText = "OK"
            };
            await message.ShowAsync();
            return false;
        }

        if (!await ShowInitializationDialogAsync()) return false;

        ClientActionResult bepResult = ClientActionResult.Skipped("BepInEx");
        // The dialog is closed at this point. These changes shape it for the failure re-show,
        // where only Cancel is offered.
        queueStatus.IsPrimaryButtonEnabled = false;
        queueStatus.CloseButtonText = null;

        string activatedInstallRoot = SptInstallationValidator.Normalize(AppPaths.InstallRoot);
        // This is captured before BepInEx runs, so later changes to the install root or mode do
        // not alter which return branch is taken.
        bool activatedInProgressNewServerEnv = IsEnvironmentInProgress(activatedInstallRoot) && IsServerManager;

        if (includeBepInEx)
        {
            queueStatus.Title = "Initialization 1 of 2 — running";
            SetInitializationQueueMarks(bepInExMark, syncMark, false, false, true);
            // HighRiskAsync is assumed non-null because the Executable check above passed. It runs
            // without a cancellation token.
            bepResult = await bepInExComponent.HighRiskAsync!(default);
            // A BepInEx step that was not applied ends the method with false before sync, so the
            // identity saved earlier stays in its pending state.
            if (!bepResult.Applied)
            {
                SetInitializationQueueMarks(bepInExMark, syncMark, false, false, false);
                queueStatus.Title = "Initialization 1 of 2 — BepInEx did not complete";
                queueStatus.Content = new ScrollViewer
                {
                    Content = new TextBlock { Text = NewInstallation.Summarize(bepResult) },
                    Padding = new Thickness(0, 0, 12, 0)
                };
                queueStatus.PrimaryButtonText = null;
                queueStatus.IsPrimaryButtonEnabled = false;
                queueStatus.CloseButtonText = "Cancel";
                await queueStatus.ShowAsync();
                return false;
            }

            SetInitializationQueueMarks(bepInExMark, syncMark, true, false, false);
            queueStatus.Title = "Initialization 1 of 2 — complete";
            SpinTenWhenComplete(0);
            // This short pause lets the completion spin begin before the dialog is shown again for
            // step 2.
            await Task.Delay(200);
        }

        queueStatus.Title = includeBepInEx ? "Initialization 2 of 2" : "Initialization 1 of 2";
        SetInitializationQueueMarks(bepInExMark, syncMark, true, false, false);
        await queueStatus.ShowAsync();
        // Three outcomes decide the return value. A verified sync with an explicit false intent
        // succeeds on its own. Otherwise, an in-progress new server environment or a client
        // manager depends on the Raid Season prompt. Any other case needs Main to be configured
        // while the mode is still "server".
        return (syncResult.Verified && preflight.Intent.HasValue && !preflight.Intent.Value)
               || (activatedInProgressNewServerEnv || IsClientManager
                   ? await PromptAndRunFirstInstallRaidSeasonAsync()
                   : _environments.IsConfigured(EvrivoEnvironmentKind.Main) && _settings.Settings.ManagerMode == "server");
    }

    async Task ShowNewInstallBootstrapInstructionsAsync(string message,
        IReadOnlyList<(EvrivoEnvironmentKind kind, string path)> targets)
    {
        var destinations = new StackPanel { Spacing = 6 };
        foreach (var target in targets)
        {
            bool configured = _environments.IsConfigured(target.kind);
            destinations.Children.Add(new TextBlock
            {
                Text = $"{AppPaths.EnvironmentLabel(target.kind)} EVRIVO scope — {target.path}" +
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
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The loop repeats until a target passes validation and the queue dialog returns Primary. The
    /// result of the target dialog itself is not read.
    /// </summary>
    async Task<NewInstallSelection?> PromptNewInstallSelectionAsync()
    {
        var intent = new SplitButton { Content = "Main / SPT FIKA", MinWidth = 210, VerticalAlignment = VerticalAlignment.Center };
        var options = new MenuFlyout();
        var mainOption = new MenuFlyoutItem { Text = "Main / SPT FIKA" };
        var raidSeasonOption = new MenuFlyoutItem { Text = "Raid Season" };
        options.Items.Add(mainOption);
        options.Items.Add(raidSeasonOption);
        mainOption.Click += (_, _) => intent.Content = "Main / SPT FIKA";
        raidSeasonOption.Click += (_, _) => intent.Content = "Raid Season";
        intent.Flyout = options;

        var serverPrereq = CreateColourTickCheckBox("Run Fika Server (SPT_Server)-prerequisite");
        serverPrereq.IsChecked = true;
        serverPrereq.IsEnabled = false;
        var activeLabel = new TextBlock
        {
            Text = "← Installation target",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        var targetRow = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        var targetButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        targetButtons.Children.Add(intent);
        targetButtons.Children.Add(activeLabel);
        targetRow.Children.Add(targetButtons);
        targetRow.Children.Add(serverPrereq);

        var selectButton = new Button { Content = "Select Folder" };
        var detectMain = new Button { Content = "Detect as Main" };
        var location = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var browser = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        browser.Children.Add(selectButton);
        browser.Children.Add(detectMain);
        browser.Children.Add(location);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "New Installation — choose target",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { targetRow, browser }
            }
        };
        var queueReady = CreateColourTickCheckBox("BepInEx and mods readied/queued");
        queueReady.IsEnabled = false;
        var queueStatus = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "New Installation → SPT FIKA bootstrap Server prerequisite",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "BepInEx and mods queued status.", TextWrapping = TextWrapping.Wrap },
                    queueReady
                }
            },
            CloseButtonText = "Queue status",
            PrimaryButtonText = "Yes, start configuration!"
        };
        var contentsLayout = (StackPanel)dialog.Content;
        contentsLayout.Children.Add(queueReady);
        UpdateBepInExQueueState();

        void UpdateBepInExQueueState()
        {
            bool required = NewInstallation.SelectedInstallRoot() != null;
            queueReady.IsChecked = !required;
        }

        void UpdateTargetState(bool onlyLocationChanged = false)
        {
            // Clearing the location always revokes queue readiness.
            if (location.Text.Length == 0)
                queueReady.IsChecked = false;
            if (!onlyLocationChanged)
                UpdateBepInExQueueState();
        }

        selectButton.Click += async (_, _) =>
        {
            var folder = new FolderPicker();
            folder.FileTypeFilter.Add("*");
            InitializeWithWindow.Initialize(folder, _hwnd);
            var choice = await folder.PickSingleFolderAsync();
            if (choice is null)
                return;
            location.Text = SptInstallationValidator.Normalize(choice.Path);
            UpdateTargetState();
        };
        detectMain.Click += (_, _) =>
        {
            location.Text = SptInstallationValidator.Normalize(AppPaths.BaseDirectory);
            UpdateTargetState();
        };
        // The queue dialog can close only through its Primary button. Every other close request is
        // cancelled.
        queueStatus.Closing += (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
                args.Cancel = true;
        };

        while (true)
        {
            await dialog.ShowAsync();
            if (location.Text.Length == 0)
            {
                await ShowInfoAsync("Installation Target", "Select the clear target folder first.");
                continue;
            }

            // The intent is parsed from the split button's visible text, so the menu items must
            // set exactly these strings.
            var selectedKind = ParseNewInstallIntent(intent.Content as string);
            string validationMessage;
            // The manager's own runtime folder is rejected before the environment checks. A null
            // message from CanSelectEnvironment means the target is acceptable.
            if (AppPaths.IsManagerRuntimeDirectory(location.Text))
                validationMessage = SptInstallationValidator.ManagerOwnedRuntimeMessage();
            else
                _environments.CanSelectEnvironment(selectedKind, location.Text, out validationMessage);
            if (validationMessage is not null)
            {
                await ShowInfoAsync("Installation Target", validationMessage);
                continue;
            }

            // UI actions stop at queue readiness (hard gate).
            queueReady.IsChecked = NewInstallation.SelectedInstallRoot() != null;

            var submitted = await queueStatus.ShowAsync();
            if (submitted == ContentDialogResult.Primary)
                return new NewInstallSelection(location.Text, ParseNewInstallIntent(intent.Content as string), true);

            // Intent and location were recorded on Save. If this value is now false,
            // queue completion was revoked by target change and Cancel is valid.
            if (!queueReady.IsChecked.GetValueOrDefault())
                return null;

            await ShowInfoAsync("New Installation", "Click Close to proceed with BepInEx and initial sync immediately.");
        }
    }

    /// <summary>
    /// A true result restarts the first-installation chooser, null cancels, and false shows the
    /// coordinator dialog again.
    /// </summary>
    async Task<bool> ConfigureExistingFirstInstallationAsync()
    {
        while (true)
        {
            var choice = await NewInstallCoordinator.ShowAsync(Content.XamlRoot);
            if (choice == true)
                return await ConfigureFirstInstallationAsync();
            if (choice is null)
                return false;
        }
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
        // Cancel and the first entry both resolve to Main. Only Primary with the second entry
        // selected yields RaidSeason.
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
        // Same rule as the server classifier: any dismissal falls back to Main.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && combo.SelectedIndex == 1
            ? EvrivoEnvironmentKind.RaidSeason
            : EvrivoEnvironmentKind.Main;
    }

    /// <summary>
    /// A client requires Main. An enabled Raid Season whose root conflicts with Main is disabled.
    /// An active environment that is disabled or unconfigured falls back to Main.
    /// </summary>
    async Task EnsureClientEnvironmentConfigurationAsync()
    {
        if (!_environments.IsConfigured(EvrivoEnvironmentKind.Main))
        {
            await ShowErrorAsync("Game Changer",
                "EVRIVO/UPDATER SPT FIKA install is required before Game Changer can switch game modes.");
            return;
        }

        if (_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason) &&
            _settings.Settings.RaidSeasonEnabled != false &&
            !RuntimeRootProtection.IsRaidSeasonRootCompatible(
                _environments.Profile(EvrivoEnvironmentKind.RaidSeason).InstallPath,
                _environments.Profile(EvrivoEnvironmentKind.Main).InstallPath,
                out _))
        {
            _settings.Settings.RaidSeasonEnabled = false;
            _settings.Save();
        }

        // Game Changer's preferred mode is authoritative in normal client mode. If
        // that mode has been removed/offlined, recover automatically rather than
        // forcing the non-optional client launch environment to selectable.
        if ((_settings.Settings.ActiveEnvironment == "raid-season" &&
             _environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason &&
             (_settings.Settings.RaidSeasonEnabled != true ||
              !_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason))) ||
            (_settings.Settings.ActiveEnvironment == "main" &&
             _environments.ActiveKind == EvrivoEnvironmentKind.Main &&
             !_environments.IsConfigured(EvrivoEnvironmentKind.Main)))
        {
            _environments.Activate(EvrivoEnvironmentKind.Main, false);
            _settings.Settings.ActiveEnvironment = "main";
            _settings.Save();
        }
    }

    /// <summary>
    /// If Main cannot be configured, the shell stays open with actions disabled rather than
    /// exiting, so setup can be reopened from Configure.
    /// </summary>
    async Task EnsureServerEnvironmentConfigurationAsync()
    {
        if (!_environments.IsConfigured(EvrivoEnvironmentKind.Main))
        {
            bool configured = await ConfigureMissingClientEnvironmentAsync(EvrivoEnvironmentKind.Main,
                "Configure SPT FIKA Server", RuntimeRootProtection.SetupMessage(false));
            if (!configured)
            {
                // EVRIVO is a manager, not a game. Keep the shell available so the
                // user can reopen its own installer from Configure instead of the
                // manager exiting before first-time installation can complete.
                _environments.ClearConfiguration(EvrivoEnvironmentKind.Main);
                DisableEnvironmentActions(
                    "Configure CAUTION: this EVRIVO install is not configured. Open Configure → Create/Rebuild/Repair.");
                return;
            }
            if (!_environments.Activate(EvrivoEnvironmentKind.Main, false))
            {
                DisableEnvironmentActions("The configured SPT FIKA Server folder is not valid.");
                return;
            }
            UpdateEnvironmentUi();
            await RefreshSptAsync();
        }

        // When Raid Season is unavailable, it is turned off and Main becomes the stored active
        // environment, but only if Main is configured.
        bool rs = await EnsureRaidSeasonRuntimeEnabledAsync();
        if (!rs && _settings.Settings.MainEnvironment.Configured)
        {
            _settings.Settings.RaidSeasonEnabled = false;
            _settings.Settings.ActiveEnvironment = "main";
            _settings.Save();
        }
    }

    async Task<bool> ConfigureMissingClientEnvironmentAsync(EvrivoEnvironmentKind kind, string title, string existingMessage)
    {
        // Adding Raid Season is refused while a new installation is mid-phase. Only idle,
        // finished, failed or season-ready phases may proceed.
        if (kind == EvrivoEnvironmentKind.RaidSeason && NewInstallation.Phase is not (NewInstallPhase.Idle or NewInstallPhase.Completed or NewInstallPhase.Failed or NewInstallPhase.OptionalSeasonReady))
        {
            await ShowInfoAsync("New Installation", NewInstallation.GuidanceMessage());
            return false;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            PrimaryButtonText = "Select Existing",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = kind == EvrivoEnvironmentKind.RaidSeason
                ? new StackPanel { Spacing = 10, Children =
                {
                    new TextBlock { Text = existingMessage, TextWrapping = TextWrapping.Wrap },
                    new InfoBar { IsOpen=true, IsClosable=false, IsIconVisible=true, Title="Do not merge SPT FIKA and Raid Season", Message="Select/create a different BepInEx + SPT folder. The archive is Server first only for its own should-be server; its client response is accepted when Game Changer reaches Raid Season. Some upgrade reports can show initial package gibberish."}
                }}
                : new TextBlock { Text = existingMessage, TextWrapping = TextWrapping.Wrap }
        };
        while (true)
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return false;
            string? path = await PickSptFolderAsync(kind == EvrivoEnvironmentKind.RaidSeason
                ? "Select Profile 3 path" // closes this picker; the distinct action below completes setup
                : null);
            // A cancelled picker returns to the configuration dialog instead of ending setup.
            if (path is null)
                continue;
            // Surface Select Profile immediately from this standalone path too.
            if (kind == EvrivoEnvironmentKind.RaidSeason && SptInstallationValidator.IsValid(path))
            {
                if (await PromptNewInstallSelectionAsync() is { } selected)
                    await CreateNewInstallationAsync(selected);
                else
                    ReselectClientEnvironmentIfPossible();
                return _environments.Profile(kind).Configured;
            }

            string validationMessage;
            if (AppPaths.IsManagerRuntimeDirectory(path))
                validationMessage = SptInstallationValidator.ManagerOwnedRuntimeMessage();
            else
                _environments.CanSelectEnvironment(kind, path, out validationMessage);
            if (validationMessage is not null)
            {
                await ShowInfoAsync(title, validationMessage);
                continue;
            }
             // A folder with server indicators and no client marker is configured as an explicit
             // server identity rather than as a client environment.
             if (kind == EvrivoEnvironmentKind.RaidSeason &&
                 FikaInstallationRoleService.HasAnyHeadlessIndicator(path) &&
                 !FikaInstallationRoleService.HasAnyClientIndicator(path))
             {
                 bool configured = _environments.TryConfigureExplicitServerIdentity(kind, path, out string message);
                await ShowInfoAsync("Fika Server review needed", configured
                    ? "The selected folder contains Fika Server server files and no client-only marker." +
                      FikaInstallationRoleService.ServerOnlyNextStepText()
                    : message);
                return configured;
            }

            // Bind/configure the selected root first. Upgrade images contain the
            // retained client archive; apply any due package manager action before
            // other component repairs can offer or run their own updates.
            bool bound = _environments.Configure(kind, path, out string configurationError) &&
                         _environments.Activate(kind, false);
            if (!bound)
            {
                await ShowInfoAsync("Import Existing Install", configurationError);
                continue;
            }
            // An imported Raid Season queues its fresh-import setup. Any other Raid Season root is
            // sent to the first-install prompt.
            if (kind == EvrivoEnvironmentKind.RaidSeason && NewInstallation.IsImportedRaidSeason())
                await FirstInstallSeasonCoordinator.QueueFreshImportSetupAsync();
            else if (kind == EvrivoEnvironmentKind.RaidSeason)
                await PromptAndRunFirstInstallRaidSeasonAsync();
            return true;
        }
    }

    async Task<string?> PickSptFolderAsync(string? commitButtonText = null)
    {
        while (true)
        {
            var folder = new FolderPicker();
            foreach (var extension in new[] { "*", ".exe", ".png", ".ico", ".txt", ".zip", ".7z" })
                folder.FileTypeFilter.Add(extension);
            InitializeWithWindow.Initialize(folder, _hwnd);
            var choice = await folder.PickSingleFolderAsync();
            if (choice is null)
                return null;

            string normalized = SptInstallationValidator.Normalize(choice.Path);
            // The picked path may name an archive file rather than a folder, and it counts as
            // valid only when its archive type is unambiguous.
            bool archive = File.Exists(normalized) && NewInstallSourceArchiveService.IsUnambiguousArchivePath(normalized);
            bool valid = archive || SptInstallationValidator.IsValid(normalized);
            string? validationError = valid
                ? null
                : NewInstallSourceArchiveService.OwningServerArchiveHint(normalized,
                    out string serverRoot, out string independentRoot)
                    ? NewInstallSourceArchiveService.OwningServerArchiveMessage(serverRoot, independentRoot)
                    : SptInstallationValidator.ExplainMissing(normalized);
            // The manager's own runtime directory is reported even when the folder is otherwise
            // valid.
            if (valid && AppPaths.IsManagerRuntimeDirectory(normalized))
                validationError = SptInstallationValidator.ManagerOwnedRuntimeMessage();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var use = new Button { Content = commitButtonText ?? "Use This Folder", IsEnabled = valid };
            var wing = new Button { Content = "Wing's Standard" };
            use.Click += (_, _) => use.Tag = "use";
            wing.Click += (_, _) => wing.Tag = "wing";
            buttons.Children.Add(use);
            buttons.Children.Add(wing);
            var path = new TextBox { Text = normalized, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
            var serverArchiveAction = new Button
            {
                Content = "Open Fika Server Setup",
                Visibility = NewInstallSourceArchiveService.IsOwningServerArchive(normalized)
                    ? Visibility.Visible : Visibility.Collapsed
            };
            serverArchiveAction.Click += async (_, _) =>
            {
                serverArchiveAction.Tag = "server-archive";
                var message = new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Title = "Configure Fika Server first",
                    Content = validationError + "\n\nEVRIVO will close this package choice and start the Fika Server setup workflow so the server root can be explicitly classified. No mod, SPT, FIKA, Tarkov Profile Editor, or independent Raid Season component has been installed by EVRIVO for this folder.",
                    CloseButtonText = "OK"
                };
                await message.ShowAsync();
            };
            var layout = new StackPanel { Spacing = 10 };
            layout.Children.Add(new TextBlock { Text = "Select the exact SPT FIKA install folder (or no-subfolder Raid Season install folder).", TextWrapping = TextWrapping.Wrap });
            layout.Children.Add(path);
            layout.Children.Add(new TextBlock
            {
                Text = valid
                    ? (archive
                        ? "Selected Raid Season package will be staged, verified, and applied to its client root before Play/Sync; the owning Fika Server is not changed or initialized by this EVRIVO."
                        : "Install component state has its own verification below.")
                    : (validationError ?? SptInstallationValidator.ExplainMissing(choice.Path)),
                TextWrapping = TextWrapping.Wrap
            });
            layout.Children.Add(serverArchiveAction);
            layout.Children.Add(buttons);
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Select installation folder",
                CloseButtonText = "Cancel",
                Content = layout
            };
            await dialog.ShowAsync();
            // A Wing package is an EVRIVO setup procedure, not a mere file selection.
            // Do not return success; the first-run/Configure shell receives cancel
            // so its Phase 2 setup dialog remains the safe package-install entry.
            if (wing.Tag is "wing")
            {
                await ShowInfoAsync(commitButtonText ?? "Select installation folder",
                    "Wing's Standard belongs in the main setup flow because it requires a completed SPT FIKA install and may not be used for Raid Season.");
                return null;
            }
            if (use.Tag is "use")
                return normalized;
            // Any non-use dismissal (including an invalid selection closed by X/Escape)
            // must terminate instead of reopening the same picker indefinitely.
            return null;
        }
    }

    /// <summary>
    /// internalBatchSwitch bypasses only the batch and new-install guards. Mod sync, SPT update and
    /// server runtime work still block a switch.
    /// </summary>
    async Task<bool> ActivateEnvironmentAsync(EvrivoEnvironmentKind kind, bool showConfirmation = true,
        bool promptHeadlessVerification = true, bool internalBatchSwitch = false)
    {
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

        bool wasConfiguredBeforeClick = _environments.IsConfigured(kind);
        if (!wasConfiguredBeforeClick)
        {
            if (IsServerManager)
            {
                if (!await ConfigureEnvironmentAsync(kind,
                        kind == EvrivoEnvironmentKind.Main ? "Add SPT FIKA Server" : "Add Raid Season Server",
                        "Select the root folder for the " + EnvironmentService.DisplayName(kind) + " Fika server installation.",
                        true, false))
                    return false;
            }
            else
            {
                if (kind == EvrivoEnvironmentKind.RaidSeason && _settings.Settings.RaidSeasonEnabled != true)
                {
                    _settings.Settings.RaidSeasonEnabled = true;
                    _settings.Save();
                }
                if (!await ConfigureMissingClientEnvironmentAsync(kind,
                        kind == EvrivoEnvironmentKind.Main ? "Add SPT FIKA" : "Add Raid Season",
                        kind == EvrivoEnvironmentKind.Main
                            ? "Select the root folder for the SPT FIKA installation."
                            : "Select the root folder for the separate Raid Season SPT installation."))
                    return false;
            }
        }

        // An environment that is already active and bound is only redrawn, without stopping the
        // watcher or timer.
        if (wasConfiguredBeforeClick && kind == _environments.ActiveKind && _environments.IsConfigured(kind) &&
            RuntimeEnvironmentBindingMatches(kind))
        {
            UpdateEnvironmentUi();
            return true;
        }

        // The watcher is prepared and SPT polling stopped before paths change. On failure, the
        // watcher is restored for the unchanged role.
        PrepareWatcherForRoleChange();
        _sptTimer.Stop();
        if (!_environments.Activate(kind, true))
        {
            RestoreWatcherForCurrentRole();
            await ShowErrorAsync("Change Environment", EnvironmentService.DisplayName(kind) + " is not configured as a valid SPT installation.");
            return false;
        }

        // Runs again after activation because the active paths have just changed.
        AppPaths.Ensure();
        FikaInstallationRoleService.Detect(_environments.ActiveProfile);
        // The cached runtime state and the DB tree and rules belong to the previous environment,
        // so they are cleared before the UI is rebuilt.
        _lastServerRuntimeState = null;
        RestoreWatcherForCurrentRole();
        SetServerPage(false);
        DbTree.RootNodes.Clear();
        _dbRuleItems.Clear();
        ConfigureModeUi();
        UpdateEnvironmentUi();
        if (IsClientManager && !internalBatchSwitch)
            await RefreshActiveLauncherRoutingAsync(true);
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
            await EnsureFikaRoleVerifiedAsync();
        // This still returns true: the switch happened, but actions stay disabled until headless
        // verification.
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
        if (showConfirmation)
            ModStatusText.Text = "Active target: " + _environments.ActiveDisplayName + ".";
        return true;
    }

    /// <summary>
    /// The active binding matches only when three things agree: the environment id, the install
    /// root and the database root. The database roots are compared case-insensitively after
    /// trailing '/' is trimmed, so "C:/spt/db/" and "c:/spt/db" count as equal. A null
    /// ActiveDatabaseRoot is treated as empty.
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
