/*
 * Runs the setup dialogs that make sure an SPT installation is available, either by creating a new
 * one or by linking one that already exists. The startup prompt keeps looping until a new install
 * succeeds, the user picks an existing install, or the user exits. The per-environment variant
 * skips its prompt when that environment is already configured, and maps the kind onto a
 * new-install selection.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager;

public sealed partial class MainWindow
{
    public async Task<bool> EnsureInstallSetupAsync()
    {
        // Looping re-shows the prompt after a new installation fails or is abandoned, instead of
        // returning false.
        while (true)
        {
            ContentDialog dialog = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Set Up SPT Mod Manager",
                Content = new TextBlock
                {
                    Text = "Create a brand-new SPT 4.0.13 setup from your legitimate live Escape from Tarkov installation, or connect an SPT installation that already exists.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Create New Installation",
                SecondaryButtonText = "Use Existing SPT",
                CloseButtonText = "Exit EVRIVO",
                DefaultButton = ContentDialogButton.Primary
            };
            ContentDialogResult result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                if (await RunNewInstallationAsync())
                {
                    return true;
                }

                continue;
            }
            if (result == ContentDialogResult.Secondary)
            {
                // The existing-install result is returned as is, so a false here does not bring
                // the prompt back.
                return await SetupRequiredEnvironmentSelectionAsync();
            }

            // A None result, from the close button or from dismissing the dialog, exits the
            // application.
            ExitApplication();
            return false;
        }
    }

    private async Task<bool> EnsureEnvironmentSetupAsync(
        EvrivoEnvironmentKind kind,
        string title,
        string existingMessage)
    {
        // An environment that is already configured returns true at once, with no dialog.
        if (_environments.IsConfigured(kind)) return true;

        ContentDialog dialog = new()
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = $"Create a brand-new {EnvironmentService.DisplayName(kind)} installation from your legitimate live Escape from Tarkov files, or select an SPT installation that already exists.",
            PrimaryButtonText = "Create New",
            SecondaryButtonText = "Use Existing",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Every kind other than RaidSeason maps to the SPT FIKA selection.
            NewInstallSelection selection = kind == EvrivoEnvironmentKind.RaidSeason
                ? NewInstallSelection.RaidSeason
                : NewInstallSelection.SptFika;
            return await RunNewInstallationAsync(selection);
        }
        if (result == ContentDialogResult.Secondary)
        {
            return await ConfigureEnvironmentSelectionAsync(kind, false, title, existingMessage, false);
        }
        // Cancel returns false to the caller without retrying, unlike the startup prompt.
        return false;
    }
}
