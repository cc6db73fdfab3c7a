/*
 * Runs first-run onboarding and the related dialogs for the main window, reading and updating the
 * shared _environments and _settings state. AutoOnboardIfNeededAsync runs install setup when
 * nothing is configured, makes sure a configured environment is active, sets the Raid Season flag
 * to match, offers once to add the second Fika server installation, and then saves server manager
 * mode. CopyGameSettingsToRaidSeasonAsync copies settings files from the Main install to the Raid
 * Season install, but only after checks for busy operations, a running game and missing files, and
 * after the user confirms. The remaining helpers show a folder picker and a dialog for choosing
 * which installation to create.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SPTModManager.Models;
using SPTModManager.Services;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using Path = System.IO.Path;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Changes to settings are saved twice: right after the one-time prompt is answered, and again
    /// at the end when the mode is set to server.
    /// </summary>
    private async Task AutoOnboardIfNeededAsync()
    {
        // With no environment configured, setup must succeed first. If it fails, or the resulting
        // mode is not server manager, the method returns without setting ManagerMode or saving.
        if (!_environments.AnyConfigured)
        {
            bool configured = await EnsureInstallSetupAsync();
            if (!configured || !IsServerManager)
            {
                return;
            }
        }

        // The active kind may point at an environment that is not configured. Main is preferred,
        // and Raid Season is the fallback, so the active environment is never left unconfigured
        // when either kind exists.
        if (!_environments.IsConfigured(_environments.ActiveKind))
        {
            EvrivoEnvironmentKind activeKind = _environments.IsConfigured(EvrivoEnvironmentKind.Main)
                ? EvrivoEnvironmentKind.Main
                : EvrivoEnvironmentKind.RaidSeason;
            _environments.Activate(activeKind);
        }

        // A configured Raid Season always forces the flag on. When Raid Season is not configured,
        // an existing true or false value is left alone, and only a null value becomes false.
        if (_environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason))
        {
            _settings.Settings.RaidSeasonEnabled = true;
        }
        else if (!_settings.Settings.RaidSeasonEnabled.HasValue)
        {
            _settings.Settings.RaidSeasonEnabled = false;
        }

        // Runs only when exactly one environment is configured and the question has never been
        // asked. The missing kind is the opposite of the configured one: if Main exists, the offer
        // is to add Raid Season.
        if (!_settings.Settings.ServerAdditionalEnvironmentPrompted && _environments.ConfiguredCount == 1)
        {
            EvrivoEnvironmentKind existingKind = _environments.IsConfigured(EvrivoEnvironmentKind.Main)
                ? EvrivoEnvironmentKind.Main
                : EvrivoEnvironmentKind.RaidSeason;
            EvrivoEnvironmentKind additionalKind = existingKind == EvrivoEnvironmentKind.Main
                ? EvrivoEnvironmentKind.RaidSeason
                : EvrivoEnvironmentKind.Main;
            ContentDialog installationDialog = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Manage Both Fika Servers?",
                Content = $"This EVRIVO is configured for {EnvironmentService.DisplayName(existingKind)}. " +
                          $"Do you also want this same EVRIVO to manage a separate {EnvironmentService.DisplayName(additionalKind)} Fika server installation? You can add it later from Settings.",
                PrimaryButtonText = "Yes, add it",
                SecondaryButtonText = "No",
                DefaultButton = ContentDialogButton.Secondary
            };

            ContentDialogResult installationChoice = await installationDialog.ShowAsync();
            // The prompted flag is saved before the choice is acted on, so answering No, closing
            // the dialog, or leaving the add flow part way still prevents the question from
            // appearing again.
            _settings.Settings.ServerAdditionalEnvironmentPrompted = true;
            _settings.Save();

            if (installationChoice == ContentDialogResult.Primary)
            {
                bool added = await ConfigureEnvironmentSelectionAsync(
                    additionalKind, true,
                    additionalKind == EvrivoEnvironmentKind.Main ? "Add SPT FIKA Server" : "Add Raid Season Server",
                    $"Select the root folder of the separate {EnvironmentService.DisplayName(additionalKind)} Fika server installation.",
                    false);
                // Only a successful Raid Season addition turns the flag on. Adding Main leaves the
                // Raid Season flag as it was.
                if (added && additionalKind == EvrivoEnvironmentKind.RaidSeason)
                {
                    _settings.Settings.RaidSeasonEnabled = true;
                }
            }
        }

        _settings.Settings.ManagerMode = "server";
        _settings.Save();
    }

    /// <summary>
    /// Returns the chosen folder path, or null if the user cancels or the picker fails. On failure
    /// an error dialog is shown before returning.
    /// </summary>
    private async Task<string?> PickFolderAsync(string? commitButtonText = null)
    {
        try
        {
            var picker = new FolderPicker();
            if (!string.IsNullOrWhiteSpace(commitButtonText))
            {
                picker.CommitButtonText = commitButtonText;
            }

            // The picker is given the "*" filter, then tied to the window handle, because a
            // desktop app has no core window for the picker to attach to.
            picker.FileTypeFilter.Add("*");
            InitializeWithWindow.Initialize(picker, _hwnd);
            StorageFolder? folder = await picker.PickSingleFolderAsync();
            return folder?.Path;
        }
        catch (Exception exception)
        {
            await ShowErrorAsync("Select SPT Installation", $"Could not open the folder picker: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// When fromRaidSeasonSetup is true, the method is running as a follow-up to Raid Season setup,
    /// so it changes its wording and stays silent when the copy cannot happen. Nothing happens at
    /// all unless the app is in client manager mode.
    /// </summary>
    private async Task CopyGameSettingsToRaidSeasonAsync(bool fromRaidSeasonSetup)
    {
        if (!IsClientManager)
        {
            return;
        }

        bool mainConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.Main);
        bool raidSeasonConfigured = _environments.IsConfigured(EvrivoEnvironmentKind.RaidSeason);
        if (mainConfigured && raidSeasonConfigured)
        {
            // Copying is refused while a sync, an update, a server runtime task or a batch client
            // update is running, so settings are not changed while one of those is in progress.
            if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy || _batchClientUpdateActive)
            {
                await ShowInfoAsync("Copy Game Settings", "Finish the active EVRIVO operation before copying game settings.");
                return;
            }

            if (IsManagedGameRunning())
            {
                await ShowInfoAsync("Copy Game Settings", "Close the game before copying settings. The game can write its settings again when it exits, which could undo the transfer.");
                return;
            }

            string sourcePath = _settings.Settings.MainEnvironment.InstallPath;
            string destinationPath = _settings.Settings.RaidSeasonEnvironment.InstallPath;
            // Inspect checks both paths without changing anything. Its error text, source
            // availability and destination file count decide which dialog is shown next.
            SptSettingsTransferInspection inspection = SptSettingsTransferService.Inspect(sourcePath, destinationPath);
            if (!string.IsNullOrWhiteSpace(inspection.Error))
            {
                await ShowErrorAsync("Copy Game Settings", inspection.Error!);
                return;
            }

            if (!inspection.SourceAvailable)
            {
                string missingSourceMessage = $"No SPT FIKA settings files were found in:\n{inspection.SourcePath}\n\n" +
                                              "Launch or configure SPT FIKA first, then use Settings > Managed Environments to copy them later.";
                if (fromRaidSeasonSetup)
                {
                    // During setup the message opens by confirming that Raid Season itself was
                    // configured, so the missing settings are not read as a failed setup.
                    missingSourceMessage = $"Raid Season was configured successfully, but {missingSourceMessage}";
                }

                await ShowInfoAsync("Copy Game Settings", missingSourceMessage);
                return;
            }

            // The destination count chooses the text. For example, 1 gives "1 settings file" and 3
            // gives "3 settings files" plus the overwrite warning, while 0 says the folder is
            // empty.
            string destinationStatus = inspection.DestinationFileCount > 0
                ? $"\n\nRaid Season currently contains {inspection.DestinationFileCount} settings file{(inspection.DestinationFileCount == 1 ? "" : "s")}. Existing same-named files will be overwritten."
                : "\n\nRaid Season does not currently contain any settings files.";

            ContentDialog confirmation = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = fromRaidSeasonSetup
                    ? "Copy SPT FIKA Settings to Raid Season?"
                    : "Copy Game Settings to Raid Season",
                Content = new ScrollViewer
                {
                    MaxHeight = 520,
                    Content = new TextBlock
                    {
                        Text = $"Copy your SPT FIKA keybinds and game settings into Raid Season?\n\n" +
                               $"Source:\n{inspection.SourcePath}\n\n" +
                               $"Destination:\n{inspection.DestinationPath}{destinationStatus}\n\n" +
                               "Only the SPT\\user\\sptSettings folder is copied. Profiles, mods, launcher data, and other SPT files are not changed.",
                        TextWrapping = TextWrapping.Wrap
                    }
                },
                PrimaryButtonText = "Copy Settings",
                CloseButtonText = fromRaidSeasonSetup ? "Not Now" : "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            // Any result other than the primary button, including closing the dialog, cancels the
            // copy without changing any files.
            ContentDialogResult result = await confirmation.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // The copy runs on the UI thread, and any exception it throws is shown as an error
                // dialog instead of being passed to the caller.
                SptSettingsTransferResult transfer = SptSettingsTransferService.Copy(sourcePath, destinationPath);
                AppendLog($"Copied SPT FIKA game settings to Raid Season: {transfer.FilesCopied} file(s), {transfer.FilesOverwritten} overwritten.");
                await ShowInfoAsync(
                    "Game Settings Copied",
                    $"Copied {transfer.FilesCopied} settings file{(transfer.FilesCopied == 1 ? "" : "s")} from SPT FIKA to Raid Season." +
                    (transfer.FilesOverwritten > 0 ? $"\n\n{transfer.FilesOverwritten} existing Raid Season file{(transfer.FilesOverwritten == 1 ? " was" : "s were")} overwritten." : ""));
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(
                    "Copy Game Settings",
                    $"The settings transfer could not be completed.\n\n{exception.Message}");
            }
        }
        else if (!fromRaidSeasonSetup)
        {
            await ShowInfoAsync("Copy Game Settings", "Configure both SPT FIKA and Raid Season before copying game settings.");
        }
    }

    /// <summary>
    /// Returns null if the dialog is cancelled, otherwise the chosen target installation.
    /// </summary>
    private async Task<NewInstallSelection?> ShowNewInstallSelectionDialogAsync()
    {
        var environmentSelector = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0
        };
        environmentSelector.Items.Add("SPT FIKA");
        environmentSelector.Items.Add("Raid Season");
        environmentSelector.Items.Add("Both");

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = "Choose which installation you want EVRIVO to create. If you choose Both, EVRIVO prepares the compatible game files once and uses them for both installations.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(environmentSelector);

        ContentDialog selectionDialog = new()
        {
            XamlRoot = Root.XamlRoot,
            Title = "What Do You Want to Install?",
            Content = content,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await selectionDialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // The index follows the order the items were added in. Index 0, and any unexpected index
        // such as -1 when nothing is selected, maps to SptFika.
        return environmentSelector.SelectedIndex switch
        {
            1 => NewInstallSelection.RaidSeason,
            2 => NewInstallSelection.Both,
            _ => NewInstallSelection.SptFika
        };
    }
}
