/*
 * Keeps the two environment cards, Main (SPT FIKA) and Raid Season, in step with settings, runtime
 * status and client profile data, in either server-manager or client-manager mode.
 * UpdateEnvironmentUi works out which environments are configured, enabled and active, rewrites
 * every card label, button and summary, then hands the state lines to
 * ApplyRuntimeStatusToEnvironmentCards and the profile overlays to RefreshClientProfileCardsAsync
 * or ResetAllProfileCardUi. RefreshEnvironmentRuntimeCardsAsync gets a status snapshot, built
 * locally on a server or fetched on a client, and caches it in _lastEnvironmentRuntimeStatus,
 * which cards only trust while it is fresh. Two interlocked flags allow one runtime poll and one
 * profile poll at a time, and profile reads that finish after the configured paths changed are
 * dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole environment area from current settings, so it can be called after any
        /// change. A null RaidSeasonEnabled setting counts as false everywhere here.
        /// </summary>
        private void UpdateEnvironmentUi()
        {
            bool mainConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.Main);
            bool raidConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
            // The server manager ignores the Raid Season setting, while a client needs the setting
            // and a configured install; for example, a client with Raid Season configured but the
            // setting null gets raidEnabled false.
            bool raidEnabled = (IsServerManager || (_settings.Settings.RaidSeasonEnabled ?? false)) && raidConfigured;
            EvrivoEnvironmentKind active = _environments.ActiveKind;
            ConfigureManagerLayout(mainConfigured, raidEnabled);

            // On a client both cards stay clickable so an unconfigured or disabled card can be
            // used to configure or enable it; the server manager disables cards it does not
            // manage.
            MainEnvironmentButton.IsEnabled = IsServerManager ? mainConfigured : true;
            RaidSeasonEnvironmentButton.IsEnabled = IsServerManager ? raidEnabled : true;
            // Only a client with Raid Season switched off sees that card dimmed to 0.78 opacity.
            RaidSeasonEnvironmentCardContainer.Opacity = IsServerManager || (_settings.Settings.RaidSeasonEnabled ?? false) ? 1.0 : 0.78;

            // The accent border and 2-pixel thickness mark the active card only when that
            // environment is usable, so an active kind that points at an unconfigured environment
            // still draws the plain border.
            MainEnvironmentCardSurface.BorderBrush = active == EvrivoEnvironmentKind.Main && mainConfigured ? AccentBrush() : CardBorderBrush();
            MainEnvironmentCardSurface.BorderThickness = active == EvrivoEnvironmentKind.Main && mainConfigured ? new Thickness(2) : new Thickness(1);
            RaidSeasonEnvironmentCardSurface.BorderBrush = active == EvrivoEnvironmentKind.RaidSeason && raidEnabled ? AccentBrush() : CardBorderBrush();
            RaidSeasonEnvironmentCardSurface.BorderThickness = active == EvrivoEnvironmentKind.RaidSeason && raidEnabled ? new Thickness(2) : new Thickness(1);

            if (IsServerManager)
            {
                MainEnvironmentIconImage.Visibility = Visibility.Collapsed;
                MainEnvironmentMonogramText.Visibility = Visibility.Visible;
                MainEnvironmentMonogramText.Text = "FS";
                MainEnvironmentDescriptionText.Text = "Hosts the persistent SPT FIKA environment.";
                MainEnvironmentDetailsText.Text = "• Dedicated Fika Host\n• Serves The SPT FIKA Client Environment\n• Uses The SPT FIKA Server Mod Set\n• Runtime Managed By EVRIVO";
                RaidSeasonEnvironmentMonogramText.Text = "S1";
                RaidSeasonEnvironmentDescriptionText.Text = "Hosts the Raid Season Fika environment.";
                RaidSeasonEnvironmentDetailsText.Text = "• Dedicated Seasonal Fika Host\n• Serves Raid Season Clients\n• Uses The Season 1 • Breach Server Mod Set\n• Independent From SPT FIKA";
                // These state lines are provisional: ApplyRuntimeStatusToEnvironmentCards
                // overwrites both a few steps later with the runtime or configuration message.
                MainEnvironmentStateText.Text = !mainConfigured ? "NOT MANAGED" : active == EvrivoEnvironmentKind.Main ? (AppPaths.IsServerMode ? "❓ Server : Unknown" : "VERIFY HEADLESS PROFILE") : "❓ Server : Unknown";
                RaidSeasonEnvironmentStateText.Text = !raidEnabled ? "NOT MANAGED" : active == EvrivoEnvironmentKind.RaidSeason ? (AppPaths.IsServerMode ? "❓ Server : Unknown" : "VERIFY HEADLESS PROFILE") : "❓ Server : Unknown";
                MainEnvironmentPathText.Text = mainConfigured ? _settings.Settings.MainEnvironment.InstallPath : "Add an SPT FIKA server from Settings.";
                RaidSeasonEnvironmentPathText.Text = raidEnabled ? _settings.Settings.RaidSeasonEnvironment.InstallPath : "Add a Raid Season Fika server from Settings.";
                MainEnvironmentActionText.Text = mainConfigured ? (active == EvrivoEnvironmentKind.Main ? "ACTIVE" : "SELECT SERVER") : "NOT MANAGED";
                RaidSeasonEnvironmentActionText.Text = raidEnabled ? (active == EvrivoEnvironmentKind.RaidSeason ? "ACTIVE" : "SELECT SERVER") : "NOT MANAGED";
            }
            else
            {
                MainEnvironmentIconImage.Visibility = Visibility.Visible;
                MainEnvironmentMonogramText.Visibility = Visibility.Collapsed;
                MainEnvironmentDescriptionText.Text = "Standard progression and SPT FIKA mod set.";
                MainEnvironmentDetailsText.Text = "• Persistent Character And Progression\n• Uses The Regular SPT FIKA Mod Set\n• Independent From Raid Season\n• Designed For Everyday SPT/Fika Play";
                RaidSeasonEnvironmentMonogramText.Text = "S1";
                RaidSeasonEnvironmentDescriptionText.Text = "Seasonal progression and Raid Season mod set.";
                RaidSeasonEnvironmentDetailsText.Text = "• Separate Seasonal Character And Progression\n• Uses Season 1 • Breach Rules And Mod Set\n• Independent From SPT FIKA\n• Can Be Disabled Without Affecting SPT FIKA";
                MainEnvironmentStateText.Text = !mainConfigured ? "NOT CONFIGURED" : "❓ Server : Unknown";
                // Client precedence is disabled first, then unconfigured, then runtime status, so
                // an unconfigured install is never reported while the feature is off.
                RaidSeasonEnvironmentStateText.Text = !(_settings.Settings.RaidSeasonEnabled ?? false) ? "OPTIONAL • NOT ENABLED" : !raidConfigured ? "ENABLED • NOT CONFIGURED" : "❓ Server : Unknown";
                MainEnvironmentPathText.Text = mainConfigured ? _settings.Settings.MainEnvironment.InstallPath : "Select an SPT FIKA installation.";
                RaidSeasonEnvironmentPathText.Text = !(_settings.Settings.RaidSeasonEnabled ?? false) ? "Raid Season is optional. Select this card to enable it." : raidConfigured ? _settings.Settings.RaidSeasonEnvironment.InstallPath : "Select a separate Raid Season SPT installation.";
                MainEnvironmentActionText.Text = !mainConfigured ? "CONFIGURE" : active == EvrivoEnvironmentKind.Main ? "ACTIVE" : "SELECT";
                RaidSeasonEnvironmentActionText.Text = !(_settings.Settings.RaidSeasonEnabled ?? false) ? "ENABLE" : !raidConfigured ? "CONFIGURE" : active == EvrivoEnvironmentKind.RaidSeason ? "ACTIVE" : "SELECT";
            }
            // Must run after the state texts above are set, since it replaces them with cached
            // runtime status or the configuration message.
            ApplyRuntimeStatusToEnvironmentCards();

            ConfigureEnvironmentHeroBranding();

            ConfigureMainButton.Content = IsServerManager ? (mainConfigured ? "Change SPT FIKA Server Folder" : "Add SPT FIKA Server") : (mainConfigured ? "Change SPT FIKA Folder" : "Configure SPT FIKA");
            ConfigureRaidSeasonButton.Content = IsServerManager ? (raidConfigured ? "Change Raid Season Server Folder" : "Add Raid Season Server") : (!(_settings.Settings.RaidSeasonEnabled ?? false) ? "Enable Raid Season" : raidConfigured ? "Change Raid Season Folder" : "Configure Raid Season");
            // In server mode the stop-managing button for Main appears only while both servers are
            // configured, so it never shows when Main is the only managed server.
            DisableMainServerButton.Visibility = IsServerManager ? (mainConfigured && raidConfigured ? Visibility.Visible : Visibility.Collapsed) : (mainConfigured ? Visibility.Visible : Visibility.Collapsed);
            DisableMainServerButton.Content = IsServerManager ? "Stop Managing SPT FIKA" : "Disconnect SPT FIKA";
            // A client sees the Raid Season disable button whenever the setting is on; the server
            // manager needs both environments configured, as with the Main button.
            DisableRaidSeasonButton.Visibility = !IsServerManager && ((_settings.Settings.RaidSeasonEnabled ?? false) || raidEnabled) ? Visibility.Visible : IsServerManager && raidConfigured && mainConfigured ? Visibility.Visible : Visibility.Collapsed;
            DisableRaidSeasonButton.Content = IsServerManager ? "Stop Managing Raid Season" : raidEnabled ? "Disconnect Raid Season" : "Disable Raid Season";

            // Copying SPT FIKA settings needs a client with a configured Main and an enabled,
            // configured Raid Season to copy into.
            bool showSptFikaFeatures = IsClientManager && mainConfigured && (_settings.Settings.RaidSeasonEnabled ?? false) && raidConfigured;
            CopySptFikaSettingsButton.Visibility = showSptFikaFeatures ? Visibility.Visible : Visibility.Collapsed;
            CopySptFikaSettingsDescription.Visibility = showSptFikaFeatures ? Visibility.Visible : Visibility.Collapsed;

            string mainDisplay = mainConfigured ? _settings.Settings.MainEnvironment.InstallPath : (IsServerManager ? "Not managed" : "Not configured");
            string raidDisplay = raidEnabled ? _settings.Settings.RaidSeasonEnvironment.InstallPath : (IsServerManager ? "Not managed" : !(_settings.Settings.RaidSeasonEnabled ?? false) ? "Disabled" : "Not configured");
            // Falls back to "None" when nothing is configured or the active kind points at an
            // unconfigured environment.
            string activeDisplay = _environments.AnyConfigured && _environments.IsConfigured(_environments.ActiveKind) ? _environments.ActiveDisplayName : "None";
            EnvironmentSummaryText.Text = $"Manager: {(IsServerManager ? "Fika Server" : "Client")}\nActive: {activeDisplay}\nSPT FIKA: {mainDisplay}\nRaid Season: {raidDisplay}";

            // The "None" text doubles as the no-target signal for the workspace badge and database
            // labels.
            if (activeDisplay == "None")
            {
                WorkspaceTargetBadgeText.Text = "NO TARGET";
                ModeSummaryText.Text = "No environment configured";
                DbTabButton.Content = "Database Include / Exclude";
                DbBrowserTitleText.Text = "Database Browser";
            }
            else
            {
                WorkspaceTargetBadgeText.Text = _environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason ? "RAID SEASON" : "SPT FIKA";
                ModeSummaryText.Text = _environments.ActiveDisplayName + " • " + _modSync.ModeMessage;
                DbTabButton.Content = "Database Include / Exclude (" + _environments.ActiveDisplayName + ")";
                DbBrowserTitleText.Text = _environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason ? "Raid Season Database Browser" : "SPT FIKA Database Browser";
            }
            if (IsClientManager)
            {
                // Not awaited; force skips the busy check but the in-flight flag can still make
                // this call return without doing anything.
                _ = RefreshClientProfileCardsAsync(force: true);
            }
            else
            {
                ResetAllProfileCardUi();
            }
            UpdateEnvironmentSnake();
            UpdateActionAvailability();
        }

        /// <summary>
        /// Polls runtime status and redraws the card state lines; callers fire it repeatedly, so
        /// the flag keeps polls from overlapping.
        /// </summary>
        private async Task RefreshEnvironmentRuntimeCardsAsync(bool force = false)
        {
            // Whether forced or not, the call returns at once if another poll holds the flag; the
            // exchange sets it to 1 and the finally block clears it.
            if (!force && Interlocked.Exchange(ref _environmentRuntimePollInFlight, 1) != 0)
            {
                return;
            }
            if (force && Interlocked.Exchange(ref _environmentRuntimePollInFlight, 1) != 0)
            {
                return;
            }

            try
            {
                // The server manager builds its snapshot locally on the thread pool; a client asks
                // _runtimeStatusClient for one.
                var status = IsServerManager
                    ? await Task.Run(() => RuntimeStatusService.BuildLocalSnapshotAsync(_settings))
                    : await _runtimeStatusClient.GetSnapshotAsync();
                _lastEnvironmentRuntimeStatus = status;
                ApplyRuntimeStatusToEnvironmentCards();
            }
            catch (Exception ex)
            {
                AppLog.Write("Environment runtime card refresh failed: " + ex);
                // A client drops its cached snapshot on failure so its cards fall back to Unknown;
                // the server keeps its last local snapshot, which still expires through the
                // freshness check.
                if (!IsServerManager)
                {
                    _lastEnvironmentRuntimeStatus = null;
                }
                ApplyRuntimeStatusToEnvironmentCards();
            }
            finally
            {
                Interlocked.Exchange(ref _environmentRuntimePollInFlight, 0);
            }
        }

        /// <summary>
        /// Copies the cached snapshot onto both cards, treating a stale snapshot as no data.
        /// </summary>
        private void ApplyRuntimeStatusToEnvironmentCards()
        {
            // The named text blocks can be null before the window content is built, so this
            // returns early then.
            if (MainEnvironmentStateText == null || RaidSeasonEnvironmentStateText == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // For example, a snapshot made at 12:00:00 UTC counts as fresh only while now minus
            // that time is at most RemoteStaleAfter; after that both cards get null and show
            // Unknown.
            bool hasFreshStatus = _lastEnvironmentRuntimeStatus != null && now - _lastEnvironmentRuntimeStatus.GeneratedAtUtc <= RuntimeStatusService.RemoteStaleAfter;
            ApplyEnvironmentRuntimeCard(EvrivoEnvironmentKind.Main, MainEnvironmentStateText, MainEnvironmentHeadlessStateText, hasFreshStatus ? _lastEnvironmentRuntimeStatus?.Main : null);
            ApplyEnvironmentRuntimeCard(EvrivoEnvironmentKind.RaidSeason, RaidSeasonEnvironmentStateText, RaidSeasonEnvironmentHeadlessStateText, hasFreshStatus ? _lastEnvironmentRuntimeStatus?.RaidSeason : null);
        }

        /// <summary>
        /// Picks the card message by precedence: unconfigured message, then the headless
        /// verification prompt on a server, then server and headless runtime lines.
        /// </summary>
        private void ApplyEnvironmentRuntimeCard(EvrivoEnvironmentKind kind, Microsoft.UI.Xaml.Controls.TextBlock serverText, Microsoft.UI.Xaml.Controls.TextBlock headlessText, SPTModManager.Models.EnvironmentRuntimeStatus runtime)
        {
            bool configured = _environments.IsConfigured(kind);
            // This reflects the Raid Season setting whatever kind is passed, and is only consulted
            // for the Raid Season card.
            bool environmentEnabled = IsServerManager || (_settings.Settings.RaidSeasonEnabled ?? false);
            var profile = _environments.Profile(kind);
            if (!configured)
            {
                headlessText.Visibility = Visibility.Collapsed;
                if (kind == EvrivoEnvironmentKind.RaidSeason && !environmentEnabled)
                {
                    serverText.Text = "OPTIONAL • NOT ENABLED";
                }
                else
                {
                    serverText.Text = IsServerManager ? "NOT MANAGED" : (kind == EvrivoEnvironmentKind.RaidSeason ? "ENABLED • NOT CONFIGURED" : "NOT CONFIGURED");
                }
                return;
            }
            // A server install whose Fika headless profile is unverified shows only the prompt and
            // hides the headless line, whatever the snapshot says.
            if (IsServerManager && !profile.FikaHeadlessVerified)
            {
                headlessText.Visibility = Visibility.Collapsed;
                serverText.Text = "VERIFY HEADLESS PROFILE";
                return;
            }

            headlessText.Visibility = Visibility.Visible;
            // A missing snapshot or a null field shows as Unknown.
            string serverState = runtime?.Server ?? RuntimeDisplayStates.Unknown;
            string headlessState = runtime?.Headless ?? RuntimeDisplayStates.Unknown;
            serverText.Text = FormatRuntimeState("Server", serverState);
            headlessText.Text = FormatRuntimeState("Headless", headlessState);
        }

        /// <summary>
        /// Maps a runtime state to an icon and wording; any unrecognised state, null included,
        /// becomes Unknown, so Online with label "Server" gives "✅ Server : Online".
        /// </summary>
        private static string FormatRuntimeState(string label, string state)
        {
            return state switch
            {
                RuntimeDisplayStates.Online => $"✅ {label} : Online",
                RuntimeDisplayStates.Starting => $"⏳ {label} : Starting Up",
                RuntimeDisplayStates.Restarting => $"🔄 {label} : Restarting",
                RuntimeDisplayStates.Stopping => $"🛑 {label} : Stopping",
                RuntimeDisplayStates.InstallingMods => $"📦 {label} : Installing Mods",
                RuntimeDisplayStates.Offline => $"⛔ {label} : Offline",
                _ => $"❓ {label} : Unknown"
            };
        }

        /// <summary>
        /// The server manager centres the card logos at up to 425 by 206 with a 28 margin; the
        /// client pins them top-left at up to 200 by 97, with Raid Season set 6 pixels lower than
        /// Main.
        /// </summary>
        private void ConfigureEnvironmentHeroBranding()
        {
            if (IsServerManager)
            {
                MainEnvironmentLogoImage.HorizontalAlignment = HorizontalAlignment.Center;
                MainEnvironmentLogoImage.VerticalAlignment = VerticalAlignment.Center;
                MainEnvironmentLogoImage.Margin = new Thickness(28);
                MainEnvironmentLogoImage.MaxWidth = 425.0;
                MainEnvironmentLogoImage.MaxHeight = 206.0;

                RaidSeasonEnvironmentLogoImage.HorizontalAlignment = HorizontalAlignment.Center;
                RaidSeasonEnvironmentLogoImage.VerticalAlignment = VerticalAlignment.Center;
                RaidSeasonEnvironmentLogoImage.Margin = new Thickness(28);
                RaidSeasonEnvironmentLogoImage.MaxWidth = 425.0;
                RaidSeasonEnvironmentLogoImage.MaxHeight = 206.0;
            }
            else
            {
                MainEnvironmentLogoImage.HorizontalAlignment = HorizontalAlignment.Left;
                MainEnvironmentLogoImage.VerticalAlignment = VerticalAlignment.Top;
                MainEnvironmentLogoImage.Margin = new Thickness(18, 32, 18, 0);
                MainEnvironmentLogoImage.MaxWidth = 200.0;
                MainEnvironmentLogoImage.MaxHeight = 97.0;

                RaidSeasonEnvironmentLogoImage.HorizontalAlignment = HorizontalAlignment.Left;
                RaidSeasonEnvironmentLogoImage.VerticalAlignment = VerticalAlignment.Top;
                RaidSeasonEnvironmentLogoImage.Margin = new Thickness(18, 38, 18, 0);
                RaidSeasonEnvironmentLogoImage.MaxWidth = 200.0;
                RaidSeasonEnvironmentLogoImage.MaxHeight = 97.0;
            }
        }

        /// <summary>
        /// Reads both client profiles off the UI thread and fills or clears each card's profile
        /// overlay.
        /// </summary>
        private async Task RefreshClientProfileCardsAsync(bool force = false)
        {
            if (!IsClientManager) return;
            // Unforced refreshes are skipped while a mod sync or SPT update runs; a null service
            // counts as idle.
            if (!force && ((_modSync?.IsBusy ?? false) || (_sptUpdate?.IsBusy ?? false))) return;
            // Only one profile read runs at a time; a second call returns at once even when
            // forced.
            if (Interlocked.Exchange(ref _profileSnapshotPollInFlight, 1) != 0) return;

            try
            {
                // Paths are captured on the UI thread before the background read; an empty string
                // means that card gets no read and is reset.
                string mainPath = _settings.Settings.MainEnvironment.Configured ? _settings.Settings.MainEnvironment.InstallPath : string.Empty;
                string raidPath = (_settings.Settings.RaidSeasonEnabled ?? false) && _settings.Settings.RaidSeasonEnvironment.Configured ? _settings.Settings.RaidSeasonEnvironment.InstallPath : string.Empty;
                var snapshots = await Task.Run(() =>
                {
                    var main = string.IsNullOrWhiteSpace(mainPath) ? null : ProfileSnapshotService.Read(mainPath);
                    var raid = string.IsNullOrWhiteSpace(raidPath) ? null : ProfileSnapshotService.Read(raidPath);
                    return (main, raid);
                });

                // The await may outlast a mode switch or a folder change, so results are applied
                // only if the mode and both paths, compared ignoring case, still match what was
                // read.
                if (!IsClientManager) return;
                if (!string.Equals(mainPath, _settings.Settings.MainEnvironment.Configured ? _settings.Settings.MainEnvironment.InstallPath : string.Empty, StringComparison.OrdinalIgnoreCase)) return;
                if (!string.Equals(raidPath, (_settings.Settings.RaidSeasonEnabled ?? false) && _settings.Settings.RaidSeasonEnvironment.Configured ? _settings.Settings.RaidSeasonEnvironment.InstallPath : string.Empty, StringComparison.OrdinalIgnoreCase)) return;

                // A null snapshot, whether from no path or no read result, clears that card back
                // to its description.
                if (snapshots.main != null) ApplyProfileSnapshotToCard(EvrivoEnvironmentKind.Main, snapshots.main);
                else ResetProfileCardUi(EvrivoEnvironmentKind.Main);

                if (snapshots.raid != null) ApplyProfileSnapshotToCard(EvrivoEnvironmentKind.RaidSeason, snapshots.raid);
                else ResetProfileCardUi(EvrivoEnvironmentKind.RaidSeason);
            }
            catch (Exception ex)
            {
                // Errors are only logged; the cards keep whatever they showed before.
                AppLog.Write("Profile card background refresh failed: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref _profileSnapshotPollInFlight, 0);
            }
        }

        /// <summary>
        /// Shows a profile overlay in place of the description, or resets the card when no profile
        /// is available. Blank nickname or side become "PMC", level is clamped at 0, and roubles
        /// use N0 grouping, so level 15, side "usec" and 1234567 roubles give "Level 15 • USEC"
        /// plus the edition, and "₽1,234,567" under an en-US culture.
        /// </summary>
        private void ApplyProfileSnapshotToCard(EvrivoEnvironmentKind kind, ProfileSnapshotReadResult result) { if (!result.Available || result.Snapshot?.Profile == null) { ResetProfileCardUi(kind); return; } var p = result.Snapshot.Profile; string name = string.IsNullOrWhiteSpace(p.Nickname) ? "PMC" : p.Nickname.Trim(); string side = string.IsNullOrWhiteSpace(p.Side) ? "PMC" : p.Side.Trim().ToUpperInvariant(); string edition = FormatEdition(p.GameVersion, p.SelectedMemberCategory); string meta = $"Level {Math.Max(0, p.Level)} • {side}"; if (!string.IsNullOrWhiteSpace(edition)) meta += " • " + edition; string money = p.Roubles.HasValue ? $"₽{p.Roubles.Value:N0}" : "Roubles unavailable"; var nameText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileNameText : RaidSeasonEnvironmentProfileNameText; var metaText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileMetaText : RaidSeasonEnvironmentProfileMetaText; var moneyText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileMoneyText : RaidSeasonEnvironmentProfileMoneyText; var overlay = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileOverlay : RaidSeasonEnvironmentProfileOverlay; var description = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentDescriptionText : RaidSeasonEnvironmentDescriptionText;
            nameText.Text = name; metaText.Text = meta; moneyText.Text = money; nameText.Visibility = Visibility.Visible; metaText.Visibility = Visibility.Visible; moneyText.Visibility = Visibility.Visible; overlay.Visibility = Visibility.Visible; description.Visibility = Visibility.Collapsed;
            // Portrait loading is started without awaiting, so the text appears before the image.
            _ = LoadPortraitAsync(result.PortraitPath, kind);
        }
        /// <summary>
        /// Used when no client profiles apply, such as in server mode.
        /// </summary>
        private void ResetAllProfileCardUi(){ ResetProfileCardUi(EvrivoEnvironmentKind.Main); ResetProfileCardUi(EvrivoEnvironmentKind.RaidSeason); }
        /// <summary>
        /// Hides the profile overlay, restores the description, clears the portrait image and
        /// forgets the stored portrait path and write time for that card; the fallback artwork
        /// shows only for a client.
        /// </summary>
        private void ResetProfileCardUi(EvrivoEnvironmentKind kind){ var nameText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileNameText : RaidSeasonEnvironmentProfileNameText; var metaText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileMetaText : RaidSeasonEnvironmentProfileMetaText; var moneyText = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileMoneyText : RaidSeasonEnvironmentProfileMoneyText; var overlay = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentProfileOverlay : RaidSeasonEnvironmentProfileOverlay; var description = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentDescriptionText : RaidSeasonEnvironmentDescriptionText; var image = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentPortraitImage : RaidSeasonEnvironmentPortraitImage; var fallback = kind == EvrivoEnvironmentKind.Main ? MainEnvironmentFallbackArtwork : RaidSeasonEnvironmentFallbackArtwork; nameText.Visibility = Visibility.Collapsed; metaText.Visibility = Visibility.Collapsed; moneyText.Visibility = Visibility.Collapsed; overlay.Visibility = Visibility.Collapsed; description.Visibility = Visibility.Visible; image.Source = null; image.Visibility = Visibility.Collapsed; fallback.Visibility = IsServerManager ? Visibility.Collapsed : Visibility.Visible; if (kind == EvrivoEnvironmentKind.Main){_mainPortraitPath=null;_mainPortraitWriteUtc=default;} else {_raidPortraitPath=null;_raidPortraitWriteUtc=default;} }
        /// <summary>
        /// Turns an edition identifier into display text, preferring gameVersion and falling back
        /// to the member category. Hyphens become underscores and case is ignored, so
        /// "Edge-Of-Darkness" maps to "Edge of Darkness"; unknown keys are title-cased word by
        /// word, so "zero_to_hero" becomes "Zero To Hero", and RemoveEmptyEntries ensures each word
        /// has a first character.
        /// </summary>
        private static string FormatEdition(string gameVersion, string selectedMemberCategory)
        {
            string raw = !string.IsNullOrWhiteSpace(gameVersion) ? gameVersion : selectedMemberCategory;
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var key = raw.Trim().Replace('-', '_').ToLowerInvariant();
            return key switch
            {
                "unheard_edition" or "unheard" => "Unheard Edition",
                "edge_of_darkness" or "edge_of_darkness_edition" => "Edge of Darkness",
                "prepare_for_escape" or "prepare_for_escape_edition" => "Prepare for Escape",
                "left_behind" or "left_behind_edition" => "Left Behind",
                "standard_edition" or "standard" => "Standard Edition",
                _ => string.Join(' ', key.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(word => char.ToUpperInvariant(word[0]) + word[1..]))
            };
        }
    }
}
