using System.Runtime.InteropServices;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Moves the main window's placement (restored bounds in physical pixels, and whether it was
/// maximized) to and from the settings. The caller saves the settings.
/// </summary>
public static class WindowStateService
{
    public static void Restore(nint hwnd, EvrivoSettings settings)
    {
        var placement = new WindowPlacement { length = Marshal.SizeOf<WindowPlacement>() };
        if (!GetWindowPlacement(hwnd, ref placement))
            return;
        placement.showCmd = settings.WindowPlacementSaved && settings.WindowMaximized ? 3 : 1; // SW_SHOWMAXIMIZED : SW_SHOWNORMAL
        placement.rcNormalPosition = new Rect
        {
            Left = settings.WindowX,
            Top = settings.WindowY,
            Right = settings.WindowX + (int)settings.WindowWidth,
            Bottom = settings.WindowY + (int)settings.WindowHeight
        };
        // Bounds that would put the window fully off screen are moved back on screen by Windows.
        SetWindowPlacement(hwnd, ref placement);
    }

    public static void Save(nint hwnd, EvrivoSettings settings)
    {
        var placement = new WindowPlacement { length = Marshal.SizeOf<WindowPlacement>() };
        if (!GetWindowPlacement(hwnd, ref placement))
            return;
        var bounds = placement.rcNormalPosition;
        settings.WindowX = bounds.Left;
        settings.WindowY = bounds.Top;
        settings.WindowWidth = bounds.Right - bounds.Left;
        settings.WindowHeight = bounds.Bottom - bounds.Top;
        // A window minimized from the maximized state carries WPF_RESTORETOMAXIMIZED.
        settings.WindowMaximized = placement.showCmd == 3 || (placement.showCmd == 2 && (placement.flags & 2) != 0);
        settings.WindowPlacementSaved = true;
    }

    private struct Rect { public int Left, Top, Right, Bottom; }

    private struct WindowPlacement
    {
        public int length, flags, showCmd;
        public int minX, minY, maxX, maxY;
        public Rect rcNormalPosition;
    }

    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref WindowPlacement placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint hwnd, ref WindowPlacement placement);
}
