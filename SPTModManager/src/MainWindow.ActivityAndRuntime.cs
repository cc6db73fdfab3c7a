/*
 * Drives the main window's mode-dependent layout, the server runtime panel and the activity and
 * progress display. ConfigureModeUi chooses the client or server layout. UpdateActionAvailability
 * and UpdateServerRuntimeUi then work out which buttons are enabled from three things: whether the
 * environment is configured, whether the installation is restricted, and the busy flags of mod
 * sync, SPT update, server runtime, batch client update and new install work. Server start, stop
 * and restart run off the UI thread while _serverRuntimeBusy is set, and a forced status refresh
 * follows. Worker events reach controls either through Ui dispatch or as pending values and queued
 * log lines guarded by _modSyncUiGate, which FlushActivityUi later applies in batches.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SPTModManager.Models;
using SPTModManager.Services;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace SPTModManager
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Sets the visibility, text and column widths for the client or server manager. A server
        /// manager that is not yet in server mode gets a restricted "setup" view until the headless
        /// profile is verified. It finishes by refreshing the post-update settings, the runtime
        /// panel and button availability, so those see the visibilities set here.
        /// </summary>
        private void ConfigureModeUi()
        {
            var detection = FikaInstallationRoleService.Current;
            var serverMode = AppPaths.IsServerMode;

            // Nested choice: a server manager in server mode shows "Server", a server manager not
            // yet in server mode shows "Server Setup", and every other case shows "Client".
            ModeBadgeText.Text = IsServerManager ? serverMode ? "Server" : "Server Setup" : "Client";
            AutoStartModUpdateCheck.Content = IsServerManager ? "Update Server Mods When EVRIVO Starts" : "Update Mods When EVRIVO Starts";
            UpdateBothClientsCheck.Visibility = IsServerManager ? Visibility.Collapsed : Visibility.Visible;
            UpdateBothClientsDescription.Visibility = IsServerManager ? Visibility.Collapsed : Visibility.Visible;
            // The verification notice replaces the sync service's mode message only in the
            // unverified server setup state.
            ModeSummaryText.Text = IsServerManager && !serverMode
                ? _environments.ActiveDisplayName + " • Fika headless profile verification required before server mod synchronization."
                : _modSync.ModeMessage;

            // The identification panel appears only once the detected role is HeadlessVerified,
            // whichever manager is running.
            FikaServerIdentificationPanel.Visibility = detection.Role == FikaInstallationRole.HeadlessVerified ? Visibility.Visible : Visibility.Collapsed;
            // The candidate panel needs all three conditions: a server manager, not yet in server
            // mode, and a detected headless install.
            bool showCandidatePanel = IsServerManager && !serverMode && detection.HeadlessDetected;
            FikaHeadlessCandidatePanel.Visibility = showCandidatePanel ? Visibility.Visible : Visibility.Collapsed;
            FikaHeadlessCandidateMessageText.Text = detection.Message;
            // Verifying also requires the core to be detected, so a visible candidate panel can
            // still have its button disabled.
            VerifyFikaServerButton.IsEnabled = showCandidatePanel && detection.CoreDetected;

            ServerTabs.Visibility = serverMode ? Visibility.Visible : Visibility.Collapsed;
            // A row height of 0 removes the tab row's space as well as hiding it.
            ServerTabsRow.Height = serverMode ? new GridLength(38) : new GridLength(0);
            if (serverMode)
            {
                DashboardTabButton.Background = AccentBrush();
            }
            else
            {
                // With the tabs hidden, the server page is switched off so no server view stays
                // selected.
                SetServerPage(false);
            }

            SptLauncherButton.Visibility = IsServerManager ? Visibility.Collapsed : Visibility.Visible;
            // Giving the launcher column width 0 on the server manager lets the two remaining star
            // columns split the full width.
            LauncherActionColumn.Width = IsServerManager ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            ModUpdateActionColumn.Width = new GridLength(1, GridUnitType.Star);
            VerifyActionColumn.Width = new GridLength(1, GridUnitType.Star);
            ServerRuntimePanel.Visibility = IsServerManager ? Visibility.Visible : Visibility.Collapsed;

            RefreshPostUpdateSettingsUi();
            UpdateServerRuntimeUi();
            UpdateActionAvailability();
        }

        private void UpdateActionAvailability()
        {
            // Returns without changes while any of these controls is still null.
            if (StartModUpdateButton is null || VerifyButton is null || SptLauncherButton is null)
                return;

            var configured = _environments.IsConfigured(_environments.ActiveKind);
            // A server manager that has not reached server mode may not run mod, verify or
            // launcher actions.
            var installationRestricted = IsServerManager && !AppPaths.IsServerMode;
            var modsBusy = _modSync?.IsBusy == true;
            var sptBusy = _sptUpdate?.IsBusy == true;
            var serverBusy = _serverRuntimeBusy;
            // Any one busy source locks every action below, so two long operations never run at
            // once.
            var anyBusy = modsBusy || sptBusy || serverBusy || _batchClientUpdateActive || _newInstallInProgress;

            // Update All Mods and Verify remain available on both the client and
            // server managers once the environment is configured and nothing is busy.
            StartModUpdateButton.IsEnabled = configured && !installationRestricted && !anyBusy;
            VerifyButton.IsEnabled = configured && !installationRestricted && !anyBusy;

            SptLauncherButton.IsEnabled = !IsServerManager && configured && !installationRestricted && !anyBusy;

            // Pause and Cancel follow only the mod sync's busy state, not the other busy sources.
            PauseButton.IsEnabled = modsBusy;
            CancelButton.IsEnabled = modsBusy;
            SimulationCheck.IsEnabled = !modsBusy;

            if (installationRestricted || anyBusy || !configured)
            {
                SptUpdateButton.IsEnabled = false;
                SptRollbackButton.IsEnabled = false;
            }
            else
            {
                SptRollbackButton.IsEnabled = true;
                var manifest = _sptUpdate.Manifest;
                // Update is offered only when a manifest has been loaded and its latest version
                // differs from the local one; if VersionsMatch reports a match, the button stays
                // disabled while Rollback stays enabled.
                SptUpdateButton.IsEnabled = manifest is not null && !SptUpdateService.VersionsMatch(_sptUpdate.LocalVersion, manifest.LatestVersion);
            }

            // The runtime buttons depend on the same busy flags, so they are refreshed on every
            // availability change.
            UpdateServerRuntimeUi();
        }

        private void RefreshPostUpdateSettingsUi()
        {
            if (ClientPostUpdatePanel is null || ServerPostUpdatePanel is null)
                return;

            ClientPostUpdatePanel.Visibility = IsServerManager ? Visibility.Collapsed : Visibility.Visible;
            ServerPostUpdatePanel.Visibility = IsServerManager ? Visibility.Visible : Visibility.Collapsed;

            if (!IsServerManager)
                return;

            // The stored policy is normalized before comparison, so the radio buttons are set from
            // the normalized value and not from the raw setting.
            var policy = ServerPostUpdatePolicies.Normalize(_settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy);
            ServerRestorePreviousRadio.IsChecked = policy == ServerPostUpdatePolicies.RestorePrevious;
            ServerAlwaysStartRadio.IsChecked = policy == ServerPostUpdatePolicies.AlwaysStart;
            ServerLeaveStoppedRadio.IsChecked = policy == ServerPostUpdatePolicies.LeaveStopped;
            ServerPostUpdateTargetText.Text = "Policy for " + _environments.ActiveDisplayName +
                ". This setting is stored separately for each managed Fika server environment.";
        }

        /// <summary>
        /// Polls the server process state on a worker thread and caches it in
        /// _lastServerRuntimeState for UpdateServerRuntimeUi. Without force it skips the poll while
        /// any update or runtime operation is busy. A client manager or an unconfigured environment
        /// clears the cache.
        /// </summary>
        private async Task RefreshServerRuntimeStateAsync(bool force = false)
        {
            if (!IsServerManager)
            {
                // Clearing the cache makes UpdateServerRuntimeUi fall back to its "stopped"
                // default the next time it runs.
                _lastServerRuntimeState = null;
                UpdateServerRuntimeUi();
                return;
            }

            // Do not stall or compete with the scheduled mod-update task, but
            // always refresh after an explicit user action.
            if (!force && (_modSync?.IsBusy == true || _sptUpdate?.IsBusy == true || _serverRuntimeBusy))
            {
                UpdateServerRuntimeUi();
                return;
            }

            if (!_settings.Settings.CurrentEnvironment.Configured)
            {
                _lastServerRuntimeState = null;
                UpdateServerRuntimeUi();
                return;
            }

            // Prevent overlapping status polls.
            if (Interlocked.Exchange(ref _serverStatusPollInFlight, 1) != 0)
                return;

            // Root and environment are captured before the await so a result for a previously
            // active environment can be recognised and dropped.
            var expectedRoot = AppPaths.InstallRoot;
            var expectedEnvironment = AppPaths.ActiveEnvironmentId;
            try
            {
                var state = await Task.Run(() => FikaServerRuntimeService.GetState(false));
                // If the user switched install root or environment during the poll, the state
                // belongs to the old one and is discarded instead of being shown.
                if (!string.Equals(expectedRoot, AppPaths.InstallRoot, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(expectedEnvironment, AppPaths.ActiveEnvironmentId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _lastServerRuntimeState = state;
                UpdateServerRuntimeUi();
            }
            catch (Exception ex)
            {
                // On failure the previous cached state is kept and only the app log records the
                // error.
                AppLog.Write("Background Fika server status refresh failed: " + ex);
            }
            finally
            {
                // Resetting in finally means a thrown poll never blocks all later polls.
                Interlocked.Exchange(ref _serverStatusPollInFlight, 0);
            }
        }

        /// <summary>
        /// Renders the runtime panel from the cached state and current settings. Configured,
        /// verified and busy each disable the controls in turn, with a message explaining which one
        /// applies.
        /// </summary>
        private void UpdateServerRuntimeUi()
        {
            if (ServerRuntimePanel is null)
                return;

            if (!IsServerManager)
            {
                ServerRuntimePanel.Visibility = Visibility.Collapsed;
                return;
            }

            ServerRuntimePanel.Visibility = Visibility.Visible;
            ServerRuntimeEnvironmentText.Text = _environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason
                ? "RAID SEASON"
                : "SPT FIKA";

            // An environment counts as configured only if it also has a non-blank install path.
            var configured = _settings.Settings.CurrentEnvironment.Configured &&
                !string.IsNullOrWhiteSpace(_settings.Settings.CurrentEnvironment.InstallPath);
            var active = AppPaths.IsServerMode;
            var busy = _modSync?.IsBusy == true || _sptUpdate?.IsBusy == true || _serverRuntimeBusy;

            if (!configured)
            {
                ServerSptProcessStatusText.Text = "Not configured";
                ServerHeadlessProcessStatusText.Text = "Not configured";
                ServerHttpPortText.Text = "—";
                ServerHeadlessProfileText.Text = "—";
                ServerRuntimeMessageText.Text = "Configure the selected Fika server environment first.";
                StartServerButton.IsEnabled = StopServerButton.IsEnabled = RestartServerButton.IsEnabled = false;
                return;
            }

            // Before any successful poll, both processes are assumed stopped and the port comes
            // from the config cache.
            var state = _lastServerRuntimeState ?? new FikaServerRuntimeState(
                false,
                false,
                FikaServerConfigService.GetCachedSptHttpPort(),
                Array.Empty<string>());

            ServerSptProcessStatusText.Text = state.SptServerRunning ? "● Running" : "○ Stopped";
            ServerHeadlessProcessStatusText.Text = state.HeadlessManagerRunning ? "● Running" : "○ Stopped";
            // Running processes use the accent brush; stopped ones use a muted colour chosen by
            // theme.
            ServerSptProcessStatusText.Foreground = state.SptServerRunning
                ? AccentBrush()
                : new SolidColorBrush(ParseColor(_settings.Settings.Theme == "light" ? "#5E6870" : "#9AA7AE"));
            ServerHeadlessProcessStatusText.Foreground = state.HeadlessManagerRunning
                ? AccentBrush()
                : new SolidColorBrush(ParseColor(_settings.Settings.Theme == "light" ? "#5E6870" : "#9AA7AE"));
            ServerHttpPortText.Text = state.HttpPort.ToString();

            var profile = _settings.Settings.CurrentEnvironment;
            // Shows the profile id if set, otherwise the profile file's name without its folder,
            // otherwise "Not verified".
            ServerHeadlessProfileText.Text = !string.IsNullOrWhiteSpace(profile.FikaHeadlessProfileId)
                ? profile.FikaHeadlessProfileId
                : !string.IsNullOrWhiteSpace(profile.FikaHeadlessProfileFile)
                    ? Path.GetFileName(profile.FikaHeadlessProfileFile)
                    : "Not verified";

            if (!active)
            {
                ServerRuntimeMessageText.Text = "Verify the Fika headless profile before using server runtime controls.";
                StartServerButton.IsEnabled = StopServerButton.IsEnabled = RestartServerButton.IsEnabled = false;
                return;
            }

            // Keep a clear, calm status line visible whenever server controls
            // are temporarily locked by another manager operation.
            if (_serverRuntimeBusy)
                ServerRuntimeMessageText.Text = "Server runtime operation in progress…";
            else if (_modSync?.IsBusy == true || _sptUpdate?.IsBusy == true)
                ServerRuntimeMessageText.Text = "Runtime controls are locked while an update operation is active.";
            else
                ServerRuntimeMessageText.Text = "Controls affect only the selected server environment. Stop/Restart are blocked while players are connected.";

            // Start is blocked once the full stack runs, while Stop and Restart need any part
            // running. A state with AnyRunning true and FullStackRunning false therefore enables
            // all three buttons.
            StartServerButton.IsEnabled = !busy && !state.FullStackRunning;
            StopServerButton.IsEnabled = !busy && state.AnyRunning;
            RestartServerButton.IsEnabled = !busy && state.AnyRunning;
        }

        /// <summary>
        /// Runs one manual runtime action for the active environment. Any action string other than
        /// "start" or "stop" is treated as restart.
        /// </summary>
        private async Task RunServerRuntimeActionAsync(string action)
        {
            // Re-checks the guards at click time, since the button state may be stale by the time
            // the handler runs.
            if (!IsServerManager || !AppPaths.IsServerMode || _serverRuntimeBusy || _modSync.IsBusy || _sptUpdate.IsBusy)
                return;

            // The id is captured once so the operation status is set and cleared on the same
            // environment even if the active one changes meanwhile.
            var environmentId = AppPaths.ActiveEnvironmentId;
            // The flag is set before the availability refresh so every action button is disabled
            // for the duration.
            _serverRuntimeBusy = true;
            UpdateActionAvailability();

            try
            {
                bool ok;
                switch (action)
                {
                    case "start":
                        AppendLog("Manual server start requested for " + _environments.ActiveDisplayName + ".");
                        RuntimeStatusService.SetOperation(environmentId, RuntimeOperationKind.Starting);
                        ok = await Task.Run(() => FikaServerRuntimeService.StartStackAsync(AppendLog));
                        break;
                    case "stop":
                        AppendLog("Manual server stop requested for " + _environments.ActiveDisplayName + ".");
                        RuntimeStatusService.SetOperation(environmentId, RuntimeOperationKind.Stopping);
                        ok = await Task.Run(() => FikaServerRuntimeService.StopStackAsync(AppendLog, true));
                        break;
                    default:
                        AppendLog("Manual server restart requested for " + _environments.ActiveDisplayName + ".");
                        RuntimeStatusService.SetOperation(environmentId, RuntimeOperationKind.Restarting);
                        ok = await Task.Run(() => FikaServerRuntimeService.StopStackAsync(AppendLog, true));
                        // Restart starts the stack again only if the stop reported success;
                        // otherwise ok stays false and the start is skipped.
                        if (ok)
                        {
                            RuntimeStatusService.SetOperation(environmentId, RuntimeOperationKind.Starting);
                            ok = await Task.Run(() => FikaServerRuntimeService.StartStackAsync(AppendLog));
                        }
                        break;
                }

                if (!ok)
                {
                    ServerRuntimeMessageText.Text = "The requested server runtime action did not complete. See Activity Log for details.";
                }
            }
            catch (Exception ex)
            {
                // The short message goes to the activity log and a dialog, while the full
                // exception goes to the app log.
                AppendLog("❌ Server runtime action failed: " + ex.Message);
                AppLog.Write(ex.ToString());
                await ShowErrorAsync("Fika Server Runtime", ex.Message);
            }
            finally
            {
                // The busy flag is cleared before the forced refresh so UpdateServerRuntimeUi
                // re-enables buttons from the new state.
                RuntimeStatusService.ClearOperation(environmentId);
                _serverRuntimeBusy = false;
                await RefreshServerRuntimeStateAsync(force: true);
                await RefreshEnvironmentRuntimeCardsAsync(force: true);
                UpdateActionAvailability();
            }
        }

        /// <summary>
        /// async void is required for event handlers; RunServerRuntimeActionAsync catches its own
        /// exceptions.
        /// </summary>
        private async void StartServer_Click(object sender, RoutedEventArgs e) =>
            await RunServerRuntimeActionAsync("start");

        private async void StopServer_Click(object sender, RoutedEventArgs e) =>
            await RunServerRuntimeActionAsync("stop");

        private async void RestartServer_Click(object sender, RoutedEventArgs e) =>
            await RunServerRuntimeActionAsync("restart");

        /// <summary>
        /// Subscribes the window to the mod sync service. Log lines and progress values are queued
        /// for FlushActivityUi, while busy and completion changes are marshalled through Ui.
        /// </summary>
        private void BindModSync()
        {
            _modSync.Log += AppendLog;

            // Never mutate WinUI controls from the sync worker thread; queue the
            // latest value and flush a batch on the UI dispatcher.
            _modSync.Status += QueueModStatus;
            _modSync.FileProgress += QueueFileProgress;
            _modSync.CurrentFileChanged += QueueCurrentFile;
            _modSync.TotalProgress += QueueTotalProgress;

            // When a sync finishes on the server manager, the runtime state is re-polled with
            // force, because polls were skipped while the sync was busy.
            _modSync.BusyChanged += busy => Ui(() =>
            {
                UpdateActionAvailability();
                if (!busy && IsServerManager)
                    _ = RefreshServerRuntimeStateAsync(force: true);
            });

            // Completion handling runs on the UI thread and awaits OnModSyncCompletedAsync there.
            _modSync.Completed += result => Ui(async () => await OnModSyncCompletedAsync(result));
        }

        private void BindSptUpdate()
        {
            _sptUpdate.Log += AppendLog;
            _sptUpdate.StatusChanged += s => Ui(() => SptStatusText.Text = s);
            // Progress arrives as a fraction and is scaled to a clamped percent: 0.42 becomes 42,
            // and 1.3 becomes 100.
            _sptUpdate.ProgressChanged += p => Ui(() => SptProgress.Value = Math.Clamp(p * 100, 0, 100));
            _sptUpdate.BusyChanged += _ => Ui(UpdateActionAvailability);
        }

        /// <summary>
        /// Runs the action inline when already on the window's dispatcher thread; otherwise it is
        /// queued there and runs later.
        /// </summary>
        private void Ui(Action action)
        {
            if (DispatcherQueue.HasThreadAccess)
                action();
            else
                DispatcherQueue.TryEnqueue(() => action());
        }

        /// <summary>
        /// Only the latest value is kept; values reported between two flushes overwrite each other
        /// and only the last is shown.
        /// </summary>
        private void QueueModStatus(string status)
        {
            lock (_modSyncUiGate)
                _pendingModStatus = status;
        }

        private void QueueCurrentFile(string file)
        {
            lock (_modSyncUiGate)
                _pendingCurrentFile = file;
        }

        private void QueueFileProgress(double progress)
        {
            lock (_modSyncUiGate)
                _pendingFileProgress = progress;
        }

        /// <summary>
        /// Current and total are stored as one tuple so a flush never pairs a count from one report
        /// with a total from another.
        /// </summary>
        private void QueueTotalProgress(int current, int total)
        {
            lock (_modSyncUiGate)
                _pendingTotalProgress = (current, total);
        }

        /// <summary>
        /// Filters, sanitizes and timestamps a log line, then queues it for FlushActivityUi. Lines
        /// starting with "✅ Updated:" are dropped entirely. The timestamp is taken when the line is
        /// queued, not when it is displayed.
        /// </summary>
        private void AppendLog(string line)
        {
            if (line.StartsWith("✅ Updated:", StringComparison.OrdinalIgnoreCase))
                return;

            var visibleLine = SanitizeVisibleLogLine(line);

            // Do not touch the WinUI TextBox from a worker thread, and do not
            // post one closure per log line; lines are flushed in batches.
            _pendingActivityLogLines.Enqueue($"[{DateTime.Now:HH:mm:ss}] {visibleLine}");
        }

        /// <summary>
        /// Applies the queued log lines and the latest pending status and progress values to the
        /// controls, so it must run where those controls may be touched. It takes at most
        /// MaxActivityLogLinesPerFlush lines per call; any remainder stays queued for the next
        /// call.
        /// </summary>
        private void FlushActivityUi()
        {
            var newLines = new List<string>();
            while (newLines.Count < MaxActivityLogLinesPerFlush && _pendingActivityLogLines.TryDequeue(out var line))
            {
                _visibleActivityLogLines.Add(line);
                newLines.Add(line);
            }

            string? modStatus;
            string? currentFile;
            double? fileProgress;
            (int Current, int Total)? totalProgress;
            // The snapshot and the reset happen under one lock, so each reported value is applied
            // once, and null means nothing new since the last flush.
            lock (_modSyncUiGate)
            {
                modStatus = _pendingModStatus;
                currentFile = _pendingCurrentFile;
                fileProgress = _pendingFileProgress;
                totalProgress = _pendingTotalProgress;
                _pendingModStatus = null;
                _pendingCurrentFile = null;
                _pendingFileProgress = null;
                _pendingTotalProgress = null;
            }

            if (modStatus is not null)
                ModStatusText.Text = modStatus;

            // An empty or whitespace file name is shown as a dash.
            if (currentFile is not null)
                CurrentFileText.Text = string.IsNullOrWhiteSpace(currentFile) ? "—" : currentFile;

            if (fileProgress is not null)
                FileProgress.Value = Math.Clamp(fileProgress.Value * 100, 0, 100);

            if (totalProgress is not null)
            {
                var (current, total) = totalProgress.Value;
                OverallCountText.Text = $"{current}/{total}";
                // A total of 0 or less shows 0 and avoids dividing by zero; current 3 of total 12
                // gives 25.
                OverallProgress.Value = total <= 0 ? 0 : Math.Clamp((double)current / total * 100, 0, 100);
            }

            // Status and progress have already been applied above, so returning here skips only
            // the text-box work.
            if (newLines.Count == 0)
                return;

            // Past the trim threshold, the oldest lines are removed down to
            // MaxVisibleActivityLogLines and the whole text is rebuilt. Otherwise only the new
            // lines are appended to the existing text.
            if (_visibleActivityLogLines.Count > ActivityLogTrimThreshold)
            {
                _visibleActivityLogLines.RemoveRange(0, _visibleActivityLogLines.Count - MaxVisibleActivityLogLines);
                ActivityLogBox.Text = string.Join(Environment.NewLine, _visibleActivityLogLines);
            }
            else
            {
                var appended = string.Join(Environment.NewLine, newLines);
                ActivityLogBox.Text = string.IsNullOrEmpty(ActivityLogBox.Text)
                    ? appended
                    : ActivityLogBox.Text + Environment.NewLine + appended;
            }

            // Moving the caret to the end keeps the text box from holding the view at an earlier
            // selection.
            ActivityLogBox.SelectionStart = ActivityLogBox.Text.Length;
            ActivityLogBox.SelectionLength = 0;

            // At most one low-priority scroll is pending at a time; the flag is cleared when it
            // runs, so later flushes can queue another.
            if (!_activityLogScrollQueued)
            {
                _activityLogScrollQueued = true;
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    _activityLogScrollQueued = false;
                    ScrollActivityLogToEnd();
                });
            }
        }

        /// <summary>
        /// Replaces each http or https URL, up to whitespace or a closing bracket, with "[Remote
        /// Source]". The manifest-fetch line then becomes just "Fetching manifest...". A null line
        /// returns an empty string, and a whitespace-only line is returned unchanged.
        /// </summary>
        private static string SanitizeVisibleLogLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return line ?? string.Empty;

            var sanitized = Regex.Replace(line, @"https?://[^\s)\]}>]+", "[Remote Source]", RegexOptions.IgnoreCase);
            if (sanitized.Contains("Fetching manifest: [Remote Source]", StringComparison.OrdinalIgnoreCase))
            {
                sanitized = sanitized.Replace(
                    "Fetching manifest: [Remote Source]",
                    "Fetching manifest...",
                    StringComparison.OrdinalIgnoreCase);
            }
            return sanitized;
        }

        private void ScrollActivityLogToEnd()
        {
            try
            {
                // If no scroll viewer is found, nothing happens.
                var scrollViewer = FindScrollViewer(ActivityLogBox);
                scrollViewer?.ChangeView(null, scrollViewer.ScrollableHeight, null, true);
            }
            catch
            {
                // Leaving the scroll position unchanged is safer than crashing.
            }
        }

        /// <summary>
        /// Copies the stored settings into the settings controls. _loadingSettingsUi is true only
        /// for the duration and is reset in finally even if an assignment throws.
        /// </summary>
        private void LoadSettingsUi()
        {
            _loadingSettingsUi = true;
            try
            {
                StartWithWindowsCheck.IsChecked = _settings.Settings.StartWithWindows;
                StartWithWindowsCheck.IsEnabled = WindowsIntegrationService.IsStartupEligibleInstallation();
                TrayOnCloseCheck.IsChecked = _settings.Settings.MinimizeToTrayOnClose;
                WatchLocalModsCheck.IsChecked = _settings.Settings.ModFileWatcherEnabled;
                AutoCheckUpdatesCheck.IsChecked = _settings.Settings.AutoCheckOnLaunch;
                AutoStartModUpdateCheck.IsChecked = _settings.Settings.AutoStartModUpdate;
                // The normalized channel is written back to settings, and "Beta" selects index 1
                // while every other value selects index 0.
                _settings.Settings.UpdateChannel = SelfUpdateService.NormalizeChannel(_settings.Settings.UpdateChannel);
                UpdateChannelCombo.SelectedIndex = _settings.Settings.UpdateChannel == "Beta" ? 1 : 0;
                UpdateChannelDescription.Text = UpdateChannelDescriptionFor(_settings.Settings.UpdateChannel);
                UpdateBothClientsCheck.IsChecked = _settings.Settings.UpdateBothClientEnvironments;

                // A null action is read as "none"; the value is trimmed and lower-cased, and
                // anything other than "launcher" or "game" selects the None radio.
                var mode = (_settings.Settings.ClientPostUpdateAction ?? "none").Trim().ToLowerInvariant();
                PostLauncherRadio.IsChecked = mode == "launcher";
                PostGameRadio.IsChecked = mode == "game";
                PostNoneRadio.IsChecked = mode != "launcher" && mode != "game";

                RefreshPostUpdateSettingsUi();
            }
            finally
            {
                _loadingSettingsUi = false;
            }
        }

        /// <summary>
        /// An unparseable progress colour throws inside ParseColor and is swallowed here, so the
        /// bars keep their previous brushes.
        /// </summary>
        private void ApplyProgressColor()
        {
            try
            {
                var brush = new SolidColorBrush(ParseColor(_settings.Settings.ProgressColor));
                FileProgress.Foreground = brush;
                OverallProgress.Foreground = brush;
                SptProgress.Foreground = brush;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call builds a new brush from the colour for the current theme.
        /// </summary>
        private SolidColorBrush AccentBrush() => new(ParseColor(_settings.Settings.Theme == "light" ? "#319B4B" : "#3CAB58"));
        private SolidColorBrush ButtonBrush() => new(ParseColor(_settings.Settings.Theme == "light" ? "#E8EDF0" : "#1C262D"));

        /// <summary>
        /// Strips surrounding whitespace and any leading '#', requires exactly six hex digits, and
        /// always uses full opacity. For example, "#10FF00" gives red 16, green 255 and blue 0. A
        /// wrong length throws FormatException, and non-hex digits make Convert.ToByte throw.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            hex = hex.Trim().TrimStart('#');
            if (hex.Length != 6)
                throw new FormatException();
            return Color.FromArgb(
                255,
                Convert.ToByte(hex[..2], 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        /// <summary>
        /// Update and Verify share one entry point, and only the verify flag differs.
        /// </summary>
        private void StartModUpdate_Click(object sender, RoutedEventArgs e) => StartModSync(false);
        private void Verify_Click(object sender, RoutedEventArgs e) => StartModSync(true);

        /// <summary>
        /// Validates the environment, runs client pre-checks, then either starts a combined update
        /// of both client environments or a single sync. A second request while a sync or batch
        /// update runs is ignored silently.
        /// </summary>
        private async void StartModSync(bool verify)
        {
            if (_modSync.IsBusy || _batchClientUpdateActive)
                return;

            if (!_environments.IsConfigured(_environments.ActiveKind))
            {
                await ShowErrorAsync("Mod Update", "The active environment is not configured as a valid SPT installation.");
                return;
            }

            // Client pre-checks run only outside simulation; if either the core check or the
            // profile bridge check fails, the sync does not start.
            if (IsClientManager && !_simulation)
            {
                if (!await EnsureFikaCoreForEnvironmentAsync(_environments.ActiveKind, true))
                    return;

                if (!await EnsureAllConfiguredProfileBridgesAsync(true))
                    return;
            }

            // Both clients are updated only for a normal update, never a verify, and only on the
            // client manager with the setting on, RaidSeasonEnabled exactly true, and both Main
            // and RaidSeason configured.
            var updateBothClients = !verify
                && IsClientManager
                && _settings.Settings.UpdateBothClientEnvironments
                && _environments.IsConfigured(EvrivoEnvironmentKind.Main)
                && _settings.Settings.RaidSeasonEnabled == true
                && _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);

            if (updateBothClients)
            {
                await RunBothClientModUpdatesAsync();
                return;
            }

            // StartAsync is not awaited; results arrive through the Completed event bound in
            // BindModSync.
            _modSync.StartAsync(verify, _simulation);
        }
    }
}
