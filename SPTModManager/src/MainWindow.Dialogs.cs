/*
 * Builds and shows the main window's modal dialogs, each attached to Root.XamlRoot. One handler
 * confirms and then resets the saved Fika headless-profile identity for the active profile, saves
 * the settings and reapplies the role. Another explains the one-time SPT setup and opens each
 * target's SPT folder with SPT.Server.exe selected. The release-notes dialog can record the
 * current version as acknowledged, and a generic dialog shows any text in a scrolling view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Graphics;
using SPTModManager.Models;
using SPTModManager.Services;
using WinRT.Interop;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using ContentDialogResult = Microsoft.UI.Xaml.Controls.ContentDialogResult;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using ProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;

namespace SPTModManager;

public sealed partial class MainWindow
{
    private enum WorkspaceKind { Mods, Spt, Settings }

    /// <summary>
    /// The optional parameters let code call this directly as well as through a click event.
    /// </summary>
    private async void OnFikaHeadlessRolePrimaryClick(object? sender = null, RoutedEventArgs? e = null)
    {
        // The reset is refused while mod sync, an SPT update or server runtime work is busy.
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy)
        {
            await ShowInfoAsync("Fika Server Identification", "Finish the active update before changing EVRIVO between client and server mode.");
            return;
        }
        // Secondary (Cancel) is the default button, so pressing Enter does not reset.
        var confirm = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Reset Fika Server Identification?", Content = "This only clears EVRIVO's saved headless-profile identity. It does not change SPT, Fika, profiles, or mods.", PrimaryButtonText = "Reset", SecondaryButtonText = "Cancel", DefaultButton = ContentDialogButton.Secondary };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        // The watcher is prepared before the identity is reset, then the reset is saved before the
        // role is reapplied, so the reapplied role reads the cleared state.
        PrepareWatcherForRoleChange();
        FikaInstallationRoleService.Reset(_environments.ActiveProfile);
        _settings.Save();
        await ApplyCurrentFikaRoleAsync();
        await ShowInfoAsync("Fika Server Identification", "Saved server identification was cleared. This remains a Fika server environment, but server updates are blocked until the headless profile is verified again.");
    }

    private async Task ShowSptInitializationRequiredAsync(string message, IReadOnlyList<(EvrivoEnvironmentKind Kind, string Path)> targets)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "One-Time SPT Setup Required",
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
            },
            PrimaryButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary
        };
        await dialog.ShowAsync();

        // Each target is handled in turn. A failure on one target is logged and reported, then the
        // loop moves on to the next.
        foreach (var target in targets)
        {
            // For example, a target path of C:\Games\Srv gives C:\Games\Srv\SPT, if Normalize
            // leaves that path unchanged.
            var sptFolder = Path.Combine(SptInstallationValidator.Normalize(target.Path), "SPT");
            try
            {
                WindowsIntegrationService.OpenFolderAndSelectFile(Path.Combine(sptFolder, "SPT.Server.exe"));
                AppLog.Write("Opened " + EnvironmentService.DisplayName(target.Kind) + " stock SPT folder with SPT.Server.exe selected for one-time initialization: " + sptFolder);
            }
            catch (Exception ex)
            {
                AppLog.Write($"Could not open {EnvironmentService.DisplayName(target.Kind)} stock SPT folder '{sptFolder}': {ex}");
                // The error dialog is awaited inside the loop, so the next folder opens only after
                // the user dismisses it.
                await ShowErrorAsync("Open SPT Folder", "EVRIVO could not open the " + EnvironmentService.DisplayName(target.Kind) + " SPT folder automatically. Open this folder manually:\n\n" + sptFolder);
            }
        }
    }

    private async Task ShowReleaseNotesAsync(bool acknowledge)
    {
        // The raw notes for the running version are reformatted before they are put in the
        // wrapping text block.
        string notes = FormatReleaseNotesForDisplay(SelfUpdateService.ReadCurrentReleaseNotes());
        var body = new TextBlock
        {
            Text = notes,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560
        };
        var scroll = new ScrollViewer
        {
            Content = body,
            MaxHeight = 430,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "What's New",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "SPT Mod Manager " + SelfUpdateService.CurrentVersion, FontSize = 16 },
                    scroll
                }
            },
            CloseButtonText = "Got It"
        };
        await dialog.ShowAsync();
        // The current version is stored and saved only when acknowledge is true. Opening the
        // dialog with false leaves the setting unchanged.
        if (acknowledge)
        {
            _settings.Settings.LastAcknowledgedReleaseNotesVersion = SelfUpdateService.CurrentVersion;
            _settings.Save();
        }
    }

    private async Task ShowTextAsync(string title, string content)
    {
        // MaxHeight caps the dialog's height so long content scrolls instead of growing past the
        // window.
        var scroll = new ScrollViewer { Content = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap }, MaxHeight = 520 };
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = scroll, CloseButtonText = "OK" };
        await dialog.ShowAsync();
    }
}
