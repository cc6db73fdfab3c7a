/*
 * Shows the progress of an install run driven from another thread. The caller supplies the plan,
 * status text, progress fractions, download details and log lines, and every update goes to the
 * window's UI thread through Enqueue. The window owns a cancellation source whose token the
 * running operation can read. Before a terminal state, closing the window or pressing the action
 * button only cancels that token and keeps the window open. MarkComplete, MarkFailed and
 * MarkCanceled set the finished flag, and after that the close request and the button really close
 * the window.
 */
using System;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;
using SPTModManager.Services;
using SPTModManager.Models;

namespace SPTModManager;

public sealed partial class NewInstallProgressWindow : Window
{
    private readonly AppWindow _appWindow;
    /// <summary>
    /// Until a Mark method runs, the window refuses to close, so whatever observes this token has
    /// to end by calling one of them.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Written only inside the queued Mark actions on the UI thread. The Closing handler and the
    /// button click read it on that same thread.
    /// </summary>
    private bool _finished;

    public CancellationToken CancellationToken => _cancellation.Token;
    public bool IsFinished => _finished;

    public NewInstallProgressWindow(ElementTheme theme)
    {
        InitializeComponent();
        ProgressRoot.RequestedTheme = theme;

        var windowHandle = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(windowHandle));
        _appWindow.Resize(new SizeInt32(760, 590));
        // Icon failures are swallowed so that a missing or unreadable icon cannot stop the window
        // from opening.
        try
        {
            var iconPath = SPTModManager.Services.AppIconService.GetIconPath();
            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                _appWindow.SetIcon(iconPath);
            }
        }
        catch
        {
        }

        if (_appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = true;
            presenter.IsResizable = true;
        }

        // Before a terminal state, every close attempt is vetoed and cancels again. A second
        // Cancel on an already-cancelled source does nothing more.
        _appWindow.Closing += (_, eventArgs) =>
        {
            if (_finished)
            {
                return;
            }

            _cancellation.Cancel();
            eventArgs.Cancel = true;
            SetStatus("Canceling safely...");
            SetFooter("EVRIVO is stopping the active operation. The window will close when it is safe to do so.");
        };
    }

    public void SetPlan(string sourcePath, int sourceBuild, int targetBuild, string mainDestination, string raidDestination)
    {
        Enqueue(() =>
        {
            SourcePathText.Text = sourcePath;
            BuildText.Text = $"{sourceBuild} -> {targetBuild}";
            // A blank destination means that part is skipped, so the text says so instead of
            // showing an empty field.
            MainDestinationText.Text = string.IsNullOrWhiteSpace(mainDestination) ? "Not being created" : mainDestination;
            RaidDestinationText.Text = string.IsNullOrWhiteSpace(raidDestination) ? "Not being created" : raidDestination;
        });
    }

    public void SetStatus(string status)
    {
        Enqueue(() => StatusText.Text = status);
    }

    public void SetProgress(double progress)
    {
        Enqueue(() =>
        {
            InstallProgress.IsIndeterminate = false;
            // The input is a fraction. For example, 0.42 becomes 42, while 1.3 and -0.1 clamp to
            // 100 and 0.
            InstallProgress.Value = Math.Clamp(progress * 100, 0, 100);
        });
    }

    public void SetIndeterminate(string status)
    {
        Enqueue(() =>
        {
            StatusText.Text = status;
            InstallProgress.IsIndeterminate = true;
        });
    }

    public void SetPatchDownloadProgress(PatchDownloadProgressInfo info)
    {
        Enqueue(() =>
        {
            PatchDownloadPanel.Visibility = Visibility.Visible;
            PatchDownloadProgress.IsIndeterminate = false;
            // Unlike SetProgress, this fraction is not clamped. Completion forces the text to read
            // 100% whatever the fraction is.
            PatchDownloadProgress.Value = info.Fraction * 100;
            PatchDownloadPercentText.Text = info.IsComplete ? "100%" : $"{info.Fraction:P1}";

            var received = FormatBytes(info.BytesReceived);
            var total = FormatBytes(info.TotalBytes);

            if (info.IsComplete)
            {
                PatchDownloadDetailText.Text = $"{received} / {total} • Download complete";
            }
            else if (info.BytesPerSecond > 0)
            {
                PatchDownloadDetailText.Text = $"{received} / {total} • {FormatBytes(info.BytesPerSecond)}/s";
            }
            else
            {
                PatchDownloadDetailText.Text = $"{received} / {total}";
            }
        });
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. Plain bytes get no
    /// decimals and larger units get two: 500 gives "500 B", 1536 gives "1.50 KB", and a negative
    /// value gives "0 B".
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = Math.Max(0, bytes);
        int unitIndex = 0;

        while (value >= 1024.0 && unitIndex < units.Length - 1)
        {
            value /= 1024.0;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{value:N0} {units[unitIndex]}"
            : $"{value:N2} {units[unitIndex]}";
    }

    public void AppendLog(string line)
    {
        // Blank lines are dropped before anything is queued.
        if (string.IsNullOrWhiteSpace(line)) return;

        Enqueue(() =>
        {
            // The timestamp is taken when the action runs on the UI thread, not when AppendLog was
            // called.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            LogTextBox.Text += $"[{timestamp}] {line}{Environment.NewLine}";
            // Puts the caret after the newest line.
            LogTextBox.SelectionStart = LogTextBox.Text.Length;
        });
    }

    public void SetFooter(string text)
    {
        Enqueue(() => FooterText.Text = text);
    }

    public void MarkComplete(string message)
    {
        Enqueue(() =>
        {
            // The flag is set inside the queued action, so a close attempt made before the UI
            // thread runs it is still vetoed.
            _finished = true;
            StatusText.Text = "Installation complete";
            FooterText.Text = message;
            InstallProgress.IsIndeterminate = false;
            InstallProgress.Value = 100;
            ActionButton.Content = "Close";
            ActionButton.IsEnabled = true;
        });
    }

    public void MarkFailed(string message)
    {
        Enqueue(() =>
        {
            _finished = true;
            StatusText.Text = "Installation failed";
            FooterText.Text = message;
            // Unlike completion, failure leaves the bar at whatever value it last had.
            InstallProgress.IsIndeterminate = false;
            ActionButton.Content = "Close";
            ActionButton.IsEnabled = true;
        });
    }

    public void MarkCanceled()
    {
        Enqueue(() =>
        {
            _finished = true;
            StatusText.Text = "Installation canceled";
            FooterText.Text = "The live Escape from Tarkov installation was not modified. Any partially created SPT destination was left in place for inspection or manual cleanup.";
            InstallProgress.IsIndeterminate = false;
            ActionButton.Content = "Close";
            ActionButton.IsEnabled = true;
        });
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_finished)
        {
            Close();
            return;
        }

        // Disabled so cancellation is requested once. A Mark method re-enables it and turns it
        // into a Close button.
        ActionButton.IsEnabled = false;
        _cancellation.Cancel();
        StatusText.Text = "Canceling safely...";
        FooterText.Text = "EVRIVO is stopping the active operation. Partial installation files may remain at the selected destination.";
    }

    /// <summary>
    /// Runs the action at once when already on the UI thread, otherwise posts it. The result of
    /// TryEnqueue is not checked, so a refused post is not retried.
    /// </summary>
    private void Enqueue(Action action)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
            return;
        }

        DispatcherQueue.TryEnqueue(() => action());
    }
}
