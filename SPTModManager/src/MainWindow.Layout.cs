/*
 * Lays out the main window's workspace tabs and environment cards, animates a highlight segment
 * around the active environment card, and routes tab and environment button clicks to shared
 * activation, configuration and disconnect routines. ConfigureManagerLayout decides from the
 * configured environments whether HostSettingsInServerColumn moves the settings card into the
 * server column, and ShowWorkspace honours that choice through the shared
 * _settingsHostedInServerColumn flag. Window activation and the pulse timer drive
 * UpdateEnvironmentSnake, which advances a shared progress value and rebuilds a polyline with the
 * rounded-rectangle path helpers. The environment configure and disable handlers refuse to run
 * while a long operation is busy, and startup, Fika role changes and the minimum window size are
 * also handled here.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using SPTModManager.Models;
using SPTModManager.Services;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Credentials.UI;
using WinRT.Interop;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Chooses between two layouts. The server-column layout is used only in a server manager with
    /// exactly one environment configured, because of the XOR: Main configured and RaidSeason not
    /// gives preferServerLayout true, while both or neither give false. In that layout the settings
    /// tab column is zeroed, the settings card is hosted in the server column, and the one visible
    /// environment card is placed in column 2.
    /// </summary>
    private void ConfigureManagerLayout(bool mainConfigured, bool raidConfigured)
    {
        SptWorkspaceTabButton.Content = IsServerManager ? "Server" : "SPT";

        bool preferServerLayout = IsServerManager && (mainConfigured ^ raidConfigured);
        bool bothConfigured = IsServerManager && mainConfigured && raidConfigured;

        if (preferServerLayout)
        {
            HostSettingsInServerColumn(true);
            ServerSettingsHost.Visibility = Visibility.Visible;
            SettingsWorkspaceTabButton.Visibility = Visibility.Collapsed;
            SettingsTabColumn.Width = new GridLength(0);
            ModsTabColumn.Width = new GridLength(1, GridUnitType.Star);
            SptTabColumn.Width = new GridLength(1, GridUnitType.Star);
            // Settings can no longer be picked from a tab in this layout, so an active Settings
            // workspace is switched to Mods rather than left selected with no tab.
            if (_activeWorkspace == WorkspaceKind.Settings)
            {
                ShowWorkspace(WorkspaceKind.Mods);
            }

            MainEnvironmentCardContainer.Visibility = mainConfigured ? Visibility.Visible : Visibility.Collapsed;
            RaidSeasonEnvironmentCardContainer.Visibility = raidConfigured ? Visibility.Visible : Visibility.Collapsed;

            // Whichever environment is the configured one, its card goes to column 2 here.
            if (mainConfigured)
            {
                Grid.SetColumn(MainEnvironmentCardContainer, 2);
            }
            if (raidConfigured)
            {
                Grid.SetColumn(RaidSeasonEnvironmentCardContainer, 2);
            }
        }
        else
        {
            // Default layout: the settings card goes back to the workspace panel, all three tabs
            // share the width equally, and each card returns to its fixed column. Client managers
            // always show both cards; server managers show only configured ones.
            HostSettingsInServerColumn(false);
            ServerSettingsHost.Visibility = Visibility.Collapsed;
            SettingsWorkspaceTabButton.Visibility = Visibility.Visible;
            SettingsTabColumn.Width = new GridLength(1, GridUnitType.Star);
            ModsTabColumn.Width = new GridLength(1, GridUnitType.Star);
            SptTabColumn.Width = new GridLength(1, GridUnitType.Star);

            Grid.SetColumn(MainEnvironmentCardContainer, 1);
            Grid.SetColumn(RaidSeasonEnvironmentCardContainer, 2);
            MainEnvironmentCardContainer.Visibility = IsServerManager ? (mainConfigured ? Visibility.Visible : Visibility.Collapsed) : Visibility.Visible;
            RaidSeasonEnvironmentCardContainer.Visibility = IsServerManager ? (raidConfigured ? Visibility.Visible : Visibility.Collapsed) : Visibility.Visible;
        }

        // Both configured in a server manager takes the else branch above, since the XOR is false,
        // and this keeps the server settings host collapsed for that case.
        if (bothConfigured)
        {
            ServerSettingsHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Moves the single SettingsCard element between the workspace panel and the server settings
    /// host. A XAML element can have only one parent, so it is detached from the old parent before
    /// being attached to the new one, and the early return keeps a repeated call with the same
    /// value from re-running the move.
    /// </summary>
    private void HostSettingsInServerColumn(bool hostInServerColumn)
    {
        if (hostInServerColumn == _settingsHostedInServerColumn)
        {
            return;
        }

        if (hostInServerColumn)
        {
            WorkspaceContentHost.Children.Remove(SettingsCard);
            ServerSettingsHost.Child = SettingsCard;
            SettingsCard.Visibility = Visibility.Visible;
            _settingsHostedInServerColumn = true;
            return;
        }

        ServerSettingsHost.Child = null;
        WorkspaceContentHost.Children.Add(SettingsCard);
        // Back in the workspace panel, the card is visible only when Settings is the active
        // workspace, matching what ShowWorkspace sets.
        SettingsCard.Visibility = _activeWorkspace == WorkspaceKind.Settings ? Visibility.Visible : Visibility.Collapsed;
        _settingsHostedInServerColumn = false;
    }

    /// <summary>
    /// Draws one animation frame. A canvas is shown only while the window has focus and its
    /// environment is both the active kind and configured, so at most one is shown at a time. Each
    /// frame with a visible canvas adds 5 to _environmentSnakeProgress, the head distance along the
    /// card outline, so the segment moves 5 units per call.
    /// </summary>
    private void UpdateEnvironmentSnake()
    {
        // Does nothing while the named canvases are not yet available.
        if (MainEnvironmentSnakeCanvas is null || RaidSeasonEnvironmentSnakeCanvas is null)
        {
            return;
        }

        EvrivoEnvironmentKind activeKind = _environments.ActiveKind;
        bool showMain = _windowHasFocus &&
                        activeKind == EvrivoEnvironmentKind.Main &&
                        _environments.IsConfigured(EvrivoEnvironmentKind.Main);
        bool showRaidSeason = _windowHasFocus &&
                              activeKind == EvrivoEnvironmentKind.RaidSeason &&
                              _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);

        MainEnvironmentSnakeCanvas.Opacity = showMain ? 1 : 0;
        RaidSeasonEnvironmentSnakeCanvas.Opacity = showRaidSeason ? 1 : 0;

        // Progress is not advanced while nothing is shown, so the segment resumes from where it
        // stopped.
        if (!showMain && !showRaidSeason)
        {
            return;
        }

        _environmentSnakeProgress += 5;
        if (showMain)
        {
            PositionSnakeSegment(MainEnvironmentCardContainer, MainEnvironmentSnakeSegment, _environmentSnakeProgress);
        }
        if (showRaidSeason)
        {
            PositionSnakeSegment(RaidSeasonEnvironmentCardContainer, RaidSeasonEnvironmentSnakeSegment, _environmentSnakeProgress);
        }
    }

    /// <summary>
    /// Builds the polyline for one card. The outline is the card shrunk by normalInset on every
    /// side, and the segment covers 86% of that perimeter, ending at headDistance. Example: a 200
    /// by 100 card gives width 197, height 97, radius 5.5, perimeter 2*186 + 2*86 + 2π*5.5 ≈ 578.6,
    /// segment length ≈ 497.6 and 100 steps.
    /// </summary>
    private static void PositionSnakeSegment(FrameworkElement card, Polyline segment, double headDistance)
    {
        const double normalInset = 1.5;

        double width = Math.Max(1, card.ActualWidth - normalInset * 2);
        double height = Math.Max(1, card.ActualHeight - normalInset * 2);
        // An unmeasured card reports zero size; Math.Max keeps the sizes positive, and this check
        // clears the segment instead of drawing on a near-empty outline.
        if (width <= 4 || height <= 4)
        {
            segment.Points.Clear();
            return;
        }

        // The radius is 7 minus the inset, 5.5, lowered to half the shorter side on small cards so
        // the straight edges keep a non-negative length.
        double radius = Math.Clamp(7 - normalInset, 0, Math.Min(width, height) * 0.5);
        double perimeter = RoundedRectanglePerimeter(width, height, radius);
        if (perimeter <= 4)
        {
            segment.Points.Clear();
            return;
        }

        double length = perimeter * 0.86;
        // The tail goes negative while progress is small; PointOnRoundedRectangle wraps any
        // distance onto the outline, so both negative and ever-growing values are handled.
        double tailDistance = headDistance - length;
        PointCollection points = segment.Points;
        points.Clear();

        // Points are sampled about every 5 units of length, with at least 2 steps.
        int steps = Math.Max(2, (int)Math.Ceiling(length / 5));
        // i runs to steps inclusive, giving steps + 1 points so both tail and head are included;
        // each point is shifted back by the inset into card coordinates.
        for (int i = 0; i <= steps; i++)
        {
            double fraction = i / (double)steps;
            Point p = PointOnRoundedRectangle(tailDistance + length * fraction, width, height, radius);
            points.Add(new Point(p.X + normalInset, p.Y + normalInset));
        }
    }

    /// <summary>
    /// Two pairs of straight edges plus four quarter arcs, which together make one full circle of
    /// the given radius.
    /// </summary>
    private static double RoundedRectanglePerimeter(double width, double height, double radius)
    {
        double horizontal = Math.Max(0, width - radius * 2);
        double vertical = Math.Max(0, height - radius * 2);
        return horizontal * 2 + vertical * 2 + Math.PI * 2 * radius;
    }

    /// <summary>
    /// Maps a distance to a point, starting on the top edge just after the top-left corner and
    /// going clockwise in screen coordinates, where y grows downward. Each section subtracts its
    /// length from d, and the last arc takes whatever remains. Example: width 197, height 97,
    /// radius 5.5 and distance 200 leave d = 14 after the 186-long top edge and about 5.36 after
    /// the 8.64-long arc, giving (197, 10.86) on the right edge.
    /// </summary>
    private static Point PointOnRoundedRectangle(double distance, double width, double height, double radius)
    {
        double horizontal = Math.Max(0, width - radius * 2);
        double vertical = Math.Max(0, height - radius * 2);
        double quarter = Math.PI * 0.5 * radius;
        double perimeter = horizontal * 2 + vertical * 2 + quarter * 4;
        // C# % keeps the dividend's sign, so a tail distance of -50 stays -50 here and is shifted
        // up by one perimeter. The only caller passes perimeters above 4, so this never divides by
        // zero.
        double d = distance % perimeter;
        if (d < 0)
        {
            d += perimeter;
        }

        if (d <= horizontal)
        {
            return new Point(radius + d, 0);
        }
        d -= horizontal;

        if (d <= quarter)
        {
            // Angles use screen orientation: -π/2 points straight up from the corner centre, so
            // this arc sweeps from the top edge round to the right edge. Math.Max keeps the
            // division defined for a zero radius.
            double angle = -Math.PI * 0.5 + (d / Math.Max(quarter, 0.0001) * (Math.PI * 0.5));
            return new Point(width - radius + Math.Cos(angle) * radius, radius + Math.Sin(angle) * radius);
        }
        d -= quarter;

        if (d <= vertical)
        {
            return new Point(width, radius + d);
        }
        d -= vertical;

        if (d <= quarter)
        {
            double angle = 0 + (d / Math.Max(quarter, 0.0001) * (Math.PI * 0.5));
            return new Point(width - radius + Math.Cos(angle) * radius,
                             height - radius + Math.Sin(angle) * radius);
        }
        d -= quarter;

        if (d <= horizontal)
        {
            return new Point(width - radius - d, height);
        }
        d -= horizontal;

        if (d <= quarter)
        {
            double angle = Math.PI * 0.5 + (d / Math.Max(quarter, 0.0001) * (Math.PI * 0.5));
            return new Point(radius + Math.Cos(angle) * radius,
                             height - radius + Math.Sin(angle) * radius);
        }
        d -= quarter;

        if (d <= vertical)
        {
            return new Point(0, height - radius - d);
        }
        d -= vertical;

        // The remaining distance lies on the top-left arc, sweeping from π (left) to 3π/2 (up),
        // which closes the loop at the starting point.
        double lastAngle = Math.PI + (d / Math.Max(quarter, 0.0001) * (Math.PI * 0.5));
        return new Point(radius + Math.Cos(lastAngle) * radius,
                         radius + Math.Sin(lastAngle) * radius);
    }

    /// <summary>
    /// Creates a new brush on each call, choosing the first colour only when the theme setting is
    /// exactly "light" and the second for any other value.
    /// </summary>
    private Microsoft.UI.Xaml.Media.SolidColorBrush CardBorderBrush()
    {
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseColor(_settings.Settings.Theme == "light" ? "#C8D1D6" : "#2A3740"));
    }

    /// <summary>
    /// The single place that switches the visible workspace and tab indicators. While the settings
    /// card is hosted in the server column, it stays visible whatever the workspace, its indicator
    /// stays hidden, and a request for Settings becomes Mods. Showing Spt refreshes the server
    /// runtime display, and any state where settings are visible refreshes the post-update settings
    /// view.
    /// </summary>
    private void ShowWorkspace(WorkspaceKind workspace)
    {
        // Returns without changes while the named elements are not yet available.
        if (ModsWorkspace is null || SptWorkspace is null || SettingsCard is null)
        {
            return;
        }

        if (_settingsHostedInServerColumn && workspace == WorkspaceKind.Settings)
        {
            workspace = WorkspaceKind.Mods;
        }

        _activeWorkspace = workspace;
        ModsWorkspace.Visibility = workspace == WorkspaceKind.Mods ? Visibility.Visible : Visibility.Collapsed;
        SptWorkspace.Visibility = workspace == WorkspaceKind.Spt ? Visibility.Visible : Visibility.Collapsed;
        SettingsCard.Visibility = _settingsHostedInServerColumn || workspace == WorkspaceKind.Settings
            ? Visibility.Visible
            : Visibility.Collapsed;
        ModsWorkspaceTabIndicator.Visibility = workspace == WorkspaceKind.Mods ? Visibility.Visible : Visibility.Collapsed;
        SptWorkspaceTabIndicator.Visibility = workspace == WorkspaceKind.Spt ? Visibility.Visible : Visibility.Collapsed;
        SettingsWorkspaceTabIndicator.Visibility = !_settingsHostedInServerColumn && workspace == WorkspaceKind.Settings
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (workspace == WorkspaceKind.Spt)
        {
            UpdateServerRuntimeUi();
        }

        if (_settingsHostedInServerColumn || workspace == WorkspaceKind.Settings)
        {
            RefreshPostUpdateSettingsUi();
        }
    }

    private void ModsWorkspaceTabButton_Click(object sender, RoutedEventArgs e) => ShowWorkspace(WorkspaceKind.Mods);

    private void SptWorkspaceTabButton_Click(object sender, RoutedEventArgs e) => ShowWorkspace(WorkspaceKind.Spt);

    private void SettingsWorkspaceTabButton_Click(object sender, RoutedEventArgs e) => ShowWorkspace(WorkspaceKind.Settings);

    /// <summary>
    /// Turns off the mod and SPT action buttons together and puts the same message in both status
    /// lines.
    /// </summary>
    private void DisableEnvironmentActions(string message)
    {
        StartModUpdateButton.IsEnabled = false;
        VerifyButton.IsEnabled = false;
        SptLauncherButton.IsEnabled = false;
        SptUpdateButton.IsEnabled = false;
        SptRollbackButton.IsEnabled = false;
        ModStatusText.Text = message;
        SptStatusText.Text = message;
    }

    /// <summary>
    /// Uses the one-argument call, unlike the configure handlers, which pass false.
    /// </summary>
    private async void MainEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        await ActivateEnvironmentAsync(EvrivoEnvironmentKind.Main);
    }

    private async void RaidSeasonEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        await ActivateEnvironmentAsync(EvrivoEnvironmentKind.RaidSeason);
    }

    /// <summary>
    /// Folder changes are blocked while any long operation runs; during a new install its progress
    /// window is also brought forward so the running work is visible.
    /// </summary>
    private async void ConfigureMainButton_Click(object sender, RoutedEventArgs e)
    {
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy || _newInstallInProgress)
        {
            if (_newInstallInProgress)
            {
                _newInstallProgressWindow?.Activate();
            }

            await ShowInfoAsync("Configure Environment", "Finish the active mod/SPT/server runtime/new-install operation before changing managed installation folders.");
            return;
        }

        // A client manager without a configured Main environment goes through the first-time setup
        // flow; every other case, including every server manager, goes through the selection flow
        // with titles chosen by manager type.
        bool configured = !IsServerManager && !_environments.IsConfigured(EvrivoEnvironmentKind.Main)
            ? await EnsureEnvironmentSetupAsync(EvrivoEnvironmentKind.Main, "Add SPT FIKA", "Select the root folder for the SPT FIKA installation.")
            : await ConfigureEnvironmentSelectionAsync(EvrivoEnvironmentKind.Main, IsServerManager,
                IsServerManager ? "Configure SPT FIKA Server" : "Configure SPT FIKA",
                IsServerManager ? "Select the root folder for the SPT FIKA server installation." : "Select the root folder for the SPT FIKA installation.",
                false);
        if (configured)
        {
            if (IsServerManager)
            {
                _settings.Settings.ServerAdditionalEnvironmentPrompted = true;
            }

            // No confirmation is shown on this activation.
            await ActivateEnvironmentAsync(EvrivoEnvironmentKind.Main, false);
        }
    }

    private async void ConfigureRaidSeasonButton_Click(object sender, RoutedEventArgs e)
    {
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy || _newInstallInProgress)
        {
            if (_newInstallInProgress)
            {
                _newInstallProgressWindow?.Activate();
            }

            await ShowInfoAsync("Configure Environment", "Finish the active mod/SPT/server runtime/new-install operation before changing managed installation folders.");
            return;
        }

        // RaidSeasonEnabled is set and saved before the dialog opens, so a client that cancels
        // still has Raid Season enabled, and the else branch below refreshes the UI to show that
        // state.
        if (!IsServerManager && _settings.Settings.RaidSeasonEnabled != true)
        {
            _settings.Settings.RaidSeasonEnabled = true;
            _settings.Save();
        }

        // Same split as the Main handler: first-time setup for an unconfigured client environment,
        // the selection flow otherwise.
        bool configured = !IsServerManager && !_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason)
            ? await EnsureEnvironmentSetupAsync(EvrivoEnvironmentKind.RaidSeason, "Add Raid Season", "Select the root folder for the separate Raid Season SPT installation.")
            : await ConfigureEnvironmentSelectionAsync(EvrivoEnvironmentKind.RaidSeason, IsServerManager,
                IsServerManager ? "Configure Raid Season Server" : "Configure Raid Season",
                IsServerManager ? "Select the root folder for the Raid Season Fika server installation." : "Select the root folder for the separate Raid Season SPT installation.",
                false);
        if (configured)
        {
            _settings.Settings.RaidSeasonEnabled = true;
            if (IsServerManager)
            {
                _settings.Settings.ServerAdditionalEnvironmentPrompted = true;
            }
            _settings.Save();
            await ActivateEnvironmentAsync(EvrivoEnvironmentKind.RaidSeason, false);
        }
        else
        {
            UpdateEnvironmentUi();
        }
    }

    private async void CopySptFikaSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await CopyGameSettingsToRaidSeasonAsync(fromRaidSeasonSetup: false);
    }

    /// <summary>
    /// A server manager must keep at least one environment, so Main can be dropped only while
    /// RaidSeason is configured. If Main is active, RaidSeason is activated first so the
    /// environment being removed is never the active one; client managers disconnect instead.
    /// </summary>
    private async void DisableMainServerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy)
        {
            await ShowInfoAsync("SPT FIKA", "Finish the active mod/SPT/server runtime operation before changing managed environments.");
            return;
        }

        if (IsServerManager)
        {
            if (!_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason))
            {
                await ShowInfoAsync("SPT FIKA Server", "SPT FIKA is the only server managed by this EVRIVO. A server manager must manage SPT FIKA, Raid Season, or both; it cannot manage neither.");
                return;
            }

            bool stopManaging = await ConfirmAsync(
                "Stop managing SPT FIKA?",
                "EVRIVO will stop showing and updating the SPT FIKA server from this manager. No SPT, mod, profile, or marker files will be deleted.");
            if (!stopManaging)
            {
                return;
            }

            if (_environments.ActiveKind == EvrivoEnvironmentKind.Main)
            {
                await ActivateEnvironmentAsync(EvrivoEnvironmentKind.RaidSeason, false);
            }

            // StopManagingServerEnvironment reports failure through its out parameter, and the UI
            // is refreshed only on success.
            if (!_environments.StopManagingServerEnvironment(EvrivoEnvironmentKind.Main, out string failure))
            {
                await ShowErrorAsync("SPT FIKA Server", failure);
                return;
            }

            UpdateEnvironmentUi();
            AppendLog("SPT FIKA server removed from this EVRIVO manager. No SPT FIKA server files were changed.");
            return;
        }

        await DisconnectClientEnvironmentAsync(EvrivoEnvironmentKind.Main);
    }

    /// <summary>
    /// Mirrors the Main handler for servers. For clients, a configured RaidSeason is disconnected,
    /// while an unconfigured but enabled one can be hidden after confirmation; if it is neither
    /// configured nor enabled, nothing happens.
    /// </summary>
    private async void DisableRaidSeasonButton_Click(object sender, RoutedEventArgs e)
    {
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy)
        {
            await ShowInfoAsync("Raid Season", "Finish the active mod/SPT/server runtime operation before changing managed environments.");
            return;
        }

        if (IsServerManager)
        {
            if (!_environments.IsConfigured(EvrivoEnvironmentKind.Main))
            {
                await ShowInfoAsync("Raid Season Server", "Raid Season is the only server managed by this EVRIVO. A server manager must manage SPT FIKA, Raid Season, or both; it cannot manage neither.");
                return;
            }

            bool stopManaging = await ConfirmAsync(
                "Stop managing Raid Season?",
                "EVRIVO will stop showing and updating the Raid Season server from this manager. No SPT, mod, profile, or marker files will be deleted.");
            if (!stopManaging)
            {
                return;
            }

            if (_environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason)
            {
                await ActivateEnvironmentAsync(EvrivoEnvironmentKind.Main, false);
            }

            if (!_environments.StopManagingServerEnvironment(EvrivoEnvironmentKind.RaidSeason, out string failure))
            {
                await ShowErrorAsync("Raid Season Server", failure);
                return;
            }

            AppendLog("Raid Season server removed from this EVRIVO manager. No Raid Season files were changed.");
            UpdateEnvironmentUi();
            return;
        }

        if (_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason))
        {
            await DisconnectClientEnvironmentAsync(EvrivoEnvironmentKind.RaidSeason);
            return;
        }

        if (_settings.Settings.RaidSeasonEnabled == true)
        {
            bool disable = await ConfirmAsync(
                "Disable Raid Season?",
                "EVRIVO will hide the unconfigured Raid Season environment until you enable it again. No SPT, mod, profile, or settings files will be deleted.");
            if (!disable)
            {
                return;
            }

            _environments.DisableRaidSeason();
            AppendLog("Raid Season management disabled. No Raid Season files were changed.");
            UpdateEnvironmentUi();
        }
    }

    private async void VerifyFikaServer_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureFikaServerRoleAsync();
    }

    /// <summary>
    /// Forwards to the headless role handler with the same sender and arguments.
    /// </summary>
    private void ResetFikaIdentification_Click(object sender, RoutedEventArgs e)
    {
        OnFikaHeadlessRolePrimaryClick(sender, e);
    }

    /// <summary>
    /// Marks the watcher's shutdown as clean before stopping it. Each call has its own try, so a
    /// failure in the first still lets Stop run, and exceptions from both are discarded.
    /// </summary>
    private void PrepareWatcherForRoleChange()
    {
        try { _watcher.MarkCleanShutdown(true); } catch { }
        try { _watcher.Stop(); } catch { }
    }

    /// <summary>
    /// Counterpart to PrepareWatcherForRoleChange: a new session is always started, but watching
    /// resumes only when the setting enables it. Failures are logged and not rethrown, so the role
    /// change goes on.
    /// </summary>
    private void RestoreWatcherForCurrentRole()
    {
        try
        {
            _watcher.InitializeSession();
            if (_settings.Settings.ModFileWatcherEnabled)
            {
                _watcher.Start();
            }
        }
        catch (Exception exception)
        {
            AppLog.Write("Could not reconfigure the local watcher after Fika role change: " + exception);
        }
    }

    /// <summary>
    /// Re-applies UI and background work after a Fika role change, restoring the watcher first.
    /// Server mode turns on the SPT recheck timer, loads the DB tree, and schedules a single auto
    /// update 5 seconds later on the thread pool, skipped if the mode changed or an update is
    /// already running by then. Client mode stops the timer and clears the DB tree and rule items.
    /// </summary>
    private async Task ApplyCurrentFikaRoleAsync()
    {
        RestoreWatcherForCurrentRole();
        ConfigureModeUi();
        UpdateEnvironmentUi();
        AppendLog(_modSync.ModeMessage);

        if (AppPaths.IsServerMode)
        {
            AutoSptRecheckCheck.IsChecked = true;
            _sptTimer.Start();
            await InitializeDbTreeAsync();
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                if (AppPaths.IsServerMode && !_sptUpdate.IsBusy)
                {
                    await _sptUpdate.ServerAutoUpdateOnceAsync();
                }
            });
        }
        else
        {
            _sptTimer.Stop();
            AutoSptRecheckCheck.IsChecked = false;
            DbTree.RootNodes.Clear();
            _dbRuleItems.Clear();
        }

        if (IsServerManager)
        {
            await RefreshServerRuntimeStateAsync();
        }
    }

    /// <summary>
    /// SPT state is refreshed first, then server-mode work runs as in a role change except that the
    /// DB tree loads after the delayed update is scheduled. The update check and mod sync are then
    /// started without being awaited.
    /// </summary>
    private async Task StartupAsync()
    {
        await RefreshSptAsync();
        if (AppPaths.IsServerMode)
        {
            AutoSptRecheckCheck.IsChecked = true;
            _sptTimer.Start();
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                if (AppPaths.IsServerMode && !_sptUpdate.IsBusy)
                {
                    await _sptUpdate.ServerAutoUpdateOnceAsync();
                }
            });
            await InitializeDbTreeAsync();
        }

        if (_settings.Settings.AutoCheckOnLaunch)
        {
            _ = CheckForUpdatesAsync(false);
        }

        if (_settings.Settings.AutoStartModUpdate)
        {
            // The delay runs on the thread pool, and StartModSync is posted back to the UI thread
            // through DispatcherQueue about 650 ms later.
            _ = Task.Run(async () =>
            {
                await Task.Delay(650);
                DispatcherQueue.TryEnqueue(() => StartModSync(false));
            });
        }
    }

    /// <summary>
    /// Any activation state other than Deactivated counts as focused. Gaining focus starts the
    /// pulse timer and draws one frame at once; losing focus stops the timer and hides both
    /// canvases directly, because no further UpdateEnvironmentSnake call would run to hide them.
    /// </summary>
    private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        _windowHasFocus = args.WindowActivationState != WindowActivationState.Deactivated;
        if (_windowHasFocus)
        {
            _environmentPulseTimer.Start();
            UpdateEnvironmentSnake();
        }
        else
        {
            _environmentPulseTimer.Stop();
            if (MainEnvironmentSnakeCanvas is not null)
            {
                MainEnvironmentSnakeCanvas.Opacity = 0;
            }
            if (RaidSeasonEnvironmentSnakeCanvas is not null)
            {
                RaidSeasonEnvironmentSnakeCanvas.Opacity = 0;
            }
        }
    }

    /// <summary>
    /// Enforces a minimum size of 1180 by 720 for non-maximised windows. Example: a resize to 1000
    /// by 800 is corrected to 1180 by 800, while 1300 by 900 returns unchanged.
    /// </summary>
    private void MainAppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidSizeChange || _mainSizeAdjusting)
        {
            return;
        }

        if (sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized })
        {
            return;
        }

        SizeInt32 current = sender.Size;
        int width = Math.Max(1180, current.Width);
        int height = Math.Max(720, current.Height);
        if (width == current.Width && height == current.Height)
        {
            return;
        }

        // The flag makes this handler ignore size changes caused by its own Resize call, and it is
        // cleared on a later dispatcher turn rather than immediately.
        _mainSizeAdjusting = true;
        sender.Resize(new SizeInt32(width, height));
        DispatcherQueue.TryEnqueue(() => _mainSizeAdjusting = false);
    }
}
