/*
 * RefreshAsync reads the local server version and the feed, caches them in LocalVersion and
 * Manifest, and reports a status line; the other members rely on that cached state.
 * UpdateToVersionAsync guards itself with IsBusy and finds the archive in the manifest. It may
 * stop the server stack, then downloads and extracts over the install root and checks the version
 * it detects afterwards. Its finally block tries to delete the zip, recovers the server when a
 * state was captured, and clears busy.
 */
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Reads the SPT versions feed and installs one of its archives over the active installation. In
/// server mode the Fika stack is stopped first and the environment's post-update policy applied
/// after.
/// </summary>
public sealed class SptUpdateService
{
    /// <summary>The same feed NewInstallCoordinator installs from.</summary>
    private const string VersionsUrl = "https://files.modhost.example/downloads/SPTVersions/versions.json";
    private readonly NetworkService _network = new(false);
    private readonly SettingsService _settings;

    public SptUpdateService(SettingsService settings) => _settings = settings;

    public event Action<string>? Log;
    public event Action<string>? StatusChanged;
    public event Action<double>? ProgressChanged;
    public event Action<bool>? BusyChanged;

    public bool IsBusy { get; private set; }
    public SptVersionManifest? Manifest { get; private set; }
    public string? LocalVersion { get; private set; }

    private static string UserAgent => "SPT-Mod-Manager/" + AppIdentity.Version;

    public static string? GetLocalVersion() => NewInstallCoordinator.DetectSptVersion(AppPaths.SptServerExecutable);

    /// <summary>
    /// Missing trailing parts count as 0, so 4.0.13.0 matches 4.0.13; text that is no version
    /// must be equal ignoring case, and a blank version never matches.
    /// </summary>
    public static bool VersionsMatch(string? left, string? right) =>
        Version.TryParse(left, out var a) && Version.TryParse(right, out var b)
            ? Pad(a) == Pad(b)
            : !string.IsNullOrWhiteSpace(left) && string.Equals(left.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Version leaves an unset Build or Revision at -1; clamping both to 0 lets 4.0.13 equal
    /// 4.0.13.0.
    /// </summary>
    private static Version Pad(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Reads the local version and the feed again; Manifest is null while the feed is unreachable.
    /// </summary>
    public async Task<SptVersionManifest?> RefreshAsync()
    {
        LocalVersion = GetLocalVersion();
        try
        {
            Manifest = await _network.GetJsonAsync<SptVersionManifest>(VersionsUrl, UserAgent);
        }
        catch (Exception ex)
        {
            Manifest = null;
            AppLog.Write("SPT versions check failed: " + ex);
        }
        StatusChanged?.Invoke(Manifest is null ? "The SPT versions list is unavailable."
            : VersionsMatch(LocalVersion, Manifest.LatestVersion) ? "SPT is up to date."
            : $"SPT {Manifest.LatestVersion} is available.");
        return Manifest;
    }

    /// <summary>
    /// Lists every feed version except the installed one, in feed order; the list is empty until a
    /// refresh succeeds.
    /// </summary>
    public IEnumerable<string> RollbackVersions() =>
        Manifest?.Archives.Select(a => a.Version).Where(v => !VersionsMatch(v, LocalVersion)) ?? [];

    /// <summary>
    /// Always refreshes first, so the latest version never comes from a stale manifest; an
    /// unreachable feed throws.
    /// </summary>
    public async Task UpdateToLatestAsync() =>
        await UpdateToVersionAsync((await RefreshAsync() ?? throw new InvalidOperationException("The SPT versions list could not be read.")).LatestVersion);

    public async Task UpdateToVersionAsync(string version)
    {
        // The check throws before SetBusy, so a rejected call leaves the running update's busy
        // state untouched.
        if (IsBusy) throw new InvalidOperationException("An SPT update is already running.");
        SetBusy(true);
        // The state is captured only in server mode. A non-null value is what later triggers
        // stopping the stack and running recovery.
        var before = AppPaths.IsServerMode ? FikaServerRuntimeService.GetState() : null;
        var takenOffline = false;
        var installed = false;
        var zip = Path.Combine(AppPaths.DownloadsDirectory, $"SPT-{version}.zip");
        try
        {
            // A cached manifest is reused; the feed is read again only when none is held.
            var archive = (Manifest ?? await RefreshAsync())?.Archives.FirstOrDefault(a => VersionsMatch(a.Version, version));
            if (archive is null || string.IsNullOrWhiteSpace(archive.Url))
                throw new InvalidDataException($"SPT {version} is not available from the SPT versions source.");
            if (before is not null)
            {
                Stage("Stopping the Fika server for the SPT update...");
                if (!await FikaServerRuntimeService.StopStackAsync(Emit))
                    throw new InvalidOperationException("The Fika server could not be stopped, so SPT was not changed.");
                // Recorded so recovery knows whether this call took the stack offline.
                takenOffline = true;
            }

            Stage($"Downloading SPT {version}...");
            await _network.DownloadAsync(archive.Url, zip, UserAgent, new Progress<double>(p => ProgressChanged?.Invoke(p)));
            Stage($"Installing SPT {version}...");
            await Task.Run(() => NewInstallCoordinator.ExtractZipSafe(zip, AppPaths.InstallRoot, CancellationToken.None));
            // The version is read back from the server executable after extraction. A mismatch
            // counts as a failed install and takes the failure recovery path.
            LocalVersion = GetLocalVersion();
            if (!VersionsMatch(LocalVersion, version))
                throw new InvalidDataException($"SPT version mismatch after the update. Expected {version}, detected {LocalVersion ?? "Unknown"}.");
            installed = true;
            Stage($"SPT {version} installed.");
        }
        catch (Exception ex)
        {
            Stage("SPT update failed: " + ex.Message);
            // The status is reported and the exception rethrown; the finally block still runs
            // recovery.
            throw;
        }
        finally
        {
            // A failed delete is ignored so it cannot replace the update's own result.
            try { File.Delete(zip); } catch { }
            if (before is not null)
            {
                try
                {
                    // On success the environment's post-update policy is applied. On failure,
                    // including a failed stop, the state captured before is restored where
                    // possible.
                    if (installed)
                        await FikaServerRuntimeService.ApplyPostOperationPolicyAsync(_settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy, before, takenOffline, Emit);
                    else
                        await FikaServerRuntimeService.RestorePreviousStateAfterFailureAsync(before, takenOffline, Emit);
                }
                catch (Exception ex)
                {
                    // Recovery errors are only reported, so any original exception still
                    // propagates out of the finally block.
                    Emit("❌ Server runtime recovery failed: " + ex.Message);
                }
            }
            SetBusy(false);
        }
    }

    /// <summary>
    /// The server-mode timer tick: updates to the latest version when behind and no player is
    /// connected; a failure is logged, never thrown.
    /// </summary>
    public async Task ServerAutoUpdateOnceAsync()
    {
        if (!AppPaths.IsServerMode || IsBusy) return;
        var manifest = await RefreshAsync();
        if (manifest is null || VersionsMatch(LocalVersion, manifest.LatestVersion)) return;
        // The update is held back only while the SPT server runs with at least one connected
        // player; a stopped server is updated at once.
        var state = FikaServerRuntimeService.GetState(true);
        if (state.SptServerRunning && state.ConnectedPlayers.Count > 0)
        {
            StatusChanged?.Invoke($"SPT {manifest.LatestVersion} is available; waiting until no players are connected.");
            return;
        }

        try
        {
            await UpdateToVersionAsync(manifest.LatestVersion);
        }
        catch (Exception ex)
        {
            AppLog.Write("SPT auto-update failed: " + ex);
        }
    }

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        BusyChanged?.Invoke(busy);
    }

    private void Stage(string text)
    {
        StatusChanged?.Invoke(text);
        Emit(text);
    }

    private void Emit(string text)
    {
        Log?.Invoke(text);
        AppLog.Write(text);
    }
}
