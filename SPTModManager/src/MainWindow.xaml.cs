/*
 * Holds the main window's state as fields: service references, a one-slot gate for dialogs,
 * dispatcher timers, activity-log updates held until a flush, in-flight poll counters, portrait
 * file paths with their write times, help-tour state, and user32 imports for window and keyboard
 * control. The handle kept in _hwnd is a nint, the same type the imported functions take for hWnd.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager;

public sealed partial class MainWindow : Window
{
    private readonly EnvironmentService _environments;
    private readonly nint _hwnd;
    private readonly AppWindow _appWindow;
    private readonly ModWatcherService _watcher;
    private readonly ModSyncService _modSync;
    private readonly SptUpdateService _sptUpdate;
    private RuntimeStatusHost? _runtimeStatusHost;
    private readonly TrayService _tray;
    /// <summary>
    /// An initial and maximum count of one means at most one caller holds the gate at a time, and a
    /// second WaitAsync waits until Release is called.
    /// </summary>
    private readonly SemaphoreSlim _dialogGate = new(1, 1);
    /// <summary>
    /// Ticks of a DispatcherQueueTimer run on its dispatcher queue's thread, which is where UI
    /// elements can be touched.
    /// </summary>
    private readonly DispatcherQueueTimer _sptTimer;
    private readonly DispatcherQueueTimer _environmentPulseTimer;
    private readonly DispatcherQueueTimer _serverStatusTimer;
    private readonly DispatcherQueueTimer _profileSnapshotTimer;
    private readonly DispatcherQueueTimer _activityUiTimer;
    private string? _pendingModStatus;
    private string? _pendingCurrentFile;
    private double? _pendingFileProgress;
    private (int Completed, int Total)? _pendingTotalProgress;
    private bool _activityLogScrollQueued;
    /// <summary>
    /// Of the three log limits, 800 lines stay visible, the trim threshold of 1200 sits above that,
    /// and at most 500 lines go out per flush.
    /// </summary>
    private const int MaxVisibleActivityLogLines = 800;
    private const int ActivityLogTrimThreshold = 1200;
    private const int MaxActivityLogLinesPerFlush = 500;
    private FikaServerRuntimeState? _lastServerRuntimeState;
    private RuntimeStatusEnvelope? _lastEnvironmentRuntimeStatus;
    private int _environmentRuntimePollInFlight;
    private int _serverStatusPollInFlight;
    private int _profileSnapshotPollInFlight;
    private DateTime _mainPortraitWriteUtc;
    private DateTime _raidPortraitWriteUtc;
    private string? _mainPortraitPath;
    private string? _raidPortraitPath;
    private double _environmentSnakeProgress;
    private SPTLauncherWindow? _launcherWindow;
    private Process? _managedGameProcess;
    private bool _batchClientUpdateActive;
    private bool _allowExit;
    private bool _simulation;
    private bool _whatsNewShown;
    private bool _mainSizeAdjusting;
    private bool _loadingSettingsUi;
    private WorkspaceKind _activeWorkspace = WorkspaceKind.Spt;
    private bool _settingsHostedInServerColumn;
    private bool _serverRuntimeBusy;
    private bool _newInstallInProgress;
    private NewInstallProgressWindow? _newInstallProgressWindow;
    private Grid? _helpOverlay;
    private Canvas? _helpCanvas;
    private int _helpStepIndex;
    private WorkspaceKind _helpOriginalWorkspace;
    private bool _helpOriginalDatabasePage;
    private double _helpOriginalSettingsScrollOffset;
    private KeyEventHandler? _helpKeyHandler;

    /// <summary>
    /// The returned short has its high bit set while the key is down, so a negative value means
    /// pressed, and its low bit reports toggle state for keys such as Caps Lock.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetKeyState(int nVirtKey);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    /// <summary>
    /// IsIconic is true while the window is minimized.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    /// <summary>
    /// The flags argument chooses which of position, size and z-order the call applies.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint flags);
}
