/*
 * Walks the user through picking an SPT installation folder with modal dialogs, validating it and
 * registering it as a managed environment. ConfigureEnvironmentSelectionAsync handles an
 * environment kind already chosen by the caller and can demand a complete Fika headless/server
 * runtime. SetupRequiredEnvironmentSelectionAsync handles first-run setup, where the folder's
 * contents decide between a server path and a client path. Both methods loop until a folder passes
 * SptInstallationValidator and the environment service accepts it, re-showing the dialog after
 * every rejection. On success they write ManagerMode, ActiveEnvironment or RaidSeasonEnabled into
 * the shared settings and activate the environment.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns true once a folder is validated and configured for kind. It returns false when an
    /// optional selection is cancelled, when a new installation is running, or when the user
    /// chooses to exit. With requiredSelection, dismissing the dialog or the picker loops back
    /// instead of returning.
    /// </summary>
    private async Task<bool> ConfigureEnvironmentSelectionAsync(
        EvrivoEnvironmentKind kind,
        bool requireHeadless,
        string title,
        string message,
        bool requiredSelection)
    {
        // Managed folders cannot change during an active new installation, so the progress window
        // is brought forward for the user to finish or cancel it first.
        if (_newInstallInProgress)
        {
            _newInstallProgressWindow?.Activate();
            await ShowInfoAsync(
                "Configure Environment",
                "Finish or cancel the active new installation before changing managed installation folders.");
            return false;
        }

        // Every rejection below uses continue, which rebuilds the panel and dialog and prompts
        // again.
        while (true)
        {
            StackPanel panel = new() { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = requireHeadless
                    ? "EVRIVO validates the complete SPT runtime plus the canonical Fika headless chain: Fika.Core.dll, Fika.Headless.dll, FikaHeadlessManager.exe, HeadlessConfig.json, FikaServer.dll, FikaShared.dll, and fika.jsonc."
                    : "EVRIVO validates the game runtime, BepInEx runtime, SPT prepatch/core files, SPT launcher/server, SPTarkov.Common.dll, and SPT_Data using exact canonical paths.",
                TextWrapping = TextWrapping.Wrap
            });

            ContentDialog choose = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = title,
                Content = panel,
                PrimaryButtonText = "Choose Folder",
                SecondaryButtonText = requiredSelection ? "Exit EVRIVO" : "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            ContentDialogResult selection = await choose.ShowAsync();
            // On a required selection the secondary button reads "Exit EVRIVO" and leaves the app.
            // On an optional one it is "Cancel" and falls through to the next check.
            if (selection == ContentDialogResult.Secondary && requiredSelection)
            {
                ExitApplication();
                return false;
            }
            // Any other non-primary result, such as closing the dialog without a button,
            // re-prompts when required and returns false otherwise.
            if (selection != ContentDialogResult.Primary)
            {
                if (requiredSelection)
                    continue;
                return false;
            }

            string? folder = await PickFolderAsync();
            if (string.IsNullOrWhiteSpace(folder))
            {
                if (requiredSelection)
                    continue;
                return false;
            }

            SptInstallationValidation validation = SptInstallationValidator.Validate(folder);
            if (!validation.IsValid)
            {
                await ShowErrorAsync(
                    title,
                    "The selected folder is not a complete SPT installation.\n\n" +
                    string.Join("\n", validation.Problems.Select(p => "• " + p)));
                continue;
            }

            // A partial headless fingerprint rejects the folder whatever requireHeadless says, so
            // a half-installed server is never accepted as a client or as a server.
            if (validation.HasIncompleteHeadlessFingerprint)
            {
                await ShowErrorAsync(
                    title,
                    "This folder contains Fika headless/server components, but the active server installation is incomplete. EVRIVO will not classify it as a client or a valid server.\n\n" +
                    string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p)));
                continue;
            }

            // Server selections also need the complete headless fingerprint. The message lists the
            // headless problems when there are any, otherwise a single generic line.
            if (requireHeadless && !validation.HasCompleteHeadlessFingerprint)
            {
                string headlessProblem = validation.HasIncompleteHeadlessFingerprint
                    ? string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p))
                    : "• No canonical Fika headless/server runtime was detected in this SPT installation.";
                await ShowErrorAsync(
                    title,
                    "The selected SPT installation is not a complete Fika headless/server installation.\n\n" +
                    headlessProblem);
                continue;
            }

            // Configuration uses validation.RootPath, the validator's resolved root, rather than
            // the raw picked folder. Any rejection text is shown as is and the loop repeats.
            if (!_environments.TryConfigure(kind, validation.RootPath, out string error))
            {
                await ShowErrorAsync(title, error);
                continue;
            }

            // Only server selections switch ManagerMode and activate here. Client selections are
            // configured without becoming active.
            if (requireHeadless)
            {
                _settings.Settings.ManagerMode = "server";
                // Activation runs on a worker thread so the dialog loop stays responsive, and does
                // not save the settings itself.
                await Task.Run(() => _environments.Activate(kind, false));
            }
            UpdateEnvironmentUi();
            AppendLog("Environment configured: " + EnvironmentService.DisplayName(kind) + " → " + folder);
            // For client managers, Fika core and the profile bridge are ensured for the newly
            // configured environment. Raid Season additionally receives a copy of the game
            // settings.
            if (!requireHeadless && IsClientManager)
            {
                await EnsureFikaCoreForEnvironmentAsync(kind, true);
                await EnsureProfileBridgeForEnvironmentAsync(kind, true);
                if (kind == EvrivoEnvironmentKind.RaidSeason)
                    await CopyGameSettingsToRaidSeasonAsync(true);
            }
            return true;
        }
    }

    /// <summary>
    /// First-run setup, where a selection is mandatory. It returns true after settings are saved
    /// and false only when the user chooses Exit.
    /// </summary>
    private async Task<bool> SetupRequiredEnvironmentSelectionAsync()
    {
        while (true)
        {
            ContentDialog intro = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Select SPT Installation",
                Content = "Select the first SPT installation EVRIVO should manage. For a normal player installation, EVRIVO will ask whether this folder is for SPT FIKA or Raid Season. If a complete Fika headless/server runtime is detected, EVRIVO will ask which server it is.",
                PrimaryButtonText = "Choose Folder",
                SecondaryButtonText = "Exit EVRIVO",
                DefaultButton = ContentDialogButton.Primary
            };
            ContentDialogResult choice = await intro.ShowAsync();
            if (choice == ContentDialogResult.Secondary)
            {
                ExitApplication();
                return false;
            }
            // Closing the intro other than through its buttons just shows it again.
            if (choice != ContentDialogResult.Primary)
                continue;

            string? folder = await PickFolderAsync();
            if (string.IsNullOrWhiteSpace(folder))
                continue;
            SptInstallationValidation validation = SptInstallationValidator.Validate(folder);
            if (!validation.IsValid)
            {
                await ShowErrorAsync(
                    "Select SPT Installation",
                    "The selected folder is not a complete SPT installation.\n\n" +
                    string.Join("\n", validation.Problems.Select(p => "• " + p)));
                continue;
            }

            if (validation.HasIncompleteHeadlessFingerprint)
            {
                await ShowErrorAsync(
                    "Select SPT Installation",
                    "This folder contains Fika headless/server components, but the active server installation is incomplete. EVRIVO will not classify it as a client.\n\n" +
                    string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p)));
                continue;
            }

            // A complete headless fingerprint sends the folder down the server path: the user
            // names which server it is, and that explicit identity is registered.
            if (validation.HasCompleteHeadlessFingerprint)
            {
                EvrivoEnvironmentKind serverKind = await AskServerEnvironmentKindAsync(validation.RootPath!);
                if (!_environments.TryConfigureExplicitServerIdentity(serverKind, validation.RootPath!, out string serverError))
                {
                    await ShowErrorAsync("Fika Server Setup", serverError);
                    continue;
                }
                _settings.Settings.ManagerMode = "server";
                // This path sets RaidSeasonEnabled both ways. The client path below only ever sets
                // it to true.
                _settings.Settings.RaidSeasonEnabled = serverKind == EvrivoEnvironmentKind.RaidSeason;
                _settings.Settings.ActiveEnvironment = EnvironmentService.Id(serverKind);
                // Activate is called with false and Save comes after it, so the saved settings
                // include the mode and environment just assigned.
                _environments.Activate(serverKind, false);
                _settings.Save();
                return true;
            }

            // Without headless components the folder is treated as a player install, and the user
            // picks its environment kind.
            EvrivoEnvironmentKind kind = await PromptForInitialEnvironmentAsync(validation.RootPath!);
            if (!_environments.TryConfigureExplicitClientIdentity(kind, validation.RootPath!, out string error))
            {
                await ShowErrorAsync("SPT Client Setup", error);
                continue;
            }

            _settings.Settings.ManagerMode = "client";
            _settings.Settings.ActiveEnvironment = EnvironmentService.Id(kind);
            if (kind == EvrivoEnvironmentKind.RaidSeason)
                _settings.Settings.RaidSeasonEnabled = true;
            _environments.Activate(kind, false);
            _settings.Save();
            // This path ensures only Fika core, without the profile bridge or the game-settings
            // copy that ConfigureEnvironmentSelectionAsync runs.
            await EnsureFikaCoreForEnvironmentAsync(kind, true);
            return true;
        }
    }
}
