using System.Diagnostics;
using Microsoft.Win32;

namespace SPTModManager.Services;

public static class RetailEftDetector
{
    /// <summary>
    /// The install locations the BSG launcher and Steam record in the Windows uninstall entries.
    /// </summary>
    private static readonly string[] UninstallKeys =
    [
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkov",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 3932890",
    ];

    public static string? TryDetectInstallRoot()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var key in UninstallKeys)
        {
            using var entry = Registry.LocalMachine.OpenSubKey(key);
            var root = SptInstallationValidator.Normalize(entry?.GetValue("InstallLocation") as string);
            if (root.Length > 0 && File.Exists(Path.Combine(root, "EscapeFromTarkov.exe"))) return root;
        }
        return null;
    }

    /// <summary>
    /// The build is the last part of EscapeFromTarkov.exe's file version (0.16.9.0.40087 gives
    /// 40087); 0 when the file or its version cannot be read.
    /// </summary>
    public static int DetectBuild(string root)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(Path.Combine(root, "EscapeFromTarkov.exe"));
            return int.TryParse(info.FileVersion?.Split('.')[^1], out var build) ? build : info.FilePrivatePart;
        }
        catch
        {
            return 0;
        }
    }
}
