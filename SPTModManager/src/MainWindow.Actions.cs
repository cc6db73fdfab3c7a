/*
 * Runs the main window's workflow for creating new SPT client installations. It first checks that
 * no run is active and that the manager mode allows it, then asks which installations to create
 * and verifies the live Escape from Tarkov install and build against a downloaded patch catalog,
 * all before any folder is chosen or any setting is changed. It then collects target folders and
 * opens a progress window wired to the installer's events. The installer runs on a background
 * thread, and each created environment is registered, saved as the active environment and
 * activated. Cancellation and failure both undo registrations and settings, and a finally block
 * detaches the progress handlers.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.UI;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns true only when every created installation was registered, activated and bound. Every
    /// guard exit, cancellation and failure returns false. A non-null forcedSelection skips the
    /// selection dialog.
    /// </summary>
    private async Task<bool> RunNewInstallationAsync(NewInstallSelection? forcedSelection = null)
    {
        // The flag is set just before the run starts and is cleared in the finally block, so a
        // second call only brings the running progress window forward.
        if (_newInstallInProgress)
        {
            _newInstallProgressWindow?.Activate();
            await ShowInfoAsync("New Installation", "A new SPT installation is already in progress.");
            return false;
        }

        // Unless IsClientManager holds, the saved mode must equal "auto" ignoring case. "Auto"
        // passes here, while any other mode stops the run.
        if (!IsClientManager && !string.Equals(_settings.Settings.ManagerMode, "auto", StringComparison.OrdinalIgnoreCase))
        {
            await ShowInfoAsync("New Installation", "The new-install workflow is for normal SPT client installations. Fika headless/server installations still use the existing server configuration flow.");
            return false;
        }

        // A null selection means the dialog was dismissed. The pattern below unwraps the nullable
        // value into selected.
        var selection = forcedSelection ?? await ShowNewInstallSelectionDialogAsync();
        if (selection is not { } selected)
            return false;

        // A null, empty or whitespace root is treated as no install found.
        var eftRoot = RetailEftDetector.TryDetectInstallRoot();
        if (string.IsNullOrWhiteSpace(eftRoot))
        {
            await ShowErrorAsync("Live Escape from Tarkov Not Found", "EVRIVO could not automatically find a legitimate live Escape from Tarkov installation. Install or repair the live game through the Battlestate Games Launcher or Steam, then try Create New again.");
            return false;
        }

        // Zero or a negative build means the build could not be read.
        var eftBuild = RetailEftDetector.DetectBuild(eftRoot);
        if (eftBuild <= 0)
        {
            await ShowErrorAsync("Live Escape from Tarkov", "EVRIVO found the live Escape from Tarkov installation but could not determine its build. Repair or update the live game, then try again.");
            return false;
        }

        EftPatchCatalog catalog;
        try
        {
            // The live build must equal the catalog's SourceBuild exactly. For example, with
            // SourceBuild 200, build 199 asks for an update and build 201 reports that no
            // downgrade exists yet.
            catalog = await new EftPatchCatalogClient().GetAsync();

            if (eftBuild < catalog.SourceBuild)
            {
                await ShowErrorAsync(
                    "Escape from Tarkov Update Required",
                    "Escape from Tarkov must be updated before installation can continue. Update the live game through the official Battlestate Games Launcher or Steam, then retry.");
                return false;
            }

            if (eftBuild > catalog.SourceBuild)
            {
                await ShowErrorAsync(
                    "Compatible Downgrade Not Available Yet",
                    "Your Escape from Tarkov installation is newer than the currently supported SPT downgrade. A compatible patch has not been published yet. Try again after the SPT installation patch has been updated.");
                return false;
            }

            AppLog.Write($"New install preflight accepted live EFT source: {eftRoot} (build {eftBuild}) -> target {catalog.TargetBuild}.");
        }
        catch (Exception ex)
        {
            // Any exception thrown inside the try lands here, including one from the catalog
            // fetch. Nothing has been written yet, so the run simply ends.
            AppLog.Write($"New install patch-catalog preflight failed: {ex}");
            await ShowErrorAsync("Installation Requirements Check Failed", "EVRIVO could not verify the currently supported EFT downgrade. Check your internet connection and try again. No files were changed.");
            return false;
        }

        // Dismissing either picker ends the run. With Both selected, cancelling the Raid Season
        // picker discards the SPT FIKA folder already chosen.
        string? mainFolder = null, raidFolder = null;
        if (selected is NewInstallSelection.SptFika or NewInstallSelection.Both)
        {
            mainFolder = await PickFolderAsync("Use this folder for SPT FIKA");
            if (string.IsNullOrWhiteSpace(mainFolder)) return false;
        }
        if (selected is NewInstallSelection.RaidSeason or NewInstallSelection.Both)
        {
            raidFolder = await PickFolderAsync("Use this folder for Raid Season");
            if (string.IsNullOrWhiteSpace(raidFolder)) return false;
        }

        // The same-path check applies only when both folders were picked.
        if (mainFolder is not null && raidFolder is not null && SptInstallationValidator.SamePath(mainFolder, raidFolder))
        {
            await ShowErrorAsync("Installation Locations", "SPT FIKA and Raid Season must use different installation folders.");
            return false;
        }

        // The window is kept in a field so a repeated call can reactivate it.
        var progressWindow = new NewInstallProgressWindow(Root.RequestedTheme);
        _newInstallProgressWindow = progressWindow;
        // The handler below captures these two variables. They stay null until a successful run
        // fills them, so closing the window after a cancel or failure shows no prompt.
        string? bootstrapPromptMessage = null;
        List<(EvrivoEnvironmentKind Kind, string Root)>? bootstrapPromptTargets = null;
        // The one-time SPT setup instructions are shown when this window closes after a successful
        // run. Clearing the message once the run has finished keeps them from being shown twice.
        progressWindow.Closed += (_, _) =>
        {
            // The targets are always assigned before the message, so the null-forgiving operator
            // holds whenever the message is set.
            if (bootstrapPromptMessage is not null)
                _ = ShowSptInitializationRequiredAsync(bootstrapPromptMessage, bootstrapPromptTargets!);
            if (progressWindow.IsFinished)
                bootstrapPromptMessage = null;
        };
        progressWindow.SetPlan(eftRoot, eftBuild, catalog.TargetBuild, mainFolder, raidFolder);

        // Each handler is kept in a local so the finally block removes exactly the delegates added
        // here.
        Action<string> statusHandler = progressWindow.SetStatus;
        Action<double> progressHandler = progressWindow.SetProgress;
        Action<string> logHandler = progressWindow.AppendLog;
        Action<PatchDownloadProgressInfo> patchDownloadProgressHandler = progressWindow.SetPatchDownloadProgress;
        _newInstall.Status += statusHandler;
        _newInstall.Progress += progressHandler;
        _newInstall.Log += logHandler;
        _newInstall.PatchDownloadProgress += patchDownloadProgressHandler;

        // These records support the rollback. registeredKinds lists only the environments this run
        // registered, and the three settings are the values to restore.
        var registeredKinds = new List<EvrivoEnvironmentKind>();
        var previousManagerMode = _settings.Settings.ManagerMode;
        var previousRaidSeasonEnabled = _settings.Settings.RaidSeasonEnabled;
        var previousActiveEnvironment = _settings.Settings.ActiveEnvironment;
        // The flag is raised and the action buttons are refreshed before the window appears, so
        // the main window cannot start a second run.
        _newInstallInProgress = true;
        UpdateActionAvailability();
        progressWindow.Activate();

        try
        {
            // The manager mode is switched to "client" and saved before installing. Both catch
            // blocks restore the previous value.
            _settings.Settings.ManagerMode = "client";
            _settings.Save();

            var request = new NewInstallRequest(selected, eftRoot, mainFolder, raidFolder);
            // The token is also passed to Task.Run, so a cancel requested before the work starts
            // raises OperationCanceledException as well.
            var result = await Task.Run(() => _newInstall.RunAsync(request, progressWindow.CancellationToken), progressWindow.CancellationToken);
            progressWindow.SetIndeterminate("Registering new environment...");

            if (result.MainInstallRoot is not null)
            {
                // A registration failure throws into the general catch, which disconnects any
                // environment already registered earlier in this run.
                if (!_environments.TryConfigureExplicitClientIdentity(EvrivoEnvironmentKind.Main, result.MainInstallRoot, out var error))
                    throw new InvalidOperationException("SPT FIKA was created but could not be registered with EVRIVO. " + error);
                registeredKinds.Add(EvrivoEnvironmentKind.Main);
            }

            if (result.RaidSeasonInstallRoot is not null)
            {
                if (!_environments.TryConfigureExplicitClientIdentity(EvrivoEnvironmentKind.RaidSeason, result.RaidSeasonInstallRoot, out var error))
                    throw new InvalidOperationException("Raid Season was created but could not be registered with EVRIVO. " + error);
                registeredKinds.Add(EvrivoEnvironmentKind.RaidSeason);
                _settings.Settings.RaidSeasonEnabled = true;
            }

            // When both installations were created, SPT FIKA becomes the active environment.
            var activeKind = result.MainInstallRoot is not null ? EvrivoEnvironmentKind.Main : EvrivoEnvironmentKind.RaidSeason;
            // The flag follows whether Raid Season is configured at all, so a Raid Season
            // registered before this run keeps it on even when only SPT FIKA was created.
            _settings.Settings.RaidSeasonEnabled = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
            _settings.Settings.ActiveEnvironment = EnvironmentService.Id(activeKind);
            _settings.Save();

            // This is the last point where a cancel is checked. A cancel requested during
            // registration is honored here, before activation, and triggers the rollback.
            progressWindow.CancellationToken.ThrowIfCancellationRequested();
            progressWindow.SetIndeterminate("Registering SPT installation...");
            progressWindow.AppendLog("SPT installation is complete. Client mods were not installed; run Mod Update when you are ready for them.");
            progressWindow.AppendLog("One-time SPT setup is still required for this new installation. Follow the instructions shown after this window closes.");

            // Failed activation or a wrong binding throws, so both registrations are undone rather
            // than left half configured.
            if (!await ActivateEnvironmentAsync(activeKind, false, false, true))
                throw new InvalidOperationException($"Could not activate the newly created {EnvironmentService.DisplayName(activeKind)} environment.");
            if (!RuntimeEnvironmentBindingMatches(activeKind))
                throw new InvalidOperationException($"EVRIVO did not bind the newly created {EnvironmentService.DisplayName(activeKind)} installation to its correct install root and mod database.");
            UpdateEnvironmentUi();
            // The targets list one entry per created installation, and the setup prompt uses it
            // after the window closes.
            bootstrapPromptTargets = new List<(EvrivoEnvironmentKind Kind, string Root)>();
            if (result.MainInstallRoot is not null)
                bootstrapPromptTargets.Add((EvrivoEnvironmentKind.Main, result.MainInstallRoot));
            if (result.RaidSeasonInstallRoot is not null)
                bootstrapPromptTargets.Add((EvrivoEnvironmentKind.RaidSeason, result.RaidSeasonInstallRoot));

            // The Both text asks the user to repeat the setup once for each installation. The
            // single text names the environment that was created.
            bootstrapPromptMessage = selected == NewInstallSelection.Both
                ? "SPT FIKA and Raid Season were created and registered successfully.\n\n"
                + "Before using them through EVRIVO, complete this one-time SPT setup for each installation:\n\n"
                + "1. Run SPT.Server.exe and wait until you see these green lines:\n"
                + "   Started webserver at https://127.0.0.1:6969\n"
                + "   Started websocket at wss://127.0.0.1:6969\n"
                + "   Server has started, happy playing\n\n"
                + "2. Run SPT.Launcher.exe and create a temporary local profile. It does not need to match your Fika profile.\n\n"
                + "3. Click Start Game.\n\n"
                + "4. Let EFT reach the character creation screen, then close the game.\n\n"
                + "Repeat these steps once for each installation, one at a time. After you click OK, EVRIVO will open both SPT folders and select SPT.Server.exe for you."
                : $"{EnvironmentService.DisplayName(activeKind)} was created and registered successfully.\n\n"
                + "Before using it through EVRIVO, complete this one-time SPT setup:\n\n"
                + "1. Run SPT.Server.exe and wait until you see these green lines:\n"
                + "   Started webserver at https://127.0.0.1:6969\n"
                + "   Started websocket at wss://127.0.0.1:6969\n"
                + "   Server has started, happy playing\n\n"
                + "2. Run SPT.Launcher.exe and create a temporary local profile. It does not need to match your Fika profile.\n\n"
                + "3. Click Start Game.\n\n"
                + "4. Let EFT reach the character creation screen, then close the game.\n\n"
                + "After you click OK, EVRIVO will open the SPT folder and select SPT.Server.exe for you.";
            // Completion is marked only after the prompt message is set, so closing the window
            // from this point shows the setup instructions.
            progressWindow.MarkComplete(selected == NewInstallSelection.Both
                ? "SPT FIKA and Raid Season were created and registered successfully. Run Mod Update when you are ready to install client mods."
                : $"{EnvironmentService.DisplayName(activeKind)} was created and registered successfully. Run Mod Update when you are ready to install client mods.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Registrations are disconnected newest first. Exceptions from each disconnect are
            // swallowed so the settings below are still restored. Files already created on disk
            // are left in place.
            _batchClientUpdateActive = false;
            foreach (var kind in registeredKinds.AsEnumerable().Reverse())
            {
                try { _environments.DisconnectClientEnvironment(kind, out _); } catch { }
            }
            _settings.Settings.ManagerMode = previousManagerMode;
            _settings.Settings.RaidSeasonEnabled = previousRaidSeasonEnabled;
            _settings.Settings.ActiveEnvironment = previousActiveEnvironment;
            _settings.Save();
            // A cancellation goes to the window log only, while a failure is also written in full
            // to the application log.
            AppendLog("New installation canceled by user.");
            progressWindow.MarkCanceled();
            return false;
        }
        catch (Exception ex)
        {
            _batchClientUpdateActive = false;
            foreach (var kind in registeredKinds.AsEnumerable().Reverse())
            {
                try { _environments.DisconnectClientEnvironment(kind, out _); } catch { }
            }
            _settings.Settings.ManagerMode = previousManagerMode;
            _settings.Settings.RaidSeasonEnabled = previousRaidSeasonEnabled;
            _settings.Settings.ActiveEnvironment = previousActiveEnvironment;
            _settings.Save();
            // The full exception goes to the application log, while the main log and the progress
            // log get only its message.
            AppLog.Write("New installation failed: " + ex);
            AppendLog("❌ New installation failed: " + ex.Message);
            progressWindow.AppendLog("ERROR: " + ex.Message);
            progressWindow.MarkFailed("Your legitimate live Escape from Tarkov installation was not modified. Any new SPT files that were already created were left in place for inspection, but the failed environment was not kept registered in EVRIVO.");
            return false;
        }
        finally
        {
            // The finally block runs on success, cancel and failure alike, so installer events
            // stop reaching this window and the in-progress flag is cleared. The early returns
            // before the try never set the flag, so they skip this step.
            _newInstall.Status -= statusHandler;
            _newInstall.Progress -= progressHandler;
            _newInstall.Log -= logHandler;
            _newInstall.PatchDownloadProgress -= patchDownloadProgressHandler;
            _newInstallInProgress = false;
            UpdateActionAvailability();
        }
    }
}
