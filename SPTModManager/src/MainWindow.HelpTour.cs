/*
 * Adds three things to the main window: a guided help tour drawn on a dimming overlay, loading of
 * each environment card's portrait image, and a dialog that asks which environment a new
 * installation belongs to. Help_Click saves the current workspace, database page and settings
 * scroll offset, then builds the steps and overlay. MoveHelpStep switches views and queues
 * DrawHelpStep, which rebuilds the highlight and card on each call and on every overlay resize.
 * EndHelpTour removes the overlay and restores the saved view. A null overlay field means no tour
 * is running. LoadPortraitAsync keeps a path and write time for each environment so an unchanged
 * file is not decoded again.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SPTModManager.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SPTModManager;

public sealed partial class MainWindow
{
    #region Guided help tour

    /// <summary>
    /// Workspace, when set, is shown before the step is drawn. DatabasePage is passed to
    /// SetServerPage on every step, so steps that leave it false switch the database page off.
    /// </summary>
    private sealed record HelpTourStep(
        FrameworkElement Target,
        string Title,
        string Body,
        WorkspaceKind? Workspace = null,
        bool DatabasePage = false);

    /// <summary>
    /// Dims the window and walks through the main controls, one highlighted target and card at a
    /// time; Escape or Close ends the tour and the arrow keys step through it.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // A second click while the tour is open is ignored, so only one overlay and one key
        // handler exist at a time.
        if (_helpOverlay is not null)
            return;
        // EndHelpTour restores these three values, returning the window to the view it had before
        // the tour.
        _helpOriginalWorkspace = _activeWorkspace;
        _helpOriginalDatabasePage = DbPage.Visibility == Visibility.Visible;
        _helpOriginalSettingsScrollOffset = SettingsScrollViewer.VerticalOffset;
        _helpSteps =
        [
            new(MainEnvironmentCardContainer, "SPT FIKA", "Your SPT FIKA installation. Click its card to make it the active environment."),
            new(RaidSeasonEnvironmentCardContainer, "Raid Season", "The separate Raid Season installation, with its own mods and settings. Click its card to switch to it."),
            new(StartModUpdateButton, "Mod Update", "Brings the active environment's mods in line with its mod database.", WorkspaceKind.Mods),
            new(VerifyButton, "Verify", "Checks every managed mod file and repairs the ones that differ.", WorkspaceKind.Mods),
            new(ActivityLogBox, "Activity", "Everything EVRIVO does is logged here.", WorkspaceKind.Mods),
            new(SptUpdateButton, "SPT", "Shows the installed and latest SPT versions, and updates or rolls back SPT.", WorkspaceKind.Spt),
            new(SettingsCard, "Settings", "Installation folders, update channel, startup and tray behaviour.", WorkspaceKind.Settings),
            new(DbTree, "Mod Database", "Browse the mod database and choose which paths are included, excluded or protected.", null, true),
            new(CheckUpdatesButton, "Manager Updates", "Checks for a new version of this manager on the selected update channel.")
        ];
        // The Mod Database step is dropped when ServerTabs is not visible, which also shrinks the
        // counter on the card, for example from 9 steps to 8.
        _helpSteps.RemoveAll(step => step.DatabasePage && ServerTabs.Visibility != Visibility.Visible);
        _helpStepIndex = 0;
        // -1 matches no step, so the first draw of step 0 scrolls its target into view.
        _helpLastBroughtIntoViewIndex = -1;
        _helpCanvas = new Canvas();
        _helpOverlay = new Grid { Background = HelpBrush(120, 0, 0, 0), Children = { _helpCanvas } };
        // The overlay spans every row of Root so it covers the whole window; its canvas holds the
        // highlight and the card.
        Grid.SetRowSpan(_helpOverlay, Root.RowDefinitions.Count);
        // Redrawing on resize keeps the highlight over its target's new position.
        _helpOverlay.SizeChanged += (_, _) => DrawHelpStep();
        _helpKeyHandler = (_, args) =>
        {
            // Any other key returns before Handled is set, so it still reaches the focused
            // control.
            if (args.Key == Windows.System.VirtualKey.Escape) EndHelpTour();
            else if (args.Key == Windows.System.VirtualKey.Right) MoveHelpStep(1);
            else if (args.Key == Windows.System.VirtualKey.Left) MoveHelpStep(-1);
            else return;
            args.Handled = true;
        };
        // Passing true registers for keys already marked handled, so the arrows still step the
        // tour while a control that consumes them has focus.
        Root.AddHandler(UIElement.KeyDownEvent, _helpKeyHandler, true);
        Root.Children.Add(_helpOverlay);
        // Step 0 is drawn through the same path that the Back and Next buttons use.
        MoveHelpStep(0);
    }

    private void MoveHelpStep(int delta)
    {
        // For example, with 9 steps, Next on index 8 gives 9 and ends the tour, while Back on
        // index 0 gives -1 and is ignored.
        int next = _helpStepIndex + delta;
        if (next >= _helpSteps.Count)
        {
            EndHelpTour();
            return;
        }
        if (next < 0)
            return;
        _helpStepIndex = next;
        var step = _helpSteps[next];
        if (step.Workspace is { } workspace)
            ShowWorkspace(workspace);
        SetServerPage(step.DatabasePage);
        // Drawn after the layout pass that the changes above start.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, DrawHelpStep);
    }

    private void DrawHelpStep()
    {
        // A draw queued before EndHelpTour can run after these fields were cleared; it then does
        // nothing.
        if (_helpOverlay is null || _helpCanvas is null)
            return;
        var step = _helpSteps[_helpStepIndex];
        // A step scrolls its target into view once; its bounds are read on a later pass, after the scroll.
        if (_helpLastBroughtIntoViewIndex != _helpStepIndex)
        {
            _helpLastBroughtIntoViewIndex = _helpStepIndex;
            step.Target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
            // This draw only starts the scroll; the queued pass reads the target's bounds after
            // the scroll has moved it.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, DrawHelpStep);
            return;
        }

        // The buttons and card are rebuilt on every draw. Back is disabled on the first step, and
        // on the last step Next reads Finish and ends the tour through MoveHelpStep.
        var back = new Button { Content = "Back", IsEnabled = _helpStepIndex > 0 };
        var next = new Button { Content = _helpStepIndex == _helpSteps.Count - 1 ? "Finish" : "Next" };
        var close = new Button { Content = "Close" };
        back.Click += (_, _) => MoveHelpStep(-1);
        next.Click += (_, _) => MoveHelpStep(1);
        close.Click += (_, _) => EndHelpTour();
        var card = new Border
        {
            Width = 360,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = HelpBrush(255, 98, 176, 255),
            Background = (Brush)Application.Current.Resources["Popup"],
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"{_helpStepIndex + 1} / {_helpSteps.Count}", Opacity = 0.7 },
                    new TextBlock { Text = step.Title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    new TextBlock { Text = step.Body, TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { close, back, next } }
                }
            }
        };
        // Measuring at the fixed width of 360 with unbounded height yields the card's height
        // before it is placed.
        card.Measure(new Windows.Foundation.Size(360, double.PositiveInfinity));
        double width = _helpOverlay.ActualWidth, height = _helpOverlay.ActualHeight, cardHeight = card.DesiredSize.Height;
        // The default position centres the card. For example, an overlay of 1000 by 700 with a
        // card 200 high gives x 320 and y 250.
        double x = (width - 360) / 2, y = (height - cardHeight) / 2;
        // The previous step's highlight and card are removed before the new ones are added.
        _helpCanvas.Children.Clear();
        // A target that is not shown gets no highlight, and the card stays centred.
        if (step.Target.ActualWidth > 0)
        {
            var bounds = step.Target.TransformToVisual(_helpOverlay).TransformBounds(new Windows.Foundation.Rect(0, 0, step.Target.ActualWidth, step.Target.ActualHeight));
            var highlight = new Border
            {
                Width = bounds.Width + 8,
                Height = bounds.Height + 8,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = HelpBrush(255, 98, 176, 255),
                Background = HelpBrush(40, 255, 255, 255)
            };
            Canvas.SetLeft(highlight, bounds.X - 4);
            Canvas.SetTop(highlight, bounds.Y - 4);
            _helpCanvas.Children.Add(highlight);
            // The card goes below the target, or above it when there is no room below.
            x = Math.Clamp(bounds.X, 12, Math.Max(12, width - 372));
            // For example, with the target's bottom at 500, a card 200 high and a height of 700:
            // 500 + 16 + 200 = 716 exceeds 700, so the card goes 216 above the target's top, but
            // no higher than 12.
            y = bounds.Bottom + 16 + cardHeight <= height ? bounds.Bottom + 16 : Math.Max(12, bounds.Y - cardHeight - 16);
        }
        Canvas.SetLeft(card, x);
        Canvas.SetTop(card, y);
        _helpCanvas.Children.Add(card);
    }

    private void EndHelpTour()
    {
        if (_helpOverlay is null)
            return;
        // The same delegate instance that was added is removed here, so the key handler stops
        // firing.
        Root.RemoveHandler(UIElement.KeyDownEvent, _helpKeyHandler!);
        Root.Children.Remove(_helpOverlay);
        _helpOverlay = null;
        _helpCanvas = null;
        _helpKeyHandler = null;
        ShowWorkspace(_helpOriginalWorkspace);
        SetServerPage(_helpOriginalDatabasePage);
        // With disableAnimation set to true, the settings page jumps straight back to its saved
        // offset.
        SettingsScrollViewer.ChangeView(null, _helpOriginalSettingsScrollOffset, null, true);
    }

    #endregion

    #region Profile portrait / card background

    private async Task LoadPortraitAsync(string? portraitPath, EvrivoEnvironmentKind kind)
    {
        // Main uses the main card's controls; every other kind uses the Raid Season card's
        // controls.
        var image = kind == EvrivoEnvironmentKind.Main
            ? MainEnvironmentPortraitImage
            : RaidSeasonEnvironmentPortraitImage;
        var fallback = kind == EvrivoEnvironmentKind.Main
            ? MainEnvironmentFallbackArtwork
            : RaidSeasonEnvironmentFallbackArtwork;

        // An empty or whitespace path clears the image and shows the fallback artwork.
        if (string.IsNullOrWhiteSpace(portraitPath))
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
            return;
        }

        // The file checks run on the thread pool. Any exception there counts as unreadable, and
        // the write time feeds the cache test below.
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
        // The image is reused without reading the file only when it is already set, the path
        // matches ignoring case, and the last write time is unchanged.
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
            // The stream is disposed when the method leaves this try block, after SetSourceAsync
            // has finished reading it.
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            image.Source = bitmap;
            image.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;

            // The cache fields change only after a successful decode, so a failed load is retried
            // on the next call.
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
            // Source is cleared on failure, so the cache test above cannot match and the next call
            // reloads the file.
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
        }
    }

    #endregion

    #region Selection
    /// <summary>
    /// The loop shows the dialog again whenever it closes without either button, such as by Escape,
    /// so the method returns only after the user picks an environment.
    /// </summary>
    private async Task<EvrivoEnvironmentKind> PromptForInitialEnvironmentAsync(string installPath)
    {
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
