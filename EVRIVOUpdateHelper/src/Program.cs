/*
 * Waits for a given process to exit, checks a replacement executable against an expected SHA-256,
 * then moves it onto a target path and launches a restart program. Arguments arrive as --key value
 * pairs parsed into a case-insensitive map. The default replace mode keeps the old target as a
 * .rollback file and restores it if the new program fails to start. Normalize mode first compares
 * hashes and, when source and target already match, only deletes the source and restarts. Failures
 * are appended to a log under application data, and Main returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace EVRIVOUpdateHelper;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var map = Parse(args);
            var mode = map.GetValueOrDefault("mode") ?? "replace";
            // A non-numeric wait-pid throws here and ends in the fatal path with exit code 1.
            var pid = int.Parse(Require(map, "wait-pid"));
            var source = Require(map, "source");
            var target = Require(map, "target");
            var restart = Require(map, "restart");
            var sha256 = Require(map, "sha256");
            // Only the text "true" in any case enables this; a bare --replace-existing flag also
            // becomes "true" through Parse.
            var replaceExisting = string.Equals(map.GetValueOrDefault("replace-existing"), "true", StringComparison.OrdinalIgnoreCase);
            var log = map.GetValueOrDefault("log") ?? Path.Combine(Path.GetTempPath(), "EVRIVO.UpdateHelper.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // Logging errors are swallowed so an unwritable log never stops the update.
            void Log(string msg)
            {
                try { File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
            }

            Log($"Helper starting. mode={mode} waitPid={pid} source={source} target={target}");
            // Hashing and moving wait until the old process has exited or the wait has timed out.
            WaitForProcess(pid);
            if (!File.Exists(source)) throw new FileNotFoundException("Replacement source was not found.", source);
            var actual = Sha256(source);
            // Convert.ToHexString yields uppercase hex, so the case-insensitive compare also
            // accepts a lowercase --sha256.
            if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 mismatch: " + actual + " != " + sha256);

            if (string.Equals(mode, "normalize", StringComparison.OrdinalIgnoreCase))
                Normalize(source, target, restart, replaceExisting, Log);
            else
                Replace(source, target, restart, Log, false);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FIKA_Updater", "EVRIVO_self_update.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FATAL {ex}{Environment.NewLine}");
            }
            catch { }
            return 1;
        }
    }

    private static void Normalize(string source, string target, string restart, bool replaceExisting, Action<string> log)
    {
        if (File.Exists(target))
        {
            var sourceHash = Sha256(source);
            var targetHash = Sha256(target);
            if (sourceHash.Equals(targetHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(source);
                log("Canonical executable already contained the same build; removed duplicate versioned copy.");
                Start(restart);
                return;
            }

            // Throws before any file is moved, so both the source and the existing target stay in
            // place.
            if (!replaceExisting)
                throw new IOException("A different canonical executable already exists and replacement was not authorized.");
        }

        // Passing true means a failed replacement moves the file back to the source path instead
        // of deleting it.
        Replace(source, target, restart, log, true);
    }

    private static void Replace(string source, string target, string restart, Action<string> log, bool restoreSourceOnFailure)
    {
        var rollback = target + ".rollback";
        try { if (File.Exists(rollback)) File.Delete(rollback); } catch { }
        // Any earlier rollback copy was removed above, so this holds only the target being
        // replaced now.
        if (File.Exists(target)) File.Move(target, rollback, true);
        try
        {
            File.Move(source, target, true);
            log("Replacement moved into canonical location.");
            var started = Start(restart);
            // A program that exits within these 4 seconds counts as a failed start and triggers
            // the rollback below. On success the .rollback file is left on disk.
            Thread.Sleep(4000);
            if (started.HasExited)
                throw new InvalidOperationException($"Replacement exited immediately with code {started.ExitCode}.");
            log("Replacement appears to be running. Rollback copy retained until the replacement app confirms successful startup.");
        }
        catch
        {
            try
            {
                if (File.Exists(target))
                {
                    if (restoreSourceOnFailure)
                        File.Move(target, source, true);
                    else
                        File.Delete(target);
                }
                if (File.Exists(rollback)) File.Move(rollback, target, true);
                // Relaunches the restored target itself, not the restart path.
                if (File.Exists(target)) Start(target);
                log("Replacement failed; rollback restored and relaunched.");
            }
            catch (Exception restoreEx)
            {
                log("Rollback failed: " + restoreEx);
            }
            // Rethrows the original error so Main logs it and returns 1, even when the rollback
            // succeeded.
            throw;
        }
    }

    private static Process Start(string path)
    {
        var info = new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = true
        };
        // Process.Start can return null with shell execute, for example when no new process is
        // created.
        return Process.Start(info) ?? throw new InvalidOperationException("Windows did not start the replacement program.");
    }

    private static void WaitForProcess(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            // Waits at most 120000 ms (2 minutes), then continues even if the process is still
            // running. A pid with no running process throws, and the catch lets the update go
            // ahead at once.
            process.WaitForExit(120000);
        }
        catch { }
    }

    private static Dictionary<string, string> Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            string key = args[i][2..];
            // A key takes the next argument as its value unless that argument starts with "--".
            // For example, "--mode normalize --replace-existing" gives mode=normalize and
            // replace-existing=true. A repeated key keeps its last value.
            string value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            map[key] = value;
        }
        return map;
    }

    private static string Require(Dictionary<string, string> map, string key)
    {
        // An empty or whitespace value counts as missing.
        if (!map.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Missing --" + key);
        return value;
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
