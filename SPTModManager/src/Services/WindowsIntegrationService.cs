using System.Diagnostics;
using Microsoft.Win32;

namespace SPTModManager.Services;

public static class WindowsIntegrationService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string StartupCommand => $"\"{AppPaths.ExecutablePath}\"";

    /// <summary>
    /// Asks every process running this exact executable to close its main window, waits up to
    /// graceMs, then kills it with its child processes.
    /// </summary>
    public static void GracefulCloseExecutable(string path, int graceMs)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (process)
            {
                try
                {
                    if (!SptInstallationValidator.SamePath(process.MainModule?.FileName, path)) continue;
                    if (process.CloseMainWindow()) process.WaitForExit(graceMs);
                    if (!process.HasExited) process.Kill(true);
                    process.WaitForExit(graceMs);
                }
                catch (Exception ex)
                {
                    AppLog.Write($"Could not close '{path}': {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Re-applies the Run entry when one exists for another path or file name of the manager, so
    /// it points here, or is removed when startup is off.
    /// </summary>
    public static void MigrateLegacyStartupIfPresent(bool startWithWindows)
    {
        if (OperatingSystem.IsWindows() && Registry.GetValue(@"HKEY_CURRENT_USER\" + RunKey, AppIdentity.ProductName, null) is string command
            && !string.Equals(command, StartupCommand, StringComparison.OrdinalIgnoreCase))
            ApplyStartup(startWithWindows);
    }

    /// <summary>Only the canonical executable, the one self-update replaces, is registered.</summary>
    public static bool IsStartupEligibleInstallation()
        => string.Equals(Path.GetFileName(AppPaths.ExecutablePath), AppIdentity.CanonicalFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sets or removes the HKCU Run entry; false when startup could not be enabled.</summary>
    public static bool ApplyStartup(bool enable)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enable && IsStartupEligibleInstallation())
            {
                key.SetValue(AppIdentity.ProductName, StartupCommand);
                return true;
            }
            key.DeleteValue(AppIdentity.ProductName, false);
            return !enable;
        }
        catch (Exception ex)
        {
            AppLog.Write("Could not update the Windows startup entry: " + ex.Message);
            return false;
        }
    }

    public static void OpenFolderAndSelectFile(string path)
        => Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();
}
