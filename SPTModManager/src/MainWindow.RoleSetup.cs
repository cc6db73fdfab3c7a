/*
 * Handles three role-changing flows for the main window: detaching a client environment, settling
 * which client environments exist and which is active, and verifying the installation as a
 * headless server. Each flow first refuses to run while an install, update, game or server task is
 * busy, then confirms with the user through dialogs before touching state. Shared state is the
 * environment registry in _environments, the persisted settings in _settings, and the file
 * watcher. The watcher is paused before paths or roles change and restored only when the change
 * fails, so it never watches a folder that is being reassigned.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using SPTModManager.Models;
using SPTModManager.Services;
using UiColor = Windows.UI.Color;

namespace SPTModManager
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Removes one environment kind from management without deleting files, switching to the
        /// other kind first when the removed one is active and the other is configured.
        /// </summary>
        private async Task DisconnectClientEnvironmentAsync(EvrivoEnvironmentKind kind)
        {
            // Nothing to do outside client mode or for a kind that has no installation recorded.
            if (!IsClientManager || !_environments.IsConfigured(kind))
                return;

            // A running new install holds the environment state, so its progress window is brought
            // forward instead of proceeding.
            if (_newInstallInProgress)
            {
                _newInstallProgressWindow?.Activate();
                await ShowInfoAsync("Disconnect Installation",
                    "Finish or cancel the active new installation before disconnecting an environment.");
                return;
            }

            if (IsManagedGameRunning())
            {
                await ShowInfoAsync("Disconnect Installation",
                    "Close the game before disconnecting an SPT installation from EVRIVO.");
                return;
            }

            var profile = _environments.Profile(kind);
            var path = profile.InstallPath;
            var displayName = EnvironmentService.DisplayName(kind);
            var message =
                $"EVRIVO will stop managing this installation as {displayName}:\n\n{path}\n\n" +
                "No game files, mods, profiles, or settings will be deleted. The folder can be assigned to SPT FIKA or Raid Season again later.";

            if (!await ConfirmAsync($"Disconnect {displayName}?", message))
                return;

            var wasActive = _environments.ActiveKind == kind;
            // Only two kinds exist, so the other kind is derived by flipping: Main gives
            // RaidSeason, and anything else gives Main.
            var otherKind = kind == EvrivoEnvironmentKind.Main
                ? EvrivoEnvironmentKind.RaidSeason
                : EvrivoEnvironmentKind.Main;
            var otherWasConfigured = _environments.IsConfigured(otherKind);

            // Move away from the environment before removing its paths, so the watcher
            // and timers are never left pointing at stale files.
            if (wasActive && otherWasConfigured)
                await ActivateEnvironmentAsync(otherKind, false, true, false);
            else if (wasActive)
            {
                // With no environment to switch to, nothing else tears down the watcher, the timer
                // or the launcher window, so they are stopped by hand here.
                PrepareWatcherForRoleChange();
                _sptTimer.Stop();
                try { _launcherWindow?.Close(); }
                catch { /* EVRIVO must remain usable if this auxiliary helper window is already gone. */ }
                _launcherWindow = null;
            }

            if (!_environments.DisconnectClientEnvironment(kind, out var error))
            {
                // Only this branch paused the watcher by hand; in the switch branch the other
                // environment is already active and stays that way.
                if (wasActive && !otherWasConfigured)
                    RestoreWatcherForCurrentRole();

                await ShowErrorAsync("Disconnect Installation", error);
                return;
            }

            // No environment remains, so cached tree and rule data from the removed installation
            // are cleared and actions are disabled until a new one is configured.
            if (!otherWasConfigured && wasActive)
            {
                DbTree.RootNodes.Clear();
                _dbRuleItems.Clear();
                ConfigureModeUi();
                UpdateEnvironmentUi();
                DisableEnvironmentActions("Choose SPT FIKA or Raid Season and configure an SPT installation to continue.");
            }
            else
            {
                // The other environment is still usable, so only the display and action
                // availability need refreshing.
                UpdateEnvironmentUi();
                UpdateActionAvailability();
            }

            AppendLog($"Disconnected {displayName} from {path}. No SPT game, mod, profile, or settings files were changed.");
        }

        /// <summary>
        /// Runs client setup: requires at least one environment, settles whether the second
        /// environment is wanted, and makes sure the active kind points at a configured
        /// installation.
        /// </summary>
        private async Task EnsureClientInstallationConfigurationAsync()
        {
            var mainConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.Main);
            var raidConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);

            if (!mainConfigured && !raidConfigured)
            {
                // If setup is cancelled or fails, the method returns before the mode is set or
                // settings are saved.
                if (!await EnsureInstallSetupAsync()) return;
                mainConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.Main);
                raidConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
            }

            _settings.Settings.ManagerMode = "client";
            // An already configured second environment counts as the user's answer, so the
            // question is skipped.
            if (raidConfigured)
            {
                // An existing Raid Season installation is the user's choice. Enable it
                // immediately rather than asking again on every startup.
                _settings.Settings.RaidSeasonEnabled = true;
            }
            else if (mainConfigured && !_settings.Settings.RaidSeasonEnabled.HasValue)
            {
                // RaidSeasonEnabled being null means the user was never asked; the answer is saved
                // at once so the dialog appears only the first time.
                var result = await new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    Title = "Use Raid Season?",
                    Content = "Do you want this EVRIVO installation to manage a separate " +
                              "Raid Season SPT installation? Raid Season is optional and " +
                              "can be enabled later from its card or Settings.",
                    PrimaryButtonText = "Yes",
                    SecondaryButtonText = "No",
                    DefaultButton = ContentDialogButton.Primary
                }.ShowAsync();
                _settings.Settings.RaidSeasonEnabled = result == ContentDialogResult.Primary;
                _settings.Save();
            }

            // The option was accepted but no folder is recorded yet, so the user is asked to pick
            // one; cancelling leaves raidConfigured false.
            if (mainConfigured && _settings.Settings.RaidSeasonEnabled == true && !raidConfigured)
            {
                await EnsureEnvironmentSetupAsync(EvrivoEnvironmentKind.RaidSeason,
                    "Add Raid Season",
                    "Select the root folder of the separate SPT installation that will be used for Raid Season. It must not be the same folder as SPT FIKA.");
                raidConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
            }

            // Falls back when the active kind has no installation, preferring Main. For example,
            // active RaidSeason with only Main configured activates Main; if neither is configured
            // the active kind is left unchanged.
            if (!_environments.IsConfigured(_environments.ActiveKind))
            {
                if (_environments.IsConfigured(EvrivoEnvironmentKind.Main))
                    _environments.Activate(EvrivoEnvironmentKind.Main, false);
                else if (_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason))
                    _environments.Activate(EvrivoEnvironmentKind.RaidSeason, false);
            }

            _settings.Save();
        }

        /// <summary>
        /// Verifies the current installation as the headless server by having the user pick a
        /// headless profile, registering it, then applying the resulting role.
        /// </summary>
        private async Task ConfigureFikaServerRoleAsync()
        {
            // Changing role mid-update could move the paths an update is writing to, so any busy
            // sync, update or server task blocks it.
            if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy)
            {
                await ShowInfoAsync("Fika Server Verification",
                    "Finish the active update before changing EVRIVO between client and server mode.");
                return;
            }

            var roleStatus = FikaInstallationRoleService.Current;
            if (roleStatus.Role == FikaInstallationRole.HeadlessVerified)
            {
                await ShowInfoAsync("Fika Server Verification",
                    "This installation is already verified as the Fika server/headless client.");
                return;
            }

            // The role service's message explains why no headless setup was detected, so it is
            // shown as is.
            if (!roleStatus.HeadlessDetected)
            {
                await ShowErrorAsync("Fika Server Verification", roleStatus.Message);
                return;
            }

            // An empty list means no profile name matched, and the dialog would offer nothing to
            // pick, so the user is told how to create one.
            var profiles = FikaInstallationRoleService.EnumerateHeadlessProfiles();
            if (profiles.Count == 0)
            {
                await ShowErrorAsync("Fika Server Verification",
                    roleStatus.Message +
                    "\n\nNo profile whose name contains 'headless' was found in " +
                    "SPT\\user\\profiles. Create or rename the Fika headless profile so its " +
                    "profile name contains 'headless', then use Verify Fika Server again.");
                return;
            }

            var selector = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = "Select the Fika headless profile"
            };
            foreach (var profile in profiles)
            {
                selector.Items.Add(new ComboBoxItem
                {
                    Content = FikaInstallationRoleService.DescribeProfile(profile),
                    Tag = profile
                });
            }
            // A single candidate is preselected so the user only has to confirm; with several, the
            // user must choose.
            if (selector.Items.Count == 1) selector.SelectedIndex = 0;

            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = roleStatus.Message,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = "Select the profile used by the Fika headless client. EVRIVO only reads " +
                       "the profile to verify this installation; it does not modify it.",
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(selector);

            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Fika Headless Installation Detected",
                Content = content,
                PrimaryButtonText = "Verify Server",
                SecondaryButtonText = "Not Now",
                DefaultButton = ContentDialogButton.Primary
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            // Each item's Tag holds the profile id; no selection or a non-string tag stops here
            // before any state changes.
            if (!(selector.SelectedItem is ComboBoxItem profileItem) ||
                !(profileItem.Tag is string profileId))
            {
                await ShowInfoAsync("Fika Server Verification",
                    "Select the headless profile before verifying the server.");
                return;
            }

            // The watcher is paused before registration changes the role; on failure it is
            // restored and the mode UI rebuilt so the window matches the unchanged role.
            PrepareWatcherForRoleChange();
            if (!FikaInstallationRoleService.RegisterProfile(
                    _environments.ActiveProfile, profileId, out var failure))
            {
                RestoreWatcherForCurrentRole();
                ConfigureModeUi();
                await ShowErrorAsync("Fika Server Verification", failure);
                return;
            }

            // Settings are saved before the new role is applied, so the registration is already
            // persisted when server mode takes over.
            _settings.Save();
            await ApplyCurrentFikaRoleAsync();
            await ShowInfoAsync("Fika Server Verified",
                "The headless profile was verified and server mode is active. " +
                "EVRIVO did not need to restart.");
        }
    }
}
