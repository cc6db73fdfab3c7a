/*
 * Registers a window class whose procedure is a managed delegate, creates a hidden window of that
 * class, builds a popup menu and adds one notification icon that sends its mouse events to the
 * window. OnMessage turns a left click into Show and a right click into the menu. Raise maps the
 * chosen command to one of four events. Dispose removes the icon and frees the menu, window and
 * icon handle on its first call only.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace SPTModManager.Services;

/// <summary>
/// The notification-area icon and its menu, through Shell_NotifyIcon and a hidden window that
/// receives the icon's messages on the UI thread. Menu commands are raised through the dispatcher
/// queue, after the menu has closed.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// WmTrayCallback is WM_APP + 1, the message the icon sends; its lParam carries the mouse
    /// message.
    /// </summary>
    private const int WmTrayCallback = 0x8001, WmLButtonUp = 0x0202, WmRButtonUp = 0x0205, NimAdd = 0, NimDelete = 2;
    /// <summary>
    /// Menu item ids. TrackPopupMenuEx returns one of these, or 0 when the menu is dismissed, which
    /// Raise ignores.
    /// </summary>
    private const int CmdShow = 1, CmdCheckUpdates = 2, CmdVerify = 3, CmdExit = 4;
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// Kept in a field so the garbage collector does not collect the delegate while Windows still
    /// calls it through the window class.
    /// </summary>
    private readonly WndProc _wndProc;
    private readonly nint _hwnd, _menu, _icon;
    private bool _disposed;

    public event Action? ShowRequested;
    public event Action? CheckUpdatesRequested;
    public event Action? VerifyRequested;
    public event Action? ExitRequested;

    public TrayService(DispatcherQueue queue)
    {
        _queue = queue;
        _wndProc = OnMessage;
        var instance = GetModuleHandle(null);
        var windowClass = new WndClass { lpfnWndProc = _wndProc, hInstance = instance, lpszClassName = "EVRIVO.TrayWindow" };
        RegisterClass(ref windowClass);
        // The window has no size, style or parent; it is never shown and exists only to receive
        // the icon's messages.
        _hwnd = CreateWindowEx(0, windowClass.lpszClassName, AppIdentity.ProductName, 0, 0, 0, 0, 0, 0, 0, instance, 0);

        _menu = CreatePopupMenu();
        AppendMenu(_menu, 0, CmdShow, "Show " + AppIdentity.ProductName);
        AppendMenu(_menu, 0, CmdCheckUpdates, "Check for updates");
        AppendMenu(_menu, 0, CmdVerify, "Verify mods");
        AppendMenu(_menu, 0x800, 0, null); // MF_SEPARATOR
        AppendMenu(_menu, 0, CmdExit, "Exit");

        string? iconPath = AppIconService.GetIconPath();
        // Without an icon file the handle stays 0 and the icon is added without an image.
        _icon = iconPath is null ? 0 : LoadImage(0, iconPath, 1, 0, 0, 0x10 | 0x40); // IMAGE_ICON, LR_LOADFROMFILE | LR_DEFAULTSIZE
        var data = IconData();
        data.uFlags = 0x1 | 0x2 | 0x4; // NIF_MESSAGE | NIF_ICON | NIF_TIP
        data.uCallbackMessage = WmTrayCallback;
        data.hIcon = _icon;
        data.szTip = AppIdentity.ProductName;
        Shell_NotifyIcon(NimAdd, ref data);
    }

    /// <summary>
    /// hWnd together with uID 1 identifies the icon, so Dispose must build the same pair for
    /// NIM_DELETE to find it. The strings are set so the fixed-size buffers marshal as empty text.
    /// </summary>
    private NotifyIconData IconData() =>
        new() { cbSize = Marshal.SizeOf<NotifyIconData>(), hWnd = _hwnd, uID = 1, szTip = "", szInfo = "", szInfoTitle = "" };

    private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam)
    {
        if (msg != WmTrayCallback)
            return DefWindowProc(hwnd, msg, wParam, lParam);
        if ((int)lParam == WmLButtonUp)
            Raise(CmdShow);
        else if ((int)lParam == WmRButtonUp)
        {
            GetCursorPos(out var point);
            // The menu only closes on an outside click when its owner window is in the foreground.
            SetForegroundWindow(hwnd);
            // With TPM_RETURNCMD the call returns the chosen id instead of posting WM_COMMAND, so
            // the command is handled right here.
            int command = TrackPopupMenuEx(_menu, 0x100 | 0x2, point.X, point.Y, hwnd, 0); // TPM_RETURNCMD | TPM_RIGHTBUTTON
            // Posting a null message (0) to the window after the menu returns lets the menu
            // dismiss cleanly on the following click.
            PostMessage(hwnd, 0, 0, 0);
            Raise(command);
        }
        // Handled tray messages return 0 and are not passed to DefWindowProc.
        return 0;
    }

    private void Raise(int command)
    {
        Action? handler = command switch
        {
            CmdShow => ShowRequested,
            CmdCheckUpdates => CheckUpdatesRequested,
            CmdVerify => VerifyRequested,
            CmdExit => ExitRequested,
            _ => null
        };
        if (handler is not null)
            _queue.TryEnqueue(() => handler());
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        var data = IconData();
        Shell_NotifyIcon(NimDelete, ref data);
        DestroyMenu(_menu);
        DestroyWindow(_hwnd);
        DestroyIcon(_icon);
    }

    private delegate nint WndProc(nint hwnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// The field order and Unicode strings must match WNDCLASSW, because the struct goes by
    /// reference to RegisterClassW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public int style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    /// <summary>
    /// Laid out as NOTIFYICONDATAW; cbSize from Marshal.SizeOf tells the shell which layout it is
    /// given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public nint hWnd;
        public int uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private struct Point { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClass(ref WndClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(int exStyle, string className, string title, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(nint menu, int flags, nint id, string? text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, int flags, int x, int y, nint hwnd, nint parameters);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint LoadImage(nint instance, string name, int type, int cx, int cy, int flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
}
