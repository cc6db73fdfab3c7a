using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using SPTModManager.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SPTModManager;

public sealed partial class MainWindow
{
    #region Guided help tour

    private sealed record HelpTourStep(
        FrameworkElement Target,
        string Title,
        string Body,
        WorkspaceKind? Workspace = null,
        bool DatabasePage = false);

    #endregion

    #region Profile portrait / card background

    /// <summary>
    /// Shows the portrait for one environment, or its fallback artwork; one of the two is always
    /// left visible.
    /// </summary>
    private async Task LoadPortraitAsync(string? portraitPath, EvrivoEnvironmentKind kind)
    {
        var image = kind == EvrivoEnvironmentKind.Main
            ? MainEnvironmentPortraitImage
            : RaidSeasonEnvironmentPortraitImage;
        var fallback = kind == EvrivoEnvironmentKind.Main
            ? MainEnvironmentFallbackArtwork
            : RaidSeasonEnvironmentFallbackArtwork;

        if (string.IsNullOrWhiteSpace(portraitPath))
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
            return;
        }

        // The existence check and timestamp run off the UI thread; any exception there counts as
        // unreadable and shows the fallback.
        var (canRead, lastWrite) = await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(portraitPath))
                    return (false, default(DateTime));
                return (true, File.GetLastWriteTimeUtc(portraitPath));
            }
            catch { return (false, default(DateTime)); }
        });

        if (!canRead)
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
            return;
        }

        var currentPath = kind == EvrivoEnvironmentKind.Main ? _mainPortraitPath : _raidPortraitPath;
        var currentWrite = kind == EvrivoEnvironmentKind.Main ? _mainPortraitWriteUtc : _raidPortraitWriteUtc;
        // Reload is skipped only when a picture is already shown and both the path
        // (case-insensitive) and its UTC write time match, so an overwritten file at the same path
        // is read again.
        if (image.Source is not null
            && string.Equals(currentPath, portraitPath, StringComparison.OrdinalIgnoreCase)
            && currentWrite == lastWrite)
        {
            image.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(portraitPath);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            image.Source = bitmap;
            image.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;

            // The path and write time are recorded only after a successful decode, so a failed
            // load is never treated as current.
            if (kind == EvrivoEnvironmentKind.Main)
            {
                _mainPortraitPath = portraitPath;
                _mainPortraitWriteUtc = lastWrite;
            }
            else
            {
                _raidPortraitPath = portraitPath;
                _raidPortraitWriteUtc = lastWrite;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"Profile portrait load failed for {kind}: {ex.Message}");
            // Clearing Source means the next call cannot take the reuse path and will try the file
            // again.
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
        }
    }

    #endregion

    #region Selection
    private async Task<EvrivoEnvironmentKind> PromptForInitialEnvironmentAsync(string installPath)
    {
        // Closing the dialog without choosing re-shows it, so this never returns without a kind.
        while (true)
        {
            ContentDialog chooser = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Which Environment Is This Installation For?",
                Content = $"SPT installation:\n{installPath}\n\nChoose which environment EVRIVO should manage from this folder. You can add the other environment later, but SPT FIKA and Raid Season cannot share the same SPT folder.",
                PrimaryButtonText = "SPT FIKA",
                SecondaryButtonText = "Raid Season",
                DefaultButton = ContentDialogButton.Primary
            };
            var result = await chooser.ShowAsync();
            if (result == ContentDialogResult.Primary)
                return EvrivoEnvironmentKind.Main;
            if (result == ContentDialogResult.Secondary)
                return EvrivoEnvironmentKind.RaidSeason;
        }
    }

    #endregion
}
