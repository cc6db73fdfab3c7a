/*
 * Runs client mod updates (one environment or both in turn), the optional action after an update,
 * game launching, update and rollback of the local package version, the app's own self-update
 * check, and the settings handlers of the main window. A batch update switches environments one at
 * a time, awaits each mod sync through its Completed event, then restores the starting environment
 * and re-checks support files. The shared _batchClientUpdateActive flag makes the per-sync
 * completion handler stand aside until the batch ends. A game launch passes several readiness
 * checks, and the spawned process is recorded so a second launch is refused until it exits.
 * Settings handlers write into the shared settings object and save at once.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using SPTModManager.Models;
using SPTModManager.Services;
using System.Diagnostics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Syncs Main and then RaidSeason, stopping at the first failed activation, core DLL check or
    /// sync. Whatever happens, it switches back to the starting environment, re-checks profile
    /// bridges and rebinds an open launcher window.
    /// </summary>
    private async Task RunBothClientModUpdatesAsync()
    {
        // Captured before any switch so the finally block knows which environment to restore.
        var originalKind = _environments.ActiveKind;
        var allSucceeded = true;
        // While this is true, OnModSyncCompletedAsync returns early, so the bridge check and
        // post-update action do not run after each environment's sync. Here they run once, at the
        // end.
        _batchClientUpdateActive = true;
        UpdateActionAvailability();
        AppendLog($"Updating both client environments. Returning to {EnvironmentService.DisplayName(originalKind)} when complete.");

        try
        {
            // The order is fixed. Example: starting on RaidSeason, Main is activated and synced,
            // then RaidSeason is activated and synced. The finally block then finds RaidSeason
            // active and skips the restore.
            foreach (var kind in new[] { EvrivoEnvironmentKind.Main, EvrivoEnvironmentKind.RaidSeason })
            {
                // Activation is skipped for the environment that is already active, so only a real
                // switch can fail here.
                if (kind != _environments.ActiveKind && !await ActivateEnvironmentAsync(kind, false, false, true))
                {
                    allSucceeded = false; break;
                }

                // Simulated runs skip the core DLL check and go straight to the sync.
                if (!_simulation && !await EnsureFikaCoreForEnvironmentAsync(kind, true))
                {
                    allSucceeded = false; break;
                }

                AppendLog($"Starting {EnvironmentService.DisplayName(kind)} client mod update...");
                // Always a normal sync, never a full verify.
                var result = await RunModSyncAndWaitAsync(false, _simulation);
                if (!result.Success)
                {
                    allSucceeded = false;
                    AppendLog($"{EnvironmentService.DisplayName(kind)} client mod update did not complete successfully. Batch stopped.");
                    break;
                }
            }
        }
        finally
        {
            // This also runs after a break or an exception. The result of the restoring activation
            // is not checked.
            if (_environments.ActiveKind != originalKind)
            {
                await ActivateEnvironmentAsync(originalKind, false, false, true);
            }

            if (!_simulation)
            {
                // Re-checks bridges once for every configured environment, since the completion
                // handler skipped this for each sync.
                await EnsureAllConfiguredProfileBridgesAsync(true);
            }

            if (_launcherWindow is not null)
            {
                // A reload failure is only logged, so the flag reset below still happens.
                try { await _launcherWindow.RebindToActiveEnvironmentAsync(true); }
                catch (Exception ex) { AppendLog("Integrated launcher could not reload the restored environment after the batch update: " + ex.Message); }
            }

            // Cleared only after the environment is restored, so completion events raised during
            // the whole batch stay suppressed.
            _batchClientUpdateActive = false;
            UpdateActionAvailability();
        }

        // Runs outside the finally block, so a failure or exception in the loop means no launcher
        // or game is started.
        if (allSucceeded && !_simulation)
        {
            await RunClientPostUpdateActionAsync();
        }
    }

    /// <summary>
    /// Turns the event-based sync into an awaitable result. The handler is attached before
    /// StartAsync, so a completion raised during the start is not missed. TrySetResult ignores any
    /// later raise, and RunContinuationsAsynchronously keeps the awaiting code off the thread that
    /// raised the event. If Completed never fires, the await never ends.
    /// </summary>
    private async Task<ModSyncResult> RunModSyncAndWaitAsync(bool fullVerify, bool simulation)
    {
        var completion = new TaskCompletionSource<ModSyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(ModSyncResult result) => completion.TrySetResult(result);

        _modSync.Completed += Handler;
        try
        {
            await _modSync.StartAsync(fullVerify, simulation);
            return await completion.Task;
        }
        finally
        {
            // Detached even when StartAsync throws, so handlers do not pile up across calls.
            _modSync.Completed -= Handler;
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _modSync.TogglePause();
        // Reads IsPaused after the toggle, so the label offers the opposite action.
        PauseButton.Content = _modSync.IsPaused ? "Resume" : "Pause";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _modSync.Cancel();

    private void SimulationCheck_Click(object sender, RoutedEventArgs e)
        => _simulation = SimulationCheck.IsChecked == true;

    /// <summary>
    /// Handles every sync completion in a fixed order. It resets the pause label, then returns for
    /// server managers and during a batch. Next it re-checks bridges for any non-simulated client
    /// run, including failed ones. Last, it runs the post-update action only for a successful,
    /// non-simulated normal sync.
    /// </summary>
    private async Task OnModSyncCompletedAsync(ModSyncResult result)
    {
        PauseButton.Content = "Pause";
        if (IsServerManager) return;
        if (_batchClientUpdateActive) return;
        if (IsClientManager && !result.Simulation)
        {
            await EnsureAllConfiguredProfileBridgesAsync(true);
        }
        // Full verify runs re-check bridges above but never open the launcher or start the game.
        if (!result.Success || result.Simulation || result.FullVerify) return;
        await RunClientPostUpdateActionAsync();
    }

    private async Task RunClientPostUpdateActionAsync()
    {
        // A null setting counts as "none", and spacing and case are ignored, so " Game " starts
        // the game. Any unknown value does nothing.
        var action = (_settings.Settings.ClientPostUpdateAction ?? "none").Trim().ToLowerInvariant();
        if (action == "launcher") OpenLauncher();
        else if (action == "game") await LaunchSavedGameAsync();
    }

    private void OpenLauncher_Click(object sender, RoutedEventArgs e) => OpenLauncher();

    /// <summary>
    /// Keeps at most one launcher window: an existing one is reused and brought forward.
    /// </summary>
    private void OpenLauncher()
    {
        if (IsServerManager)
        {
            _ = ShowInfoAsync("SPT Launcher", "The integrated SPT Launcher is a client-only tool. Use the SPT workspace server controls on a Fika headless server.");
            return;
        }
        if (!_environments.IsConfigured(_environments.ActiveKind))
        {
            _ = ShowErrorAsync("SPT Launcher", "The active environment is not configured as a valid SPT installation.");
            return;
        }

        try
        {
            if (_launcherWindow is null)
            {
                var launcher = new SPTLauncherWindow(this);
                // Clears the field only if it still points at this instance, so an old window
                // closing cannot drop a newer one.
                launcher.LauncherClosed += (_, _) =>
                {
                    if (ReferenceEquals(_launcherWindow, launcher)) _launcherWindow = null;
                };
                _launcherWindow = launcher;
            }
            _launcherWindow.Activate();
        }
        catch (Exception ex)
        {
            // Cleared so the next call builds a fresh window instead of reusing one that failed to
            // activate.
            _launcherWindow = null;
            _ = ShowErrorAsync("SPT Launcher", ex.Message);
        }
    }

    internal string ActiveEnvironmentDisplayName => _environments.ActiveDisplayName;

    internal EvrivoEnvironmentKind ActiveEnvironmentKind => _environments.ActiveKind;

    internal bool CanStartManagedGame() => !IsManagedGameRunning();

    /// <summary>
    /// If HasExited throws, the process is treated as still running. A process that has exited is
    /// forgotten here as well as by the exit watcher.
    /// </summary>
    private bool IsManagedGameRunning()
    {
        var process = _managedGameProcess;
        if (process is null) return false;
        try
        {
            if (!process.HasExited) return true;
        }
        catch { return true; }
        _managedGameProcess = null;
        return false;
    }

    /// <summary>
    /// Waits for the exit on a thread-pool task, then posts back to the dispatcher to clear the
    /// field and refresh buttons on the UI thread. The ReferenceEquals guard keeps a process
    /// registered later from being cleared. The finally block also runs when waiting throws.
    /// </summary>
    internal void RegisterManagedGameProcess(Process process)
    {
        _managedGameProcess = process;
        _ = Task.Run(async () =>
        {
            try
            {
                await process.WaitForExitAsync();
            }
            catch { }
            finally
            {
                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    if (ReferenceEquals(_managedGameProcess, process)) _managedGameProcess = null;
                    UpdateActionAvailability();
                });
            }
        });
        // Refreshes right away so the buttons reflect the running game before it exits.
        UpdateActionAvailability();
    }

    /// <summary>
    /// Checks in this order: no managed game running, core DLL present, profile bridges present,
    /// routing refreshed, connect, auto-login. The two checks that return false have already logged
    /// or shown their own error. A failed auto-login opens the launcher window for a manual login
    /// instead.
    /// </summary>
    private async Task LaunchSavedGameAsync()
    {
        try
        {
            if (!CanStartManagedGame())
            {
                await ShowInfoAsync("Launch Game", "A game launched by EVRIVO is already running. Close it before starting the other environment.");
                return;
            }
            if (!await EnsureActiveFikaCoreBeforeGameLaunchAsync()) return;
            if (!await EnsureProfileBridgeBeforeGameLaunchAsync()) return;
            var launcher = new SptLauncherService();
            // The routing result is not inspected here; only an exception stops the launch.
            await launcher.RefreshServerRoutingAsync(_environments.ActiveKind);
            await launcher.ConnectAsync();
            var autologin = await launcher.TryAutoLoginAsync();
            if (!autologin)
            {
                OpenLauncher();
                return;
            }
            var process = launcher.LaunchGame();
            RegisterManagedGameProcess(process);
            // This second wait on the same process only restores the window. Game tracking is
            // handled by the watcher in RegisterManagedGameProcess.
            if (MinimizeEvrivoWhenGameStarts)
            {
                MinimizeWithLauncher();
                _ = Task.Run(async () =>
                {
                    try { await process.WaitForExitAsync(); }
                    catch { }
                    _ = DispatcherQueue.TryEnqueue(RestoreWithLauncher);
                });
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Launch Game", ex.Message);
        }
    }

    /// <summary>
    /// Failures go only to the file log, and the saved routing stays as it was.
    /// </summary>
    private async Task RefreshActiveLauncherRoutingAsync(bool writeVisibleLogOnChange)
    {
        if (!IsClientManager || !_environments.IsConfigured(_environments.ActiveKind)) return;
        try
        {
            var launcher = new SptLauncherService();
            var result = await launcher.RefreshServerRoutingAsync(_environments.ActiveKind);
            if (result.Changed && writeVisibleLogOnChange)
                AppendLog(_environments.ActiveDisplayName + " launcher routing updated from remote configuration.");
        }
        catch (Exception ex) { AppLog.Write("Launcher routing refresh failed; preserving saved launcher configuration: " + ex.Message); }
    }

    /// <summary>
    /// An unset (null) preference reads as false.
    /// </summary>
    internal bool MinimizeEvrivoWhenGameStarts => _settings.Settings.MinimizeEvrivoWhenGameStarts == true;

    internal void SetMinimizeEvrivoWhenGameStarts(bool value)
    {
        _settings.Settings.MinimizeEvrivoWhenGameStarts = value;
        _settings.Save();
    }

    /// <summary>
    /// A one-time migration that runs only while the global preference is unset. It becomes true if
    /// any configured environment's launcher config file has the flag set to true. Otherwise it
    /// becomes false. Either way it is saved, so later calls return at once. Missing files are
    /// skipped, and unreadable ones are logged and skipped.
    /// </summary>
    private void MigrateGlobalMinimizePreference()
    {
        if (_settings.Settings.MinimizeEvrivoWhenGameStarts.HasValue) return;
        var result = false;
        foreach (var profile in new[] { _settings.Settings.MainEnvironment, _settings.Settings.RaidSeasonEnvironment })
        {
            if (!profile.Configured || string.IsNullOrWhiteSpace(profile.InstallPath)) continue;
            var path = Path.Combine(profile.InstallPath, "SPT", "user", "launcher", "config.json");
            try
            {
                if (!File.Exists(path)) continue;
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // Example: Main's file holds "MinimizeOnGameLaunch": "true" as a string. It parses
                // to true, the result becomes true and RaidSeason is not read.
                if (TryReadLauncherMinimize(document.RootElement, out var value) && value)
                {
                    result = true;
                    break;
                }
            }
            catch (Exception ex) { AppLog.Write("Could not inspect legacy launcher minimize preference: " + ex.Message); }
        }
        _settings.Settings.MinimizeEvrivoWhenGameStarts = result;
        _settings.Save();
    }

    /// <summary>
    /// Scans top-level properties, matching the name regardless of case. It accepts a JSON boolean
    /// or a string that bool.TryParse reads. Any other value is passed over and the scan goes on,
    /// so the first usable match wins. A non-object root returns false.
    /// </summary>
    private static bool TryReadLauncherMinimize(System.Text.Json.JsonElement root, out bool value)
    {
        value = false;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        foreach (var p in root.EnumerateObject())
        {
            if (!string.Equals(p.Name, "MinimizeOnGameLaunch", StringComparison.OrdinalIgnoreCase)) continue;
            if (p.Value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            {
                value = p.Value.GetBoolean();
                return true;
            }
            if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String && bool.TryParse(p.Value.GetString(), out var parsed))
            {
                value = parsed;
                return true;
            }
        }
        return false;
    }

    internal async Task<bool> EnsureActiveFikaCoreBeforeGameLaunchAsync()
    {
        // Returns true, meaning "go ahead", when there is nothing to check: a server manager or an
        // unconfigured active environment.
        if (!IsClientManager || !_environments.IsConfigured(_environments.ActiveKind)) return true;
        return await EnsureFikaCoreForEnvironmentAsync(_environments.ActiveKind, true);
    }

    /// <summary>
    /// Keeps going after a failure, so each environment gets checked and reports its own error.
    /// RaidSeason counts only when its setting is exactly true; null means disabled.
    /// </summary>
    private async Task<bool> EnsureAllConfiguredFikaCoresAsync(bool showErrors)
    {
        if (!IsClientManager) return true;
        var allSucceeded = true;
        foreach (var kind in new[] { EvrivoEnvironmentKind.Main, EvrivoEnvironmentKind.RaidSeason })
        {
            if (kind == EvrivoEnvironmentKind.RaidSeason && _settings.Settings.RaidSeasonEnabled != true) continue;
            if (!_environments.IsConfigured(kind)) continue;
            if (!await EnsureFikaCoreForEnvironmentAsync(kind, showErrors)) allSucceeded = false;
        }
        return allSucceeded;
    }

    private async Task<bool> EnsureFikaCoreForEnvironmentAsync(EvrivoEnvironmentKind kind, bool showError)
    {
        // True here means nothing to check, not that the DLL was verified.
        if (!IsClientManager || !_environments.IsConfigured(kind)) return true;
        var profile = _environments.Profile(kind);
        var fika = await EmbeddedFikaCoreService.EnsurePresentAsync(kind, profile.InstallPath);
        // A change is logged even when the overall result then fails.
        if (fika.Changed) AppendLog("🧩 " + EnvironmentService.DisplayName(kind) + ": " + fika.Message);
        if (!fika.Success)
        {
            AppendLog("❌ " + EnvironmentService.DisplayName(kind) + ": " + fika.Message);
            if (showError)
                await ShowErrorAsync("Fika.Core.dll", "EVRIVO could not synchronize the required client Fika.Core.dll for " + EnvironmentService.DisplayName(kind) + ".\n\n" + fika.Message);
            return false;
        }
        return true;
    }

    internal async Task<bool> EnsureProfileBridgeBeforeGameLaunchAsync()
    {
        if (!IsClientManager) return true;
        return await EnsureAllConfiguredProfileBridgesAsync(true);
    }

    /// <summary>
    /// Same pattern as the core DLL loop: RaidSeason only when enabled, unconfigured environments
    /// skipped, and every environment tried before the combined result is returned.
    /// </summary>
    private async Task<bool> EnsureAllConfiguredProfileBridgesAsync(bool showErrors)
    {
        if (!IsClientManager) return true;
        var allSucceeded = true;
        foreach (var kind in new[] { EvrivoEnvironmentKind.Main, EvrivoEnvironmentKind.RaidSeason })
        {
            if (kind == EvrivoEnvironmentKind.RaidSeason && _settings.Settings.RaidSeasonEnabled != true) continue;
            if (!_environments.IsConfigured(kind)) continue;
            if (!await EnsureProfileBridgeForEnvironmentAsync(kind, showErrors)) allSucceeded = false;
        }
        return allSucceeded;
    }

    private async Task<bool> EnsureProfileBridgeForEnvironmentAsync(EvrivoEnvironmentKind kind, bool showError)
    {
        if (!IsClientManager || !_environments.IsConfigured(kind)) return true;
        var profile = _environments.Profile(kind);
        var result = await ProfileBridgeCompanionService.EnsureAsync(profile.InstallPath);
        // Installed and Updated only add a log line. Any other action falls through to
        // result.Success. Failed returns false directly after logging, writing any exception to
        // the file log and showing the dialog if requested.
        switch (result.Action)
        {
            case ProfileBridgeEnsureAction.Installed:
                AppendLog($"🧩 {EnvironmentService.DisplayName(kind)}: EVRIVO Profile Bridge installed (embedded v0.3.0).");
                break;
            case ProfileBridgeEnsureAction.Updated:
                AppendLog($"🧩 {EnvironmentService.DisplayName(kind)}: EVRIVO Profile Bridge repaired/updated to embedded v0.3.0.");
                break;
            case ProfileBridgeEnsureAction.Failed:
                AppendLog("❌ " + EnvironmentService.DisplayName(kind) + ": " + result.Message);
                if (result.Exception is not null) AppLog.Write(result.Exception.ToString());
                if (showError)
                    await ShowErrorAsync("EVRIVO Profile Bridge", $"EVRIVO could not install or repair its client Profile Bridge in {EnvironmentService.DisplayName(kind)}.\n\n{result.Message}\n\nTarget:\n{result.DestinationPath}");
                return false;
        }
        return result.Success;
    }

    /// <summary>
    /// An unconfigured environment disables both buttons. A server manager not running in server
    /// mode gets both disabled too. Update is enabled only when the latest version is known,
    /// differs from the local one, and the service is not busy.
    /// </summary>
    private async Task RefreshSptAsync()
    {
        if (!_environments.IsConfigured(_environments.ActiveKind))
        {
            LocalSptVersionText.Text = "Not configured";
            LatestSptVersionText.Text = "—";
            SptStatusText.Text = "Configure the active SPT environment first.";
            SptUpdateButton.IsEnabled = false;
            SptRollbackButton.IsEnabled = false;
            return;
        }

        var serverBlocked = IsServerManager && !AppPaths.IsServerMode;
        SptRollbackButton.IsEnabled = !serverBlocked;
        LocalSptVersionText.Text = SptUpdateService.GetLocalVersion() ?? "Unknown";
        var latest = await _sptUpdate.RefreshAsync();
        LatestSptVersionText.Text = latest?.LatestVersion ?? "Unavailable";
        // Compares the displayed local text, which is "Unknown" when no local version was found.
        var upToDate = latest is not null && SptUpdateService.VersionsMatch(LocalSptVersionText.Text, latest.LatestVersion);
        SptUpdateButton.Content = upToDate ? "Up To Date" : "Update To Latest";
        SptUpdateButton.IsEnabled = !serverBlocked && latest is not null && !upToDate && !_sptUpdate.IsBusy;
        PopulateRollback();
    }

    private async void SptCheck_Click(object sender, RoutedEventArgs e) => await RefreshSptAsync();

    private async void SptUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // In server mode the update runs on a thread-pool thread; otherwise it runs on the
            // calling context. Failures appear only as a dialog.
            if (AppPaths.IsServerMode)
                await Task.Run(() => _sptUpdate.UpdateToLatestAsync());
            else
                await _sptUpdate.UpdateToLatestAsync();
        }
        catch (Exception ex) { await ShowErrorAsync("SPT Update", ex.Message); }
    }

    private void Rollback_Click(object sender, RoutedEventArgs e)
    {
        // Flips visibility; the version list is reloaded only when the panel opens.
        RollbackPanel.Visibility = RollbackPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (RollbackPanel.Visibility == Visibility.Visible) PopulateRollback();
    }

    private void PopulateRollback() => RollbackList.ItemsSource = _sptUpdate.RollbackVersions().ToList();

    private async void ApplyRollback_Click(object sender, RoutedEventArgs e)
    {
        // Only a string selection counts; no selection shows a prompt.
        if (RollbackList.SelectedItem is not string version)
        {
            await ShowInfoAsync("Rollback", "Select a version to roll back to.");
            return;
        }
        try
        {
            if (AppPaths.IsServerMode)
                await Task.Run(() => _sptUpdate.UpdateToVersionAsync(version));
            else
                await _sptUpdate.UpdateToVersionAsync(version);
            // The panel closes only after a successful rollback; on failure it stays open with the
            // error shown.
            RollbackPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { await ShowErrorAsync("Rollback", ex.Message); }
    }

    private void AutoSptRecheckCheck_Click(object sender, RoutedEventArgs e)
    {
        // Starts or stops the periodic version recheck without saving anything here.
        if (AutoSptRecheckCheck.IsChecked == true) _sptTimer.Start();
        else _sptTimer.Stop();
    }

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // Any value other than "dark", including null, becomes "dark". The element theme then
        // follows, with anything but "light" mapping to Dark.
        _settings.Settings.Theme = _settings.Settings.Theme == "dark" ? "light" : "dark";
        Root.RequestedTheme = _settings.Settings.Theme == "light" ? ElementTheme.Light : ElementTheme.Dark;
        _settings.Save();
        UpdateEnvironmentUi();
        // The current workspace is shown again after the theme switch.
        ShowWorkspace(_activeWorkspace);
    }

    private void ProgressColor_Click(object sender, RoutedEventArgs e)
    {
        Windows.UI.Color current;
        // An unparsable stored value falls back to a fixed colour, so the dialog always has a
        // starting colour.
        try { current = ParseColor(_settings.Settings.ProgressColor); }
        catch { current = Windows.UI.Color.FromArgb(255, 98, 176, 255); }
        if (!NativeColorDialog.TryChoose(_hwnd, current, out var chosen)) return;
        // Stored as #RRGGBB without alpha. Example: R=255, G=0, B=16 gives "#FF0010".
        _settings.Settings.ProgressColor = $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}";
        _settings.Save();
        ApplyProgressColor();
    }

    /// <summary>
    /// Saves all five checkboxes together, then applies the startup registration. If enabling
    /// startup fails, the checkbox is unchecked and the method returns.
    /// </summary>
    private void SettingCheck_Click(object sender, RoutedEventArgs e)
    {
        _settings.Settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        _settings.Settings.MinimizeToTrayOnClose = TrayOnCloseCheck.IsChecked == true;
        _settings.Settings.AutoCheckOnLaunch = AutoCheckUpdatesCheck.IsChecked == true;
        _settings.Settings.AutoStartModUpdate = AutoStartModUpdateCheck.IsChecked == true;
        _settings.Settings.UpdateBothClientEnvironments = UpdateBothClientsCheck.IsChecked == true;
        _settings.Save();
        if (_settings.Settings.StartWithWindows && !WindowsIntegrationService.ApplyStartup(true))
        {
            StartWithWindowsCheck.IsChecked = false;
            return;
        }
        // Turning the option off removes the startup registration.
        if (!_settings.Settings.StartWithWindows) WindowsIntegrationService.ApplyStartup(false);
    }

    private void WatchLocalModsCheck_Click(object sender, RoutedEventArgs e)
    {
        _watcher.SetEnabled(WatchLocalModsCheck.IsChecked == true);
        _settings.Save();
    }

    private void PostAction_Click(object sender, RoutedEventArgs e)
    {
        // The launcher radio wins if both read checked; with neither checked the action is "none".
        _settings.Settings.ClientPostUpdateAction = PostLauncherRadio.IsChecked == true
            ? "launcher" : PostGameRadio.IsChecked == true ? "game" : "none";
        _settings.Save();
    }

    private void ServerPostUpdatePolicy_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks raised while the settings UI is being loaded, and on client managers.
        if (_loadingSettingsUi || !IsServerManager) return;
        // With neither of the first two radios checked, the policy becomes RestorePrevious.
        _settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy = ServerAlwaysStartRadio.IsChecked == true
            ? ServerPostUpdatePolicies.AlwaysStart
            : ServerLeaveStoppedRadio.IsChecked == true ? ServerPostUpdatePolicies.LeaveStopped : ServerPostUpdatePolicies.RestorePrevious;
        _settings.Save();
        AppendLog(_environments.ActiveDisplayName + " server post-update policy set to " + _settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy + ".");
        RefreshPostUpdateSettingsUi();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => await CheckForUpdatesAsync(true);

    /// <summary>
    /// The manual flag decides how quiet results are. An unreachable manifest, an up-to-date result
    /// and errors produce dialogs only when manual; otherwise errors go to the file log and the
    /// rest is silent.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        try
        {
            var channel = SelfUpdateService.NormalizeChannel(_settings.Settings.UpdateChannel);
            var available = await _selfUpdate.GetAvailableAsync(channel);
            if (available is null)
            {
                if (manual) await ShowInfoAsync("SPT Mod Manager", $"The {channel} update manifest could not be reached.");
                return;
            }

            var decision = _selfUpdate.Evaluate(available, channel);
            if (!decision.ShouldInstall)
            {
                if (manual) await ShowInfoAsync("SPT Mod Manager", $"You are up to date for the {channel} channel ({SelfUpdateService.CurrentVersion}).");
                return;
            }

            // Three texts: a beta being promoted to stable, a normal update on the channel, and a
            // return to stable, which notes a downgrade when one is involved.
            var body = !decision.ReturningToStable
                ? decision.PromotesToStable
                    ? $"SPT Mod Manager {available.Version} Stable is now available.\n\nCurrent beta: {SelfUpdateService.CurrentVersion}\n\nInstall the stable release now? After updating, EVRIVO will return to the Stable update channel."
                    : $"SPT Mod Manager {available.Version} is available on the {channel} channel.\n\nDownload and install it now?"
                : $"The Stable channel currently points to SPT Mod Manager {available.Version}.\n\nCurrent version: {SelfUpdateService.CurrentVersion}\n\nSwitching back to Stable will install that stable build{(decision.IsDowngrade ? " and downgrade EVRIVO" : "")} so you are not left on a beta release.\n\nInstall Stable now?";
            if (!await ConfirmAsync(decision.Title, body)) return;

            var progress = new Progress<double>(p => ModStatusText.Text = $"Downloading EVRIVO {available.Version}… {p:P0}");
            var zip = await _selfUpdate.DownloadAndStageAsync(available, progress);
            // The staged archive is applied together with the manifest's Sha256 value.
            _selfUpdate.ApplyStagedUpdate(zip, available.Sha256);
            // Promotion to stable also moves the saved channel to Stable before the app exits.
            if (decision.PromotesToStable)
            {
                _settings.Settings.UpdateChannel = "Stable";
                _settings.Save();
            }
            // After applying, the exit flag is set, the window shuts down and the application
            // exits.
            _allowExit = true;
            CleanShutdown();
            Application.Current.Exit();
        }
        catch (Exception ex)
        {
            if (manual) await ShowErrorAsync("SPT Mod Manager Update", ex.Message);
            else AppLog.Write("Automatic EVRIVO update check failed: " + ex);
        }
    }

    /// <summary>
    /// Index 1 means Beta; any other index means Stable. The description updates every time, but
    /// save, log and a manual update check happen only when the channel really changes, compared
    /// regardless of case.
    /// </summary>
    private async void UpdateChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettingsUi || UpdateChannelCombo is null) return;
        var selected = UpdateChannelCombo.SelectedIndex == 1 ? "Beta" : "Stable";
        var previous = SelfUpdateService.NormalizeChannel(_settings.Settings.UpdateChannel);
        UpdateChannelDescription.Text = UpdateChannelDescriptionFor(selected);
        if (string.Equals(previous, selected, StringComparison.OrdinalIgnoreCase)) return;

        _settings.Settings.UpdateChannel = selected;
        _settings.Save();
        AppendLog($"Update Channel changed to {selected}.");
        await CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// Only the exact string "Beta" gets the beta text; anything else gets the stable text.
    /// </summary>
    private static string UpdateChannelDescriptionFor(string channel) =>
        channel == "Beta"
            ? "Beta: offers the newest build, beta or stable. Beta builds are less tested."
            : "Stable: offers stable releases only.";
}
