/*
 * Checks a remote release feed for newer builds of this app, decides whether and how to update,
 * downloads and verifies the new executable, and hands the file swap to an embedded helper
 * process. GetAvailableAsync fetches a channel manifest. Evaluate turns that manifest into an
 * UpdateDecision. DownloadAndStageAsync fetches and checks the file beside the canonical
 * executable, and ApplyStagedUpdate launches the helper with the staged path and expected hash.
 * Release notes for the incoming version are written to a pending file during staging and read
 * back after restart. Rollback files are removed only once the canonical executable is the one
 * running.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

public sealed class SelfUpdateService
{
    public const string ProductName = AppIdentity.ProductName;
    public const string ProgramId = AppIdentity.ProgramId;
    public const string CanonicalFileName = AppIdentity.CanonicalFileName;
    /// <summary>
    /// Every manifest and release file is fetched relative to this root. File names taken from a
    /// manifest are escaped before being appended.
    /// </summary>
    private const string BaseUrl = "https://files.updates.example/downloads/ProgramVersionsDB/EVRIVO/";
    /// <summary>
    /// Created with follow3xx disabled and shared by every feed and download request of this
    /// instance.
    /// </summary>
    private readonly NetworkService _network = new(follow3xx: false);

    public static string CurrentVersion => AppIdentity.Version;

    /// <summary>
    /// Any value other than a case-insensitive "Beta", including null or empty, maps to "Stable",
    /// so the rest of the class only sees these two strings.
    /// </summary>
    public static string NormalizeChannel(string channel) =>
        string.Equals(channel, "Beta", StringComparison.OrdinalIgnoreCase) ? "Beta" : "Stable";

    public string ChannelManifestUrl(string updateChannel) =>
        BaseUrl + (NormalizeChannel(updateChannel) == "Beta" ? "beta.json" : "stable.json");

    public async Task<ChannelManifest?> GetAvailableAsync(string updateChannel, CancellationToken ct = default)
    {
        // Stable users read only the stable feed; beta users get the newer of both feeds.
        if (NormalizeChannel(updateChannel) == "Stable")
            return await GetChannelManifestAsync("Stable", ct);

        // Both feeds are requested at once. Each task catches its own failures, cancellation
        // included, and yields null, so WhenAll does not throw for a feed error and .Result is
        // already complete.
        var betaTask = GetChannelManifestAsync("Beta", ct);
        var stableTask = GetChannelManifestAsync("Stable", ct);
        await Task.WhenAll(betaTask, stableTask);
        return NewestManifest(betaTask.Result, stableTask.Result);
    }

    private async Task<ChannelManifest?> GetChannelManifestAsync(string channel, CancellationToken ct)
    {
        try
        {
            return await _network.GetJsonAsync<ChannelManifest>(ChannelManifestUrl(channel), "SPT-Mod-Manager-Updater/" + CurrentVersion, ct);
        }
        catch (Exception ex)
        {
            // A transient beta feed problem must not prevent a stable update from appearing.
            AppLog.Write("EVRIVO " + channel + " update manifest read failed: " + ex);
            // Null means "no manifest" to callers, and the exception detail goes only to the log.
            return null;
        }
    }

    /// <summary>
    /// A missing manifest loses and a parseable version beats an unparseable one. With two
    /// unparseable versions the first is kept; otherwise the higher version wins and ties go to
    /// first. Example: beta 2.0.0 against stable 1.9.0 returns the beta manifest, and equal
    /// versions return the beta one because GetAvailableAsync passes it first.
    /// </summary>
    private static ChannelManifest? NewestManifest(ChannelManifest? first, ChannelManifest? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        var firstValid = SemanticVersion.TryParse(first.Version, out var firstVersion);
        var secondValid = SemanticVersion.TryParse(second.Version, out var secondVersion);
        if (firstValid && !secondValid) return first;
        if (!firstValid && secondValid) return second;
        if (!firstValid && !secondValid) return first;
        return secondVersion.CompareTo(firstVersion) > 0 ? second : first;
    }

    /// <summary>
    /// Reads versions.json from the same root. As with the channel feeds, a failure is logged and
    /// becomes null.
    /// </summary>
    public async Task<VersionsManifest?> GetVersionsAsync(CancellationToken ct = default)
    {
        try
        {
            return await _network.GetJsonAsync<VersionsManifest>(BaseUrl + "versions.json", "SPT-Mod-Manager-Updater/" + CurrentVersion, ct);
        }
        catch (Exception ex)
        {
            AppLog.Write("EVRIVO versions manifest read failed: " + ex);
            return null;
        }
    }

    /// <summary>
    /// Yields one of three outcomes: no install; a return to Stable for a prerelease build on the
    /// Stable channel; or a normal upgrade, which may be flagged as promoting a beta to its stable
    /// release.
    /// </summary>
    public UpdateDecision Evaluate(ChannelManifest manifest, string updateChannel)
    {
        if (!SemanticVersion.TryParse(CurrentVersion, out var current) || !SemanticVersion.TryParse(manifest.Version, out var latest))
            return UpdateDecision.None("The current or available version could not be interpreted as semantic versioning.");

        var target = NormalizeChannel(updateChannel);
        if (target == "Stable" && current.IsPrerelease)
        {
            // A comparison against the latest beta publication number alone would
            // hide a newer stable release. Compare the complete version first.
            if (string.Equals(current.ToString(), latest.ToString(), StringComparison.OrdinalIgnoreCase))
                return UpdateDecision.None("Already on the selected stable release.");

            // Any differing stable version is installed, even an older one, and IsDowngrade marks
            // that case. Example: running 1.3.0-beta.2 with a stable manifest of 1.2.0 sets
            // ShouldInstall, ReturningToStable and IsDowngrade all to true.
            return new UpdateDecision(true, true, latest.CompareTo(current) < 0, false, "Return to Stable");
        }

        if (latest.CompareTo(current) > 0)
        {
            // Example: running 1.2.0-beta.4 on Beta with a manifest of 1.2.0 is an upgrade to a
            // non-prerelease version, so the title becomes "Stable Release Available".
            var promotes = target == "Beta" && current.IsPrerelease && !latest.IsPrerelease;
            return new UpdateDecision(true, false, false, promotes, promotes ? "Stable Release Available" : "Update Available");
        }

        // This branch is reached when a build on Stable sees an equal or older version, or a build
        // on Beta sees no newer version.
        return UpdateDecision.None("No newer release is available on the selected channel.");
    }

    /// <summary>
    /// The manifest is checked before any download starts: it must name this program and product,
    /// carry a well-formed hash and name a file. The method then downloads to the canonical path
    /// plus ".download" and checks the SHA-256 and version resources. Finally it stores the notes
    /// and returns the ".download" path for ApplyStagedUpdate.
    /// </summary>
    public async Task<string> DownloadAndStageAsync(ChannelManifest manifest, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (!manifest.ProgramId.Equals(ProgramId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Update manifest is for {manifest.ProgramId}, not {ProgramId}.");
        if (!manifest.ProductName.Equals(ProductName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Update manifest product is {manifest.ProductName}, not {ProductName}.");
        // A hex SHA-256 digest is exactly 64 characters long.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Update manifest SHA-256 is invalid.");
        if (string.IsNullOrWhiteSpace(manifest.File))
            throw new InvalidDataException("Update manifest does not contain a release filename.");

        // Always acquire the app executable even when the running
        // process already reports the requested version.
        var staged = Path.Combine(AppPaths.BaseDirectory, CanonicalFileName);
        var download = staged + ".download";
        var url = BaseUrl + Uri.EscapeDataString(manifest.File);
        await _network.DownloadAsync(url, download, "SPT-Mod-Manager-Updater/" + CurrentVersion, progress, ct);
        var sha = await HashService.Sha256Async(download, ct);
        // The comparison ignores hex letter case. A mismatched file is deleted as a best effort,
        // so no wrong download is left beside the executable.
        if (!sha.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(download); } catch { }
            throw new InvalidDataException($"Downloaded update failed SHA-256 validation ({sha} != {manifest.Sha256}).");
        }
        ValidateExecutableIdentity(download, manifest.Version);
        // Notes are saved only after both checks pass, so the pending notes file names a version
        // that was actually staged.
        SavePendingReleaseNotes(manifest.Version, manifest.ReleaseNotesMarkdown);
        return download;
    }

    private static void ValidateExecutableIdentity(string path, string expectedVersion)
    {
        // Validate the PE resources so a renamed beta/stable asset cannot silently
        // become the canonical stable executable after a channel promotion.
        try
        {
            // Any failure other than the two checks below is wrapped as InvalidDataException, so
            // callers see one exception type for every rejected download.
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.Equals(info.ProductName?.Trim(), ProductName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Downloaded update ProductName is '{info.ProductName}', expected '{ProductName}'.");
            var actualVersion = info.ProductVersion?.Trim() ?? "";
            // Beta resources may append source metadata such as 0.9.1-beta.1+sha.xxxxxxx.
            if (!actualVersion.StartsWith(expectedVersion, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Downloaded update ProductVersion is '{actualVersion}', expected '{expectedVersion}'.");
        }
        catch (InvalidDataException) { throw; }
        catch (Exception ex) { throw new InvalidDataException("Downloaded update executable metadata could not be validated.", ex); }
    }

    /// <summary>
    /// Extracts the embedded helper into the updater directory and returns its path. The file on
    /// disk is rewritten only when its SHA-256 differs from the embedded bytes or cannot be
    /// checked.
    /// </summary>
    public string EnsureUpdateHelper()
    {
        Directory.CreateDirectory(AppPaths.UpdaterDirectory);
        var target = Path.Combine(AppPaths.UpdaterDirectory, "EVRIVO.UpdateHelper.exe");
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EVRIVO.UpdateHelper.exe")
            ?? throw new InvalidOperationException("Embedded EVRIVO update helper was not found. Rebuild with build_release.bat.");
        using var ms = new MemoryStream(); stream.CopyTo(ms); var bytes = ms.ToArray();
        var replace = true;
        // Any error while reading the existing file, such as a lock, leaves replace set to true.
        try { if (File.Exists(target)) { using var existing = File.OpenRead(target); var existingHash = Convert.ToHexString(SHA256.HashData(existing)); var embeddedHash = Convert.ToHexString(SHA256.HashData(bytes)); replace = !existingHash.Equals(embeddedHash, StringComparison.OrdinalIgnoreCase); } } catch { replace = true; }
        if (replace)
        {
            // The bytes are written to ".new" and then moved over the target with overwrite, so a
            // half-written file never carries the helper's name.
            var temp = target + ".new";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, target, true);
        }
        // Hiding the file is best-effort, and a failure is ignored.
        try { File.SetAttributes(target, File.GetAttributes(target) | FileAttributes.Hidden); } catch { }
        return target;
    }

    /// <summary>
    /// Replaces the canonical executable in the application directory with the staged file and
    /// restarts that same path.
    /// </summary>
    public void ApplyStagedUpdate(string stagedPath, string expectedSha256)
    {
        var target = Path.Combine(AppPaths.BaseDirectory, CanonicalFileName);
        ApplyReplacement(stagedPath, target, target, expectedSha256, "replace", replaceExisting: true);
    }

    /// <summary>
    /// Launches the same helper as ApplyStagedUpdate, but in "normalize" mode. The source is the
    /// running file, the target and restart path are both canonicalPath, and replaceExisting is
    /// passed through.
    /// </summary>
    public void NormalizeRunningExecutable(string currentPath, string canonicalPath, string expectedSha256, bool replaceExisting)
        => ApplyReplacement(currentPath, canonicalPath, canonicalPath, expectedSha256, "normalize", replaceExisting);

    /// <summary>
    /// Builds the helper command line and starts it through the shell. This process's id goes in
    /// --wait-pid, and the method returns once the process starts, without waiting for it.
    /// </summary>
    private void ApplyReplacement(string source, string target, string restart, string expectedSha256, string mode, bool replaceExisting)
    {
        var helper = EnsureUpdateHelper();
        // Paths are quoted because they may contain spaces. The hash and flags are hex digits or
        // fixed words, so they are passed bare.
        var args = string.Join(' ', new[]
        {
            "--mode", mode,
            "--wait-pid", Environment.ProcessId.ToString(),
            "--source", Quote(source), "--target", Quote(target), "--restart", Quote(restart),
            "--sha256", expectedSha256,
            "--replace-existing", replaceExisting ? "true" : "false",
            "--log", Quote(AppPaths.UpdateLogFile)
        });
        var psi = new ProcessStartInfo(helper, args) { WorkingDirectory = AppPaths.UpdaterDirectory, UseShellExecute = true };
        if (Process.Start(psi) is null) throw new InvalidOperationException("Windows did not start the EVRIVO update helper.");
    }

    /// <summary>
    /// Writes the version and notes as indented JSON, with null notes stored as empty. Any write
    /// failure is swallowed, so staging never fails over notes.
    /// </summary>
    public static void SavePendingReleaseNotes(string version, string notes)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { version, release_notes_markdown = notes ?? "" }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(AppPaths.PendingReleaseNotesFile, json);
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable. Missing or null properties become empty
    /// strings.
    /// </summary>
    public static (string Version, string Notes)? ReadPendingReleaseNotes()
    {
        try
        {
            if (!File.Exists(AppPaths.PendingReleaseNotesFile)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.PendingReleaseNotesFile));
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var notes = root.TryGetProperty("release_notes_markdown", out var n) ? n.GetString() ?? "" : "";
            return (version, notes);
        }
        catch { return null; }
    }

    /// <summary>
    /// Prefers notes saved for exactly the running version, which is how notes downloaded with an
    /// update appear after restart. Otherwise it falls back to the embedded notes resource, and
    /// then to a fixed message.
    /// </summary>
    public static string ReadCurrentReleaseNotes()
    {
        var pending = ReadPendingReleaseNotes();
        if (pending is not null && string.Equals(pending.Value.Version, CurrentVersion, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(pending.Value.Notes))
            return pending.Value.Notes.Trim();
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EVRIVO.ReleaseNotes.md");
            if (stream is null) return "Release notes are not available for this build.";
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(text) ? "Release notes are not available for this build." : text.Trim();
        }
        catch { return "Release notes are not available for this build."; }
    }


    /// <summary>
    /// Deletes the ".rollback" and ".migration.rollback" files beside the canonical executable and
    /// returns the paths removed. An empty list comes back when the process path is unknown, cannot
    /// be resolved or is not the canonical executable.
    /// </summary>
    public static IReadOnlyList<string> CleanupCompletedRollbackArtifacts()
    {
        var removed = new List<string>();
        var target = Path.Combine(AppPaths.BaseDirectory, CanonicalFileName);
        var currentProcess = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentProcess)) return removed;

        try
        {
            // Full paths are compared case-insensitively, matching Windows file name rules.
            if (!Path.GetFullPath(currentProcess).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return removed;
        }
        catch { return removed; }

        // Backups are only removed once the canonical executable itself is running.
        foreach (var rollback in new[] { target + ".rollback", target + ".migration.rollback" })
        {
            try
            {
                if (!File.Exists(rollback)) continue;
                File.Delete(rollback);
                removed.Add(rollback);
                AppLog.Write("Removed completed rollback artifact: " + rollback);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and the loop moves on to the next file.
                AppLog.Write("Could not remove completed rollback artifact '" + rollback + "': " + ex.Message);
            }
        }

        return removed;
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Convert.ToHexString yields uppercase hex, so compare results with OrdinalIgnoreCase.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes. Example: C:\Games\My
    /// Mods becomes the single argument "C:\Games\My Mods".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}

public sealed record UpdateDecision(bool ShouldInstall, bool ReturningToStable, bool IsDowngrade, bool PromotesToStable, string Title)
{
    /// <summary>
    /// Sets every flag to false and keeps only a title explaining why nothing is installed.
    /// </summary>
    public static UpdateDecision None(string title) => new(false, false, false, false, title);
}
