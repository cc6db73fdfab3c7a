/*
 * Backs the main window's release-notes dialog, the server database browser, the rule lists built
 * from it, window closing and tray behaviour, and the shared dialog helpers. The What's New dialog
 * turns markdown-style notes into plain text and saves the shown version once the automatic
 * showing is closed. The database tree loads folder children only when they are first needed.
 * Ctrl-click builds an ordered multi-selection in _dbBrowserSelections, which the Add button turns
 * into prefixes in the active rule list of the current environment. _dbRuleItems mirrors that
 * settings list in case-insensitive order. Every change to a settings list is followed by
 * _settings.Save().
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SPTModManager.Models;
using SPTModManager.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.UI;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Win32 virtual-key code for Ctrl, read through GetKeyState when a tree item is invoked.
    /// </summary>
    private const int VK_CONTROL = 0x11;

    /// <summary>
    /// Builds a solid brush from separate alpha, red, green and blue bytes.
    /// </summary>
    private static SolidColorBrush HelpBrush(byte a, byte r, byte g, byte b)
    {
        return new SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
    }

    /// <summary>
    /// Waits five seconds, then deletes completed self-update rollback artifacts and logs each one
    /// by file name only. Any exception is written to AppLog rather than rethrown, so the returned
    /// task never faults.
    /// </summary>
    private async Task CleanupRollbackArtifactsAfterSuccessfulStartupAsync()
    {
        await Task.Delay(5000);
        try
        {
            foreach (var removed in SelfUpdateService.CleanupCompletedRollbackArtifacts())
                AppendLog("Removed completed update rollback: " + Path.GetFileName(removed));
        }
        catch (Exception ex)
        {
            AppLog.Write("Completed rollback cleanup failed: " + ex);
        }
    }

    private async void WhatsNew_Click(object sender, RoutedEventArgs e)
    {
        await ShowWhatsNewAsync(acknowledge: false);
    }

    /// <summary>
    /// Shows the notes automatically only when the stored acknowledged version differs from the
    /// running version; passing acknowledge true records it, so the next start skips the dialog.
    /// </summary>
    private async Task MaybeShowWhatsNewAsync()
    {
        if (_settings.Settings.LastAcknowledgedReleaseNotesVersion != SelfUpdateService.CurrentVersion)
            await ShowWhatsNewAsync(acknowledge: true);
    }

    /// <summary>
    /// The version is saved only after the dialog has closed and only when acknowledge is true, so
    /// opening the notes from the button leaves the stored state unchanged.
    /// </summary>
    private async Task ShowWhatsNewAsync(bool acknowledge)
    {
        var formattedReleaseNotes = FormatReleaseNotesForDisplay(SelfUpdateService.ReadCurrentReleaseNotes());
        var notesText = new TextBlock
        {
            Text = formattedReleaseNotes,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["PrimaryTextBrush"]
        };

        var versionText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = $"SPT Mod Manager v{SelfUpdateService.CurrentVersion}",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily((string)Application.Current.Resources["FontFamilyGeist"]),
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["PrimaryTextBrush"]
        };

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "What's New",
            CloseButtonText = "Close",
            MaxWidth = 700,
            DefaultButton = ContentDialogButton.Close,
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["Popup"],
            Content = new ScrollViewer
            {
                MaxHeight = 500,
                Padding = new Thickness(12),
                Content = new StackPanel
                {
                    Spacing = 15,
                    Margin = new Thickness(12, 12, 0, 12),
                    CornerRadius = new CornerRadius(4),
                    Children =
                    {
                        versionText,
                        notesText
                    }
                }
            }
        };

        // The theme and border are set before showing, and the dialog waits behind any other
        // dialog already open.
        ApplyDialogFramelessTheme(dialog);
        await ShowDialogAsync(dialog);

        if (!acknowledge)
            return;

        _settings.Settings.LastAcknowledgedReleaseNotesVersion = SelfUpdateService.CurrentVersion;
        _settings.Save();
    }

    /// <summary>
    /// Turns markdown-like notes into plain text; for example "- **Fixed** `crash`" becomes "•
    /// Fixed crash" and "## Changes" becomes "Changes". Null or whitespace-only input yields a
    /// fixed fallback sentence.
    /// </summary>
    private static string FormatReleaseNotesForDisplay(string notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return "Release notes are not available for this build.";

        // CRLF and lone CR are both turned into LF first, so the split gives exactly one entry per
        // source line whatever the line endings.
        var lines = notes.Replace("\r\n", "\n").Replace('\r', '\n').Trim().Split('\n');
        var output = new List<string>(lines.Length);
        var firstLineSeen = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            var trimmed = line.Trim();

            // Only the first non-blank line is checked. If it is a heading naming the app and
            // containing the current version, it is dropped, since versionText already shows that
            // same text.
            if (!firstLineSeen && trimmed.Length > 0)
            {
                firstLineSeen = true;
                var headingText = trimmed.TrimStart('#').Trim();
                if (headingText.StartsWith("SPT Mod Manager", StringComparison.OrdinalIgnoreCase) &&
                    headingText.Contains(SelfUpdateService.CurrentVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // Headings lose their leading '#' marks, and "- " or "* " bullets become "• ". A
            // recognised line loses its indentation, while any other line keeps its leading
            // whitespace because only TrimEnd was applied.
            if (trimmed.StartsWith("#"))
                line = trimmed.TrimStart('#').Trim();
            else if (trimmed.StartsWith("- "))
                line = "• " + trimmed.Substring(2).Trim();
            else if (trimmed.StartsWith("* "))
                line = "• " + trimmed.Substring(2).Trim();

            // Bold, underline and code markers are removed anywhere in the line, not only in
            // matched pairs.
            line = line.Replace("**", string.Empty).Replace("__", string.Empty).Replace("`", string.Empty);
            output.Add(line);
        }

        // The final Trim removes blank lines left at the edges, for example when the dropped
        // heading was followed by an empty line.
        return string.Join(Environment.NewLine, output).Trim();
    }

    /// <summary>
    /// Rebuilds the tree from a single root whose label depends on the active environment kind. Its
    /// DbEntry has an empty relative path and is a folder, so its first level is loaded
    /// immediately.
    /// </summary>
    private async Task InitializeDbTreeAsync()
    {
        DbTree.RootNodes.Clear();
        var rootText = _environments.ActiveKind == EvrivoEnvironmentKind.RaidSeason ? "Raid Season Database/" : "SPT FIKA Database/";
        DbTree.RootNodes.Add(new TreeViewNode { Content = new DbEntry(rootText, "", true), HasUnrealizedChildren = true, IsExpanded = true });
        await LoadDbNodeAsync(DbTree.RootNodes[0]);
        RefreshDbRuleList();
    }

    /// <summary>
    /// Children are loaded before the node is marked expanded, so the node opens with its listing
    /// already filled in.
    /// </summary>
    private async void DbTree_Expanding(TreeView sender, TreeViewExpandingEventArgs args)
    {
        await LoadDbNodeAsync(args.Node);
        args.Node.IsExpanded = true;
    }

    /// <summary>
    /// A plain click replaces the whole multi-selection with this node. A Ctrl-click toggles this
    /// node in or out and keeps the others.
    /// </summary>
    private void DbTree_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        if (args.InvokedItem is not TreeViewNode node || node.Content is not DbEntry)
            return;

        // GetKeyState sets the high bit (0x8000) while the key is held down.
        var controlHeld = (GetKeyState(VK_CONTROL) & 0x8000) != 0;
        if (!controlHeld)
        {
            foreach (var selected in _dbBrowserSelections.ToList())
                SetDbBrowserSelectionMarker(selected, false);

            _dbBrowserSelections.Clear();
            _dbBrowserSelections.Add(node);
            SetDbBrowserSelectionMarker(node, true);
            DbTree.SelectedNode = node;
            return;
        }

        if (_dbBrowserSelections.Contains(node))
        {
            _dbBrowserSelections.Remove(node);
            SetDbBrowserSelectionMarker(node, false);
            // _dbBrowserSelections keeps click order, so after a removal the tree's selection
            // falls back to the most recently added node still selected, or to none.
            DbTree.SelectedNode = _dbBrowserSelections.Count == 0 ? null : _dbBrowserSelections[^1];
            return;
        }

        _dbBrowserSelections.Add(node);
        SetDbBrowserSelectionMarker(node, true);
        DbTree.SelectedNode = node;
    }

    private void SetDbBrowserSelectionMarker(TreeViewNode node, bool selected)
    {
        if (node.Content is not DbEntry entry)
            return;

        // Changes the Color of the entry's existing brush rather than replacing it: a
        // theme-dependent green when selected and fully transparent when not.
        entry.SelectionMarkerBrush.Color = selected
            ? ParseColor(_settings.Settings.Theme == "light" ? "#319B4B" : "#3CAB58")
            : Windows.UI.Color.FromArgb(0, 0, 0, 0);
    }

    private async Task LoadDbNodeAsync(TreeViewNode node)
    {
        // Skips non-folders and nodes that were already loaded. A loaded folder with no children
        // fails the Count > 0 test, so it is queried again on every expand.
        if (node.Content is not DbEntry entry || !entry.IsFolder || (!node.HasUnrealizedChildren && node.Children.Count > 0))
            return;
        try
        {
            // If the listing throws, HasUnrealizedChildren stays set, so the next expand tries
            // again after the error dialog.
            var children = await _dbBrowser.GetChildrenAsync(entry.RelativePath);
            node.Children.Clear();
            foreach (var child in children)
                node.Children.Add(new TreeViewNode { Content = child, HasUnrealizedChildren = child.IsFolder });
            node.HasUnrealizedChildren = false;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("SPT Mod Manager", "Failed to read DB listing:\n" + ex.Message);
        }
    }

    private void DbRuleTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshDbRuleList();
    }

    /// <summary>
    /// Tab 1 maps to exclude prefixes and tab 2 to protected prefixes; any other index, including 0
    /// and -1, maps to include prefixes. The live settings list is returned, so callers change
    /// settings directly and must save.
    /// </summary>
    private List<string> ActiveDbRules()
    {
        return DbRuleTabs.SelectedIndex switch
        {
            1 => _settings.Settings.CurrentEnvironment.DbExcludePrefixes,
            2 => _settings.Settings.CurrentEnvironment.CustomProtectedPrefixes,
            _ => _settings.Settings.CurrentEnvironment.DbIncludePrefixes
        };
    }

    /// <summary>
    /// Rebuilds the shown items from scratch in case-insensitive order, the same order
    /// DbAddSelected_Click keeps when it inserts.
    /// </summary>
    private void RefreshDbRuleList()
    {
        _dbRuleItems.Clear();
        foreach (var item in ActiveDbRules().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            _dbRuleItems.Add(item);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, including
    /// the root itself.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root is ScrollViewer sv) return sv;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScrollViewer(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Runs on a later low-priority dispatcher pass. Matching ignores case and a trailing '/', so
    /// "a/b" finds a stored "a/b/".
    /// </summary>
    private void ScrollDbRuleListTo(string item)
    {
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            var backing = _dbRuleItems.FirstOrDefault(x => x.TrimEnd('/').Equals(item.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (backing == null) return;
            DbRuleList.SelectedItems.Clear();
            DbRuleList.SelectedItem = backing;
            DbRuleList.ScrollIntoView(backing, ScrollIntoViewAlignment.Default);
        });
    }

    /// <summary>
    /// A null offset means nothing was captured, so nothing is queued.
    /// </summary>
    private void RestoreDbRuleScroll(double? verticalOffset)
    {
        if (verticalOffset == null) return;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            FindScrollViewer(DbRuleList)?.ChangeView(null, verticalOffset.Value, null, disableAnimation: true);
        });
    }

    /// <summary>
    /// Uses the Ctrl-click multi-selection when it has entries, otherwise the tree's single
    /// SelectedNode.
    /// </summary>
    private void DbAddSelected_Click(object sender, RoutedEventArgs e)
    {
        var selections = _dbBrowserSelections.Count > 0
            ? _dbBrowserSelections.ToList()
            : DbTree.SelectedNode == null
                ? new List<TreeViewNode>()
                : [DbTree.SelectedNode];

        if (selections.Count == 0) return;

        var rules = ActiveDbRules();
        string? scrollTarget = null;
        var addedCount = 0;

        // The offset is captured only for batch adds. A single add scrolls to its own item
        // instead.
        var batchScroll = selections.Count > 1 ? FindScrollViewer(DbRuleList) : null;
        double? savedScroll = batchScroll?.VerticalOffset;

        foreach (var selection in selections)
        {
            // The root entry has an empty relative path and is skipped here.
            if (selection.Content is not DbEntry entry || string.IsNullOrEmpty(entry.RelativePath))
                continue;

            var rel = DbBrowserService.Normalize(entry.RelativePath, entry.IsFolder);
            if (rel.Length == 0) continue;
            // The count includes entries already present in the list, so settings are saved even
            // when nothing new was added.
            addedCount++;

            // A rule that differs only in case or a trailing '/' counts as a duplicate, and the
            // stored text is reused as the scroll target.
            var backing = rules.FirstOrDefault(x => x.TrimEnd('/').Equals(rel.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (backing == null)
            {
                rules.Add(rel);
                // A linear scan keeps _dbRuleItems sorted without a rebuild. For example, with
                // ["a/", "c/"] and rel "b/", insertIdx stops at 1.
                var insertIdx = 0;
                while (insertIdx < _dbRuleItems.Count && StringComparer.OrdinalIgnoreCase.Compare(_dbRuleItems[insertIdx], rel) < 0)
                    insertIdx++;
                _dbRuleItems.Insert(insertIdx, rel);
                backing = rel;
            }

            if (selections.Count == 1)
                scrollTarget = backing;
        }

        if (addedCount == 0) return;

        _settings.Save();

        if (selections.Count == 1 && scrollTarget != null)
        {
            ScrollDbRuleListTo(scrollTarget);
        }
        else if (selections.Count > 1)
        {
            RestoreDbRuleScroll(savedScroll);
        }
    }

    /// <summary>
    /// Removes every settings entry that matches a selected item while ignoring case and a trailing
    /// '/'. On the include tab (index 0), each removed item is also added to the protected prefixes
    /// unless an equivalent is already there.
    /// </summary>
    private void DbRemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = DbRuleList.SelectedItems.Cast<string>().ToList();
        if (selected.Count == 0) return;

        // The offset is captured before any item is removed.
        var savedScroll = FindScrollViewer(DbRuleList)?.VerticalOffset;

        var rules = ActiveDbRules();
        foreach (var item in selected)
        {
            rules.RemoveAll(x => x.TrimEnd('/').Equals(item.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            var backing = _dbRuleItems.FirstOrDefault(x => x.TrimEnd('/').Equals(item.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (backing != null)
                _dbRuleItems.Remove(backing);
            if (DbRuleTabs.SelectedIndex == 0 && !_settings.Settings.CurrentEnvironment.CustomProtectedPrefixes.Any(x => x.TrimEnd('/').Equals(item.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
                _settings.Settings.CurrentEnvironment.CustomProtectedPrefixes.Add(item);
        }
        _settings.Save();

        // Restore scroll on a deferred, low-priority pass so the list has
        // finished its post-removal layout before the offset is applied.
        RestoreDbRuleScroll(savedScroll);
    }

    private void DashboardTabButton_Click(object sender, RoutedEventArgs e) => SetServerPage(false);

    private void DbTabButton_Click(object sender, RoutedEventArgs e) => SetServerPage(true);

    /// <summary>
    /// Shows exactly one of the two pages and gives the accent brush to the button of the visible
    /// page.
    /// </summary>
    private void SetServerPage(bool db)
    {
        DashboardPage.Visibility = db ? Visibility.Collapsed : Visibility.Visible;
        DbPage.Visibility = db ? Visibility.Visible : Visibility.Collapsed;
        DashboardTabButton.Background = db ? ButtonBrush() : AccentBrush();
        DbTabButton.Background = db ? AccentBrush() : ButtonBrush();
    }

    /// <summary>
    /// Checks are made in order: an allowed exit saves and shuts down; a busy sync, update or
    /// runtime cancels and asks the user; the tray setting cancels and hides the window; otherwise
    /// the window saves, shuts down and sets _allowExit so any later Closing takes the first
    /// branch.
    /// </summary>
    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowExit)
        {
            SaveWindowState();
            CleanShutdown();
            return;
        }
        if (_modSync.IsBusy || _sptUpdate.IsBusy || _serverRuntimeBusy)
        {
            args.Cancel = true;
            // The close is cancelled before the confirmation starts, because the handler cannot
            // await the dialog.
            _ = ConfirmCloseDuringUpdateAsync();
            return;
        }
        if (_settings.Settings.MinimizeToTrayOnClose)
        {
            args.Cancel = true;
            SaveWindowState();
            HideToTray();
            return;
        }
        SaveWindowState();
        CleanShutdown();
        _allowExit = true;
    }

    private async Task ConfirmCloseDuringUpdateAsync()
    {
        if (await ConfirmAsync("Quit", "An update or server runtime operation is in progress. Quit anyway?"))
            ExitApplication();
    }

    private void HideToTray()
    {
        // Show command 0 hides the window entirely, and the launcher window is minimized along
        // with it.
        ShowWindow(_hwnd, 0); // SW_HIDE
        _launcherWindow?.MinimizeFromOwner();
    }

    private void RestoreFromTray()
    {
        ShowWindow(_hwnd, 9); // SW_RESTORE
        BringToFront();
        _launcherWindow?.RestoreFromOwner();
    }

    public void MinimizeWithLauncher()
    {
        ShowWindow(_hwnd, 6); // SW_MINIMIZE
        _launcherWindow?.MinimizeFromOwner();
    }

    public void RestoreWithLauncher()
    {
        ShowWindow(_hwnd, 9); // SW_RESTORE
        BringToFront();
        _launcherWindow?.RestoreFromOwner();
    }

    /// <summary>
    /// Queued on the window's dispatcher so the Win32 calls and Activate run on its thread; a
    /// minimized window is restored before it is brought forward.
    /// </summary>
    public void BringToFront()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (IsIconic(_hwnd))
                ShowWindow(_hwnd, 9); // SW_RESTORE if minimized
            if (!SetForegroundWindow(_hwnd))
            {
                // SetForegroundWindow can fail due to focus-steal prevention.
                // Briefly making the window topmost brings it to the front.
                SetWindowPos(_hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // HWND_TOPMOST, no move/size/activate
                SetWindowPos(_hwnd, new IntPtr(-2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // HWND_NOTOPMOST
            }
            Activate();
        });
    }

    private void ExitApplication()
    {
        // Set first so that if Closing fires again it skips the busy and tray checks.
        _allowExit = true;
        SaveWindowState();
        CleanShutdown();
        Application.Current.Exit();
    }

    private void SaveWindowState()
    {
        // Captures placement from the window handle into the settings object, then writes settings
        // to storage.
        WindowStateService.Save(_hwnd, _settings.Settings);
        _settings.Save();
    }

    /// <summary>
    /// Each step has its own try so one failure cannot skip the later ones. The watcher is marked
    /// as cleanly shut down before it is disposed.
    /// </summary>
    private void CleanShutdown()
    {
        try { _activityUiTimer.Stop(); } catch { }
        try { _profileSnapshotTimer.Stop(); } catch { }
        try { _serverStatusTimer.Stop(); } catch { }
        try { _environmentPulseTimer.Stop(); } catch { }
        try { _sptTimer.Stop(); } catch { }
        try { _runtimeStatusHost?.Dispose(); } catch { }
        try { _watcher.MarkCleanShutdown(true); _watcher.Dispose(); } catch { }
        try { _tray.Dispose(); } catch { }
    }

    private async Task<bool> ConfirmAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["Popup"]
        };
        // For the self-update prompt while notes are unacknowledged, the buttons become What's New
        // (primary) and Update (secondary). Choosing What's New shows the notes without
        // acknowledging them and returns false, and only Update returns true.
        if (title == "Update SPT Mod Manager" && _settings.Settings.LastAcknowledgedReleaseNotesVersion != SelfUpdateService.CurrentVersion)
        {
            dialog.PrimaryButtonText = "What's New";
            dialog.SecondaryButtonText = "Update";
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                await ShowWhatsNewAsync(acknowledge: false);
                return false;
            }
            return result == ContentDialogResult.Secondary;
        }
        // Here only "Yes" confirms; closing or dismissing the dialog returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task ShowInfoAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["Popup"],
            XamlRoot = Content.XamlRoot
        };
        ApplyDialogFramelessTheme(dialog);

        await ShowDialogAsync(dialog);
    }

    private async Task ShowErrorAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["Popup"],
            XamlRoot = Content.XamlRoot
        };
        ApplyDialogFramelessTheme(dialog);

        await ShowDialogAsync(dialog);
    }

    /// <summary>
    /// Dialogs open in the window's popup layer, which does not take the theme set on Root, so the
    /// dialog gets that theme here, without a border.
    /// </summary>
    private void ApplyDialogFramelessTheme(ContentDialog dialog)
    {
        dialog.RequestedTheme = Root.RequestedTheme;
        dialog.BorderThickness = new Thickness(0);
    }

    /// <summary>Only one ContentDialog may be open at a time, so these dialogs wait their turn.</summary>
    private async Task ShowDialogAsync(ContentDialog dialog)
    {
        // The gate is released in finally, so a dialog that throws does not block later ones.
        await _dialogGate.WaitAsync();
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            _dialogGate.Release();
        }
    }
}
