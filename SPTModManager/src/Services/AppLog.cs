/*
 * Appends timestamped lines to a log file under the local app directory. A lock serializes writers
 * within the process, and write errors are swallowed.
 */
using System.IO;

namespace SPTModManager.Services;

public static class AppLog
{
    private static readonly object Gate = new();
    public static string LogPath { get; private set; } = "";

    /// <summary>
    /// Run this before Write: until then LogPath is empty, so every append fails and is dropped
    /// silently.
    /// </summary>
    public static void Initialize()
    {
        AppPaths.Ensure();
        LogPath = Path.Combine(AppPaths.LocalAppDirectory, "evrivo.log");
        Write("=== SPT Mod Manager process starting ===");
    }

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
