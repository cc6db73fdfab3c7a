/*
 * Runs before any UI to check whether the process was started under a filename other than the
 * canonical one. If the names differ, a canonical file with identical content or no canonical file
 * leads straight to SelfUpdateService, which performs the rename handoff. A different canonical
 * file is first checked by product name, then the user picks with a Yes/No/Cancel box. Every path
 * past the name check returns true, telling the caller to exit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SPTModManager.Services;

/// <summary>
/// A copied, versioned or otherwise non-canonical executable cannot replace itself; it
/// immediately hands off to the canonical filename so the existing self-replacement path can
/// finish safely.
/// </summary>
public static class ExecutableNameNormalizationService
{
    /// <summary>
    /// Win32 MessageBox constants: the Yes and No return codes, the Yes/No/Cancel button set, and
    /// the question and error icons.
    /// </summary>
    private const int IdYes = 6;
    private const int IdNo = 7;
    private const uint MbYesNoCancel = 0x00000003;
    private const uint MbIconQuestion = 0x00000020;
    private const uint MbIconError = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>True only when the current process has been handed off and the caller must exit.</summary>
    public static bool HandleBeforeUi()
    {
        var current = Environment.ProcessPath;
        // Without a usable process path the check is skipped and startup continues normally.
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current))
        {
            return false;
        }
        if (string.Equals(Path.GetFileName(current), AppIdentity.CanonicalFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var directory = Path.GetDirectoryName(current) ?? throw new InvalidOperationException("The executable directory could not be determined.");
            var canonical = Path.Combine(directory, AppIdentity.CanonicalFileName);
            var currentHash = SelfUpdateService.Sha256File(current);
            var overwriteForwardedCopy = false;
            // A canonical file with identical content skips the prompt, and the handoff then runs
            // with overwriting disabled.
            if (File.Exists(canonical) && !SelfUpdateService.Sha256File(canonical).Equals(currentHash, StringComparison.OrdinalIgnoreCase))
            {
                var installedInfo = FileVersionInfo.GetVersionInfo(canonical);
                // A canonical file whose product name differs is never replaced; an error box is
                // shown and the process exits.
                if (!string.Equals(installedInfo.ProductName?.Trim(), AppIdentity.ProductName, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBoxW(
                        IntPtr.Zero,
                        $"SPT Mod Manager was launched as:\n{Path.GetFileName(current)}\n\n" +
                        "But 'SPT Mod Manager.exe' already exists and does not identify as SPT Mod Manager.\n\n" +
                        "Nothing was overwritten.",
                        "SPT Mod Manager - Filename Collision",
                        MbIconError);
                    return true;
                }

                var currentVersion = FileVersionInfo.GetVersionInfo(current).ProductVersion?.Trim() ?? "unknown";
                var installedVersion = installedInfo.ProductVersion?.Trim() ?? "unknown";
                var decision = MessageBoxW(
                    IntPtr.Zero,
                    $"This copy was launched with a versioned or non-standard filename:\n\n{Path.GetFileName(current)} ({currentVersion})\n\n" +
                    $"A different 'SPT Mod Manager.exe' already exists ({installedVersion}).\n\n" +
                    "Yes = replace the installed copy with the one you just launched.\n" +
                    "No = keep and launch the existing installed copy.\n" +
                    "Cancel = exit without changing either file.",
                    "SPT Mod Manager - Normalize Executable Name",
                    MbYesNoCancel | MbIconQuestion);
                if (decision == IdNo)
                {
                    Process.Start(new ProcessStartInfo(canonical) { WorkingDirectory = directory, UseShellExecute = true });
                    return true;
                }
                // Cancel, or closing the box, exits with both files unchanged.
                if (decision != IdYes)
                {
                    return true;
                }
                overwriteForwardedCopy = true;
            }

            // The overwrite flag is true only after the user picked Yes over a different installed
            // copy.
            new SelfUpdateService().NormalizeRunningExecutable(current, canonical, currentHash, overwriteForwardedCopy);
            AppLog.Write($"Executable filename normalization scheduled: '{Path.GetFileName(current)}' -> 'SPT Mod Manager.exe'.");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("Executable filename normalization failed: " + ex);
            MessageBoxW(
                IntPtr.Zero,
                "SPT Mod Manager was launched with a non-standard filename and could not normalize itself.\n\n" + ex.Message + "\n\nNo executable was overwritten.",
                "SPT Mod Manager - Filename Normalization Failed",
                MbIconError);
            // Failures also return true, so the process exits instead of continuing under the
            // non-canonical name.
            return true;
        }
    }
}
