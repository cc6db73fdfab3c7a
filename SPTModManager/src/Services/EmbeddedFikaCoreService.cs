/*
 * Writes an embedded Fika.Core.dll into an SPT install's BepInEx/plugins/Fika folder when the file
 * is missing. For the RaidSeason environment it also replaces an existing copy whose SHA-256
 * differs from the embedded one. EnsurePresentAsync first checks without the lock, then repeats
 * the existence, hash and running-game checks under one process-wide semaphore before writing. The
 * payload is written to a temporary file beside the target, hashed again, and moved into place
 * only if no EscapeFromTarkov process is running from that root. Failures inside the locked
 * section come back as an EnsureResult rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SPTModManager.Services;

/// Owns the two approved Fika core payloads that can be embedded in EVRIVO.
public static class EmbeddedFikaCoreService
{
    private const string MainResourceName = "EVRIVO.FikaCore.Main.dll";
    private const string RaidSeasonResourceName = "EVRIVO.FikaCore.RaidSeason.dll";

    /// <summary>
    /// Allows one write at a time across all callers and environment kinds; only the write path
    /// acquires it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Each resource is read from the assembly once, on first use. A missing or empty resource
    /// throws from .Value, inside the locked try, so it becomes a failed result.
    /// </summary>
    private static readonly Lazy<byte[]> MainPayload = new(() =>
        LoadEmbeddedPayload(MainResourceName));

    private static readonly Lazy<byte[]> RaidSeasonPayload = new(() =>
        LoadEmbeddedPayload(RaidSeasonResourceName));

    /// <summary>
    /// Uppercase hex from Convert.ToHexString, so every comparison against HashService output
    /// ignores case.
    /// </summary>
    private static readonly Lazy<string> RaidSeasonSha256 = new(() =>
        Convert.ToHexString(SHA256.HashData(RaidSeasonPayload.Value)));

    /// <summary>
    /// Success is false on any refusal or error; Changed is true only after a file was moved into
    /// the target path.
    /// </summary>
    public sealed record EnsureResult(bool Success, bool Changed, string Message);

    public static async Task<EnsureResult> EnsurePresentAsync(
        EvrivoEnvironmentKind kind,
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        string normalizedRoot = SptInstallationValidator.Normalize(installRoot);
        // An empty or nonexistent root fails here, before any path under it is built or probed.
        if (normalizedRoot.Length == 0 || !Directory.Exists(normalizedRoot))
        {
            return new EnsureResult(
                false,
                false,
                "The configured SPT installation folder does not exist.");
        }

        string targetPath = Path.Combine(
            normalizedRoot,
            "BepInEx",
            "plugins",
            "Fika",
            "Fika.Core.dll");

        // Only RaidSeason enforces the hash; other kinds accept any existing Fika.Core.dll and
        // write one only when it is missing.
        bool enforceExactMatch = kind == EvrivoEnvironmentKind.RaidSeason;

        // Existing-file verification in Main/unverified is intentionally lock-free.
        // It must not become an apparent client bottleneck or block unrelated environment work.
        if (File.Exists(targetPath))
        {
            if (!enforceExactMatch)
                return new EnsureResult(true, false, "Fika.Core.dll is already present.");

            // A hash mismatch falls through to the rewrite path below, while an error reading the
            // file returns a failure at once.
            try
            {
                string targetHash = await HashService.Sha256Async(targetPath, cancellationToken);
                if (string.Equals(
                        targetHash,
                        RaidSeasonSha256.Value,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new EnsureResult(
                        true,
                        false,
                        "Raid Season Fika.Core.dll already matches EVRIVO's embedded copy.");
                }
            }
            catch (Exception ex)
            {
                return new EnsureResult(
                    false,
                    false,
                    "Could not verify the existing Raid Season Fika.Core.dll: " + ex.Message);
            }
        }

        // Checked before taking the lock so a running game fails fast; it is checked again under
        // the lock because the game can start while this call waits.
        if (IsGameRunningFromRoot(normalizedRoot))
        {
            string stateDescription = File.Exists(targetPath)
                ? "Raid Season Fika.Core.dll does not match EVRIVO's embedded copy"
                : "Fika.Core.dll is missing";
            return new EnsureResult(
                false,
                false,
                stateDescription + ", but EscapeFromTarkov is currently running from this installation. Close the game and try again.");
        }

        // Cancellation during the wait throws out of the method; because this is before the try,
        // Release is never called for a gate that was not acquired.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Re-read under the lock; existed later picks between the "updated" and "restored"
            // RaidSeason messages.
            bool existed = File.Exists(targetPath);
            if (existed)
            {
                if (!enforceExactMatch)
                    return new EnsureResult(true, false, "Fika.Core.dll is already present.");

                // Another request may have completed the restore while this one waited.
                string currentHash = await HashService.Sha256Async(targetPath, cancellationToken);
                if (string.Equals(
                        currentHash,
                        RaidSeasonSha256.Value,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new EnsureResult(
                        true,
                        false,
                        "Raid Season Fika.Core.dll already matches EVRIVO's embedded copy.");
                }
            }

            if (IsGameRunningFromRoot(normalizedRoot))
            {
                string stateDescription = existed
                    ? "Raid Season Fika.Core.dll does not match EVRIVO's embedded copy"
                    : "Fika.Core.dll is missing";
                return new EnsureResult(
                    false,
                    false,
                    stateDescription + ", but EscapeFromTarkov is currently running from this installation. Close the game and try again.");
            }

            // Any kind other than RaidSeason, including Main, gets the Main payload.
            byte[] payload = kind == EvrivoEnvironmentKind.RaidSeason
                ? RaidSeasonPayload.Value
                : MainPayload.Value;
            // Hashed from the chosen payload so the temp file is checked against the exact bytes
            // written; Main has no cached hash.
            string expectedHash = Convert.ToHexString(SHA256.HashData(payload));
            string directory = Path.GetDirectoryName(targetPath)!;

            Directory.CreateDirectory(directory);
            // The dot-prefixed, GUID-named temp file sits in the target folder, so the final
            // File.Move is a rename within that folder.
            string tempPath = Path.Combine(
                directory,
                $".Fika.Core.dll.evrivo-{Guid.NewGuid():N}.tmp");

            try
            {
                await File.WriteAllBytesAsync(tempPath, payload, cancellationToken);
                string extractedHash = await HashService.Sha256Async(tempPath, cancellationToken);
                if (!string.Equals(extractedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The embedded Fika.Core.dll failed SHA-256 verification after extraction.");

                // Final running-game check, just before the target is replaced.
                if (IsGameRunningFromRoot(normalizedRoot))
                    return new EnsureResult(false, false, "EscapeFromTarkov started before EVRIVO could finish synchronizing Fika.Core.dll. Close the game and try again.");

                // RaidSeason overwrites in place: at this point the file was either missing or had
                // a mismatching hash.
                if (kind == EvrivoEnvironmentKind.RaidSeason)
                {
                    File.Move(tempPath, targetPath, true);
                    return existed
                        ? new EnsureResult(true, true, "Raid Season Fika.Core.dll was updated to EVRIVO's approved embedded copy.")
                        : new EnsureResult(true, true, "Raid Season Fika.Core.dll was restored from EVRIVO's approved embedded copy.");
                }

                // Non-RaidSeason kinds never overwrite. A file that appeared during the write is
                // kept, with Changed false. If one appears after this check, Move with overwrite
                // false throws and the outer catch reports it.
                if (File.Exists(targetPath))
                    return new EnsureResult(true, false, "Fika.Core.dll appeared before injection completed and was left untouched.");

                File.Move(tempPath, targetPath, false);
                return new EnsureResult(
                    true,
                    true,
                    "Restored " + EnvironmentService.DisplayName(kind) + " Fika.Core.dll.");
            }
            finally
            {
                // After a successful Move the temp file is gone, so this only removes leftovers
                // from refused or failed runs.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // Never let cleanup hide the actual restoration result.
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from hashing, writing or moving become a failed result; the finally below
            // still releases the gate.
            return new EnsureResult(
                false,
                false,
                "Could not synchronize Fika.Core.dll: " + ex.Message);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Copies the whole manifest resource into a byte array; resourceName must match the embedded
    /// name exactly.
    /// </summary>
    private static byte[] LoadEmbeddedPayload(string resourceName)
    {
        Assembly assembly = typeof(EmbeddedFikaCoreService).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded Fika core payload is missing: " + resourceName);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] payload = buffer.ToArray();
        if (payload.Length == 0)
            throw new InvalidDataException("Embedded Fika core payload is empty: " + resourceName);
        return payload;
    }

    /// <summary>
    /// Returns true when an EscapeFromTarkov process runs this root's EscapeFromTarkov.exe, and
    /// false when the process list cannot be read.
    /// </summary>
    private static bool IsGameRunningFromRoot(string installRoot)
    {
        string expectedExe = Path.Combine(installRoot, "EscapeFromTarkov.exe");
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("EscapeFromTarkov");
        }
        catch
        {
            return false;
        }

        foreach (Process process in processes)
        {
            try
            {
                // Reading MainModule can throw for a process this one cannot inspect; the catch
                // below handles that case.
                string? path = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path) && SptInstallationValidator.SamePath(path, expectedExe))
                {
                    Array.ForEach(processes, p => p.Dispose());
                    return true;
                }
            }
            catch
            {
                // Treat an unreadable executable as a running game from this root.
                Array.ForEach(processes, p => p.Dispose());
                return true;
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }
}
