/*
 * Brings the local install in line with a remote JSON manifest, optionally widened by
 * per-environment DB include rules: it downloads changed files, deletes unmanaged ones and records
 * what it verified in a sync cache. StartAsync claims the single run slot under a lock and hands
 * off to RunAsync on a pool thread. Cancel and TogglePause reach that run through a shared
 * cancellation source and a pause event. RunAsync diffs the manifest against the last saved cache
 * and the watcher journal, and visits only the keys that need it unless a full verify or
 * reconciliation is forced. In server mode it stops the runtime stack just before the first file
 * change, then applies the post-update policy or restores the earlier state in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SPTModManager.Models;

namespace SPTModManager.Services;

    // Keeps the managed client or server mod files in sync with the remote database manifest.
    public sealed class ModSyncService
    {
        /// <summary>
        /// Every message passed to EmitLog reaches this event and is also written to the
        /// application log. Status only gets short one-line state text.
        /// </summary>
        public event Action<string>? Log;
        public event Action<string>? Status;
        /// <summary>
        /// Each visited file first sets this to 0 and sets it to 1 when finished. Download progress
        /// reports values in between.
        /// </summary>
        public event Action<double>? FileProgress;
        public event Action<string>? CurrentFileChanged;
        /// <summary>
        /// Reports (current, total) over the visit list. The clean fast path sends (0, 0) because
        /// there is nothing to visit.
        /// </summary>
        public event Action<int,int>? TotalProgress;
        public event Action<bool>? BusyChanged;
        /// <summary>
        /// Raised once per started run from RunAsync's finally block, so it fires after success,
        /// failure and cancellation alike.
        /// </summary>
        public event Action<ModSyncResult>? Completed;
        /// <summary>
        /// Written only while holding _runGate. It is the flag that stops a second run from
        /// starting while one is active.
        /// </summary>
        public bool IsBusy { get; private set; }
        /// <summary>
        /// Paused means the event is reset. The run loop blocks in _pause.Wait before each file
        /// until it is set again.
        /// </summary>
        public bool IsPaused => !_pause.IsSet;
        public static string DatabaseRoot => AppPaths.ActiveDatabaseRoot;
        /// <summary>
        /// The manifest URL is picked per mode at fetch time, so a mode switch takes effect on the
        /// next run.
        /// </summary>
        private static string ClientManifestUrl => DatabaseRoot + "manifests/client_mods_manifest.json";
        private static string ServerManifestUrl => DatabaseRoot + "manifests/server_mods_manifest.json";
        private static string IncludeIndexUrl => DatabaseRoot + "manifests/db_include_index.json";
        /// <summary>
        /// Shared attempt limit for the manifest fetch and for each verified file download.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// In client mode, paths under this prefix are dropped from the manifest and index sets and
        /// are always protected from pruning. In server mode the prefix gets no special handling.
        /// </summary>
        private const string BuiltInProfileBridgeProtectedPrefix = "BepInEx/plugins/EVRIVOProfileBridge";
        /// <summary>
        /// Single network client used for every manifest, index, listing, metadata and file request
        /// in this service.
        /// </summary>
        private readonly NetworkService _network = new(preferHttp3: false);
        private readonly SettingsService _settings;
        private readonly ModWatcherService _watcher;
        /// <summary>
        /// Starts signaled so an idle service is not paused. Set means running and Reset means
        /// paused.
        /// </summary>
        private readonly ManualResetEventSlim _pause = new(initialState: true);
        /// <summary>
        /// Replaced for each run in StartAsync and disposed and nulled in RunAsync's finally, both
        /// under _runGate.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// Lock that keeps IsBusy and _runCts consistent between StartAsync, Cancel and the
        /// end-of-run cleanup.
        /// </summary>
        private readonly object _runGate = new();

        public ModSyncService(SettingsService settings, ModWatcherService watcher)
        {
            _settings = settings;
            _watcher = watcher;
        }

        /// <summary>
        /// Logged as the first line of every run; the text depends only on AppPaths.IsServerMode.
        /// </summary>
        public string ModeMessage => AppPaths.IsServerMode
            ? "🖥️ Verified Fika server/headless installation — keeping server mod files in sync"
            : "🎮 Client mode — keeping client mod files in sync";

        /// <summary>
        /// Only flips the pause event while a run is active. Calls on an idle service are ignored,
        /// so the event stays set for the next start.
        /// </summary>
        public void TogglePause()
        {
            if (!IsBusy) return;
            if (_pause.IsSet) { _pause.Reset(); EmitLog("⏸️ Update paused."); }
            else { _pause.Set(); EmitLog("▶️ Update resumed."); }
        }

        public void Cancel()
        {
            // The busy check and the cancel happen under the same lock that finally uses to
            // dispose the source. A cancel therefore never hits a source that is being torn down.
            lock (_runGate)
            {
                if (!IsBusy)
                    return;
                _runCts?.Cancel();
            }

            // Leaves the pause event signaled, so a run that was paused when cancelled is not left
            // blocked in its wait.
            _pause.Set();
            EmitLog("⏹️ Cancellation requested.");
        }

        /// <summary>
        /// Does nothing and returns a completed task if a run is already active. fullVerify forces
        /// a SHA1 check of every remote key. simulation only reports what would be downloaded or
        /// deleted.
        /// </summary>
        public Task StartAsync(bool fullVerify, bool simulation = false)
        {
            CancellationToken ct;
            lock (_runGate)
            {
                if (IsBusy) return Task.CompletedTask;
                // Disposes any source still held before replacing it with a fresh one for this
                // run.
                _runCts?.Dispose();
                _runCts = new CancellationTokenSource();
                ct = _runCts.Token;
                // Busy and unpaused state are set before the lock is released, so a concurrent
                // StartAsync already sees the slot as taken.
                IsBusy = true; _pause.Set();
            }
            BusyChanged?.Invoke(true);
            // Runs on the thread pool so the caller returns at once. The returned task completes
            // only after RunAsync, including its finally block, has finished.
            return Task.Run(() => RunAsync(fullVerify, simulation, ct));
        }
        /// <summary>
        /// Fetches the manifest and include entries, diffs them against the saved cache, prunes,
        /// then visits files one by one. It saves the cache and completes the watcher journal only
        /// when no file failed. Server shutdown is deferred to PrepareServerInstallAsync, and
        /// restart decisions are made in finally.
        /// </summary>
        private async Task RunAsync(bool fullVerify, bool simulation, CancellationToken ct)
        {
            var stats = new ModSyncStats();
            var changed = new List<string>();
            // Counts per-file failures. Any nonzero value stops the cache and the watcher journal
            // from being saved for this run.
            var failed = 0;
            // Set only after this run stopped the server stack. Finally uses it to decide whether
            // anything must be started again.
            var serverTakenOffline = false;
            var serverBlocked = false;
            // True only for a run that finished without failures, a clean fast-path run or a
            // finished dry run. Finally treats false as a failure and restores the earlier server
            // state instead of applying the policy.
            var postOperationHandled = false;
            // Captured once, so the status markers set and cleared later target the environment
            // that was active when the run began.
            var runtimeEnvironmentId = AppPaths.ActiveEnvironmentId;
            // Called just before each destructive step (delete, move or download), so a run that
            // changes nothing leaves the server running. It returns true without doing anything in
            // simulation, in client mode, or once the server is already offline. A false return
            // means the caller must abort the run.
            async Task<bool> PrepareServerInstallAsync()
            {
                if (simulation || !AppPaths.IsServerMode || serverTakenOffline)
                    return true;

                var serverState = FikaServerRuntimeService.GetState(false);
                // Connected players are only queried while the server process is running.
                // Otherwise the list is empty.
                var connectedPlayers = serverState.SptServerRunning
                    ? FikaServerRuntimeService.GetConnectedPlayers()
                    : Array.Empty<string>();
                // Any connected player blocks the whole run. serverBlocked makes finally log that
                // the services were left running.
                if (connectedPlayers.Count > 0)
                {
                    serverBlocked = true;
                    EmitLog("⛔ Update blocked — players connected: " + string.Join(", ", connectedPlayers));
                    EmitStatus("Server update blocked — players connected.");
                    return false;
                }

                EmitLog("🛑 Server file changes required — taking the selected Fika server offline...");
                // The Stopping marker is shown only when something was actually running.
                if (serverState.AnyRunning)
                    RuntimeStatusService.SetOperation(runtimeEnvironmentId, RuntimeOperationKind.Stopping);

                // If the stack cannot be stopped, the marker is cleared and false is returned, so
                // no file is touched. serverTakenOffline stays false, so finally does not try to
                // restart anything.
                if (!await FikaServerRuntimeService.StopStackAsync(EmitLog,
                    false, ct))
                {
                    RuntimeStatusService.ClearOperation(runtimeEnvironmentId);
                    return false;
                }

                serverTakenOffline = true;
                RuntimeStatusService.SetOperation(runtimeEnvironmentId, RuntimeOperationKind.InstallingMods);
                return true;
            }

            // State before any change, used by finally to decide what to restart. It is null in
            // client mode, which skips the whole server block in finally.
            var originalServerState = AppPaths.IsServerMode
                ? FikaServerRuntimeService.GetState()
                : null;
            // The snapshot's dirty paths, reconciliation flag and prune generation drive this
            // run's plan. The same snapshot is later handed to CompleteSync.
            var beforeWatcher = _watcher.Snapshot();
            // Paired with EndManagedSync in finally, which runs however the run ends.
            _watcher.BeginManagedSync();
            try
            {
                EmitLog(ModeMessage);
                EmitStatus("Checking for mod updates...");
                // FetchManifestAsync throws after its retries fail. A null result is turned into
                // an exception here too, and both end in the general catch below.
                var manifest = await FetchManifestAsync(ct) ?? throw new InvalidOperationException("Manifest was empty.");
                var dbIncludes = _settings.Settings.CurrentEnvironment.DbIncludePrefixes ?? new List<string>();
                // Exits early only when both the manifest and the include rules are empty. The
                // server was never stopped, and Completed reports the run as not handled.
                if (manifest.Files.Count == 0 && dbIncludes.Count == 0)
                {
                    EmitLog("ℹ️ Manifest contains no files and no DB Include rules are configured.");
                    EmitStatus("No files in manifest.");
                    return;
                }

                // All three collections use the lowercased normalized path as key. remote is the
                // expected set that is later saved, manifestByKey finds the entry to visit, and
                // manifestOrder keeps the visit order equal to the manifest order.
                var remote = new Dictionary<string, ModRemoteEntry>(StringComparer.OrdinalIgnoreCase);
                var manifestByKey = new Dictionary<string, ModManifestFile>(StringComparer.OrdinalIgnoreCase);
                var manifestOrder = new List<string>();
                foreach (var f in manifest.Files)
                {
                    var key = Normalize(f.Name);
                    // Names that are empty after cleanup are skipped entirely.
                    if (key.Length == 0) continue;
                    if (!AppPaths.IsServerMode && IsBuiltInProfileBridgePath(key)) continue;
                    // The stored name keeps its casing after cleanup while the key is lowercased.
                    // Backslashes in URLs are turned into forward slashes.
                    remote[key] = new ModRemoteEntry { Name = CleanRel(f.Name), Hash = f.Hash, Url = f.Url.Replace('\\','/') };
                    manifestByKey[key] = f;
                    manifestOrder.Add(key);
                }

                // LoadCache returns null when the cache is missing, unreadable, from another
                // schema or from the other mode. That null forces full SHA1 verification below.
                var cache = LoadCache();
                var cacheRemote = cache?.RemoteEntries ?? new Dictionary<string, ModRemoteCacheEntry>(StringComparer.OrdinalIgnoreCase);
                var localMetadata = cache?.LocalFiles ?? new Dictionary<string, LocalFileMetadata>(StringComparer.OrdinalIgnoreCase);
                var forceReverify = fullVerify || cache == null;
                // A reconciliation pass is only chosen when no full verify is forced and the
                // watcher reports that its journal cannot be trusted.
                var forceReconcile = !forceReverify && beforeWatcher.RequiresReconciliation;
                var fallbackFiles = new List<ModManifestFile>();
                var includeIndexFallback = false;
                // Include rules add DB files that the manifest lacks. With a published index they
                // join the normal hash-based plan; without one, each becomes a fallback entry
                // compared by HTTP metadata.
                if (dbIncludes.Count > 0)
                {
                    EmitLog($"📌 Applying DB includes: {dbIncludes.Count} prefix(es)");
                    DbIncludeIndex? includeIndex = null;
                    try
                    {
                        includeIndex = await FetchIncludeIndexAsync(ct);
                    }
                    catch (Exception ex)
                    {
                        EmitLog($"⚠️ DB Include index error: {ex.Message}");
                        // Errors other than 404, which FetchIncludeIndexAsync turns into null, are
                        // logged and then abort the run through the outer catch.
                        throw;
                    }

                    if (includeIndex == null)
                    {
                        includeIndexFallback = true;
                        EmitLog("⚠️ DB Include index is not published yet — using the slower compatibility check for this run.");
                        // Fallback entries carry no hash, so they are compared by size, date and
                        // ETag instead. As with the index, the manifest wins for a path it lists.
                        var entries = await BuildIncludeEntriesFromListingsAsync(dbIncludes, ct);
                        foreach (var entry in entries)
                        {
                            if (manifestByKey.ContainsKey(Normalize(entry.Name))) continue;
                            // One metadata request per fallback entry, made before visiting
                            // starts. Fallback entries are never added to remote, so they stay out
                            // of the cache diff and the saved remote set.
                            entry.IncludeRemoteMetadata = await FetchRemoteMetadataAsync(entry.Url, ct);
                            fallbackFiles.Add(entry);
                        }
                    }
                    else
                    {
                        // Entries that the manifest already lists are skipped. The rest are added
                        // to remote, so they take part in the hash diff and the saved remote set
                        // exactly like manifest files.
                        var included = BuildIncludeEntriesFromIndex(dbIncludes, includeIndex);
                        foreach (var f in included)
                        {
                            var key = Normalize(f.Name);
                            if (manifestByKey.ContainsKey(key)) continue;
                            if (!AppPaths.IsServerMode && IsBuiltInProfileBridgePath(key)) continue;
                            remote[key] = new ModRemoteEntry { Name = f.Name, Hash = f.Hash, Url = f.Url };
                            manifestByKey[key] = f;
                            manifestOrder.Add(key);
                        }
                        EmitLog($"⚡ DB Include index resolved {included.Count} extra file(s) into the normal fast-sync plan.");
                    }
                }

                // Excluded paths leave the remote set, so neither newLocal nor the saved remote set
                // holds them. Once their rule is removed, a later run sees them as added.
                var excludePrefixes = _settings.Settings.CurrentEnvironment.DbExcludePrefixes ?? new List<string>();
                // ToList captures the matching keys first, so entries can be removed while
                // looping. Manifest and index entries are excluded alike.
                foreach (var key in remote.Keys.Where(k => IsUnderAny(k, excludePrefixes)).ToList()) remote.Remove(key);

                // Diff against the last saved remote set: new keys are added, missing keys are
                // removed, and shared keys whose hashes differ (ignoring case) are updated.
                // Example: cache {a:h1, b:h2} and remote {a:h9, c:h3} give added {c}, removed {b},
                // updated {a}.
                var added = remote.Keys.Except(cacheRemote.Keys, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var removed = cacheRemote.Keys.Except(remote.Keys, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var updated = remote.Keys.Intersect(cacheRemote.Keys, StringComparer.OrdinalIgnoreCase)
                    .Where(k => !string.Equals(remote[k].Hash, cacheRemote[k].Hash, StringComparison.OrdinalIgnoreCase))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Maps local paths the watcher saw change back to remote keys, so locally touched
                // managed files are visited again.
                var watcherRemoteKeys = _watcher.RemoteKeysForDirtyPaths(beforeWatcher.DirtyPaths, remote);
                var hasManifestDiff = added.Count > 0 || removed.Count > 0 || updated.Count > 0;
                var hasWatcherDiff = beforeWatcher.DirtyPaths.Count > 0;
                // Controls only the prune step. Besides the diff flags, a nonzero PruneGeneration
                // in the watcher snapshot also triggers a prune.
                var shouldScan = forceReverify || forceReconcile || hasManifestDiff || hasWatcherDiff || beforeWatcher.PruneGeneration != 0;
                // The fast path needs no diff, no forced mode and no fallback entries, because
                // fallback files have no hashes that the cache diff could compare. It completes
                // the watcher sync and marks the run handled, so in server mode finally applies
                // the policy with serverTakenOffline still false.
                if (!forceReverify && !forceReconcile && !hasManifestDiff && !hasWatcherDiff && !includeIndexFallback)
                {
                    TotalProgress?.Invoke(0, 0);
                    FileProgress?.Invoke(0);
                    EmitLog("⚡ Remote manifest unchanged and local watcher journal is clean — no local files touched.");
                    _watcher.CompleteSync(beforeWatcher, true);
                    if (AppPaths.IsServerMode)
                        EmitLog("🟢 Server services left running — no server file changes are required.");
                    EmitLog("✅ Done. Downloaded: 0 | Deep-checked: 0 | Deleted: 0 | Fast check: clean");
                    EmitStatus("No mod changes found.");
                    postOperationHandled = true;
                    return;
                }

                if (forceReverify)
                {
                    EmitLog(fullVerify
                        ? "🧾 manual Verify / Repair — running full SHA1 verification."
                        : "🧾 no valid local mod sync cache — running full SHA1 verification.");
                }
                else if (forceReconcile)
                    EmitLog("🛡️ Previous/offline watcher interval detected — running one metadata reconciliation.");
                else
                    EmitLog($"⚡ Manifest diff — Added: {added.Count} | Updated: {updated.Count} | Removed: {removed.Count} | Local dirty paths: {beforeWatcher.DirtyPaths.Count}");

                // Forced modes visit every remote key. Otherwise only added, updated and
                // watcher-mapped keys are visited, and removed keys are left to the prune step.
                // Example: 100 remote keys, 2 added, 1 updated and 1 dirty key that equals the
                // updated one give 3 visits and FastSkipped 97.
                var filesToVisit = (forceReverify || forceReconcile)
                    ? remote.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : added
                        .Concat(updated)
                        .Concat(watcherRemoteKeys)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Filtering manifestOrder keeps manifest sequence. Fallback entries are always
                // appended because they are not part of filesToVisit.
                var visitEntries = manifestOrder
                    .Where(filesToVisit.Contains)
                    .Select(k => manifestByKey[k])
                    .Concat(fallbackFiles)
                    .ToList();
                if (!forceReverify && !forceReconcile)
                    stats.FastSkipped = Math.Max(0, remote.Count - filesToVisit.Count);

                // Starts from the old verified records minus keys no longer in remote. Keys not
                // visited this run keep their old record, and visited keys gain or replace one
                // only when confirmed.
                var newLocal = cache == null
                    ? new Dictionary<string, LocalFileMetadata>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, LocalFileMetadata>(localMetadata, StringComparer.OrdinalIgnoreCase);
                foreach (var key in newLocal.Keys.ToList())
                    if (!remote.ContainsKey(key)) newLocal.Remove(key);

                // Keeps only records for paths the current listing still produced, so records for
                // paths that no longer appear are dropped when the cache is saved.
                var includeCache = cache?.DbIncludeFiles ?? new Dictionary<string, DbIncludeCacheEntry>(StringComparer.OrdinalIgnoreCase);
                var fallbackKeys = fallbackFiles.Select(x => Normalize(x.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var newIncludeCache = includeCache
                    .Where(x => fallbackKeys.Contains(x.Key))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

                if (shouldScan)
                {
                    EmitLog($"🔎 Prune mode: {(AppPaths.IsServerMode ? "server" : "client")}");
                    // Gets the remote set after exclusions together with the previous remote set,
                    // so files that left the manifest can be found.
                    var staleCandidates = PlanPrune(manifest, remote, cacheRemote);
                    if (staleCandidates.Count > 0)
                    {
                        // A dry run only counts and logs the candidates and deletes nothing.
                        if (simulation)
                        {
                            stats.WouldDelete += staleCandidates.Count;
                            foreach (var candidate in staleCandidates)
                                EmitLog($"🗑️ (dry-run) Would delete {candidate.Kind}: {candidate.Relative}");
                        }
                        else
                        {
                            // The server is stopped before anything is deleted. A false return
                            // aborts with failed still zero but postOperationHandled false, so
                            // finally restores the earlier state.
                            if (!await PrepareServerInstallAsync())
                                return;
                            stats.Deleted += ApplyPrune(staleCandidates);
                        }
                    }
                    else EmitLog("🔎 Prune plan is clean — no extra managed files or folders found.");
                }

                for (int i = 0; i < visitEntries.Count; i++)
                {
                    // Cancellation is checked and the pause honored before each file. Wait(ct)
                    // throws if the run is cancelled while paused.
                    ct.ThrowIfCancellationRequested();
                    _pause.Wait(ct);
                    var f = visitEntries[i];
                    var normalizedName = Normalize(f.Name);
                    // Excluded listing-fallback entries are skipped before any progress or count.
                    if (IsUnderAny(normalizedName, excludePrefixes)) continue;
                    // Null means the path resolves outside the install root. It counts as a
                    // failure, so the cache is not saved.
                    var local = SafeLocalPath(f.Name);
                    if (local is null)
                    {
                        failed++;
                        EmitLog("❌ Rejected unsafe manifest path: " + f.Name);
                        continue;
                    }
                    // The numerator is the list index plus one, so skipped entries leave gaps in
                    // the count rather than shrinking the total.
                    TotalProgress?.Invoke(i + 1, visitEntries.Count);
                    FileProgress?.Invoke(0);
                    CurrentFileChanged?.Invoke(CleanRel(f.Name));
                    EmitStatus("Checking: " + f.Name);

                    // Fallback entries have no hash. A cached record whose local size and mtime
                    // still match, and whose URL, length, date and ETag equal the server's current
                    // values, counts as up to date without downloading.
                    if (f.IsIncludeFallback)
                    {
                        var serverMeta = f.IncludeRemoteMetadata;
                        newIncludeCache.TryGetValue(normalizedName, out var cachedInclude);
                        var fastMatch = DbIncludeMetadataMatches(local, cachedInclude, serverMeta);
                        if (fastMatch)
                        {
                            stats.UpToDate++;
                            FileProgress?.Invoke(1);
                            continue;
                        }

                        if (simulation)
                        {
                            EmitLog("📦 (dry-run) Would download/update DB include: " + f.Name);
                            stats.WouldDownload++;
                            FileProgress?.Invoke(1);
                            continue;
                        }

                        stats.Scanned++;
                        // Otherwise the file is downloaded to a temp path first and compared by
                        // SHA1 with the existing file. A null path means staging failed and was
                        // already logged.
                        var staged = await StageDownloadAsync(f.Url, local, ct);
                        if (staged is null) { failed++; continue; }

                        var existingHash = File.Exists(local) ? await HashService.Sha1Async(local, ct) : null;
                        var stagedHash = await HashService.Sha1Async(staged, ct);
                        // Same content: the temp is deleted and only the cache record is
                        // refreshed, so the server is not stopped for a file that did not change.
                        if (string.Equals(existingHash, stagedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(staged);
                            newIncludeCache[normalizedName] = MakeIncludeCache(f, serverMeta, local);
                            stats.UpToDate++;
                            FileProgress?.Invoke(1);
                            continue;
                        }

                        // The server is only stopped once the content really differs. On abort the
                        // staged temp file is removed first.
                        if (!await PrepareServerInstallAsync())
                        {
                            try { File.Delete(staged); } catch {}
                            return;
                        }
                        // The include path may not exist locally yet, so its folder is created
                        // before the move.
                        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                        File.Move(staged, local, overwrite: true);
                        changed.Add(CleanRel(f.Name));
                        newIncludeCache[normalizedName] = MakeIncludeCache(f, serverMeta, local);
                        stats.Downloaded++;
                        EmitLog("✅ Updated DB include: " + f.Name);
                        FileProgress?.Invoke(1);
                        continue;
                    }

                    cacheRemote.TryGetValue(normalizedName, out var cachedRemote);
                    localMetadata.TryGetValue(normalizedName, out var cachedLocal);
                    // A missing cached entry counts as a remote change.
                    var remoteChanged = cachedRemote == null || !string.Equals(cachedRemote.Hash, f.Hash, StringComparison.OrdinalIgnoreCase);
                    // A file is trusted without hashing only when no full verify is forced, the
                    // manifest gives a hash, that hash equals the cached one and size and mtime
                    // equal the cached record. Example: cached hash abc, manifest abc, same size
                    // and mtime gives UpToDate without reading the file.
                    var needsCheck = forceReverify || string.IsNullOrWhiteSpace(f.Hash) || remoteChanged || !MetadataMatches(local, cachedLocal);
                    var confirmed = false;
                    if (!needsCheck)
                    { stats.UpToDate++; confirmed = true; FileProgress?.Invoke(1); }
                    else
                    {
                        stats.Scanned++;
                        // A SHA1 match of the existing file confirms it without downloading. An
                        // empty manifest hash always leads to a download, so such files are
                        // fetched every time they are visited.
                        if (!string.IsNullOrWhiteSpace(f.Hash) && File.Exists(local) && string.Equals(await HashService.Sha1Async(local, ct), f.Hash, StringComparison.OrdinalIgnoreCase))
                        { stats.UpToDate++; confirmed = true; FileProgress?.Invoke(1); }
                        else
                        {
                            // A dry run stops here, before any server shutdown or download.
                            if (simulation) { EmitLog("📦 (dry-run) Would download/update: " + f.Name); stats.WouldDownload++; FileProgress?.Invoke(1); continue; }
                            if (!await PrepareServerInstallAsync())
                                return;
                            EmitStatus("Updating: " + f.Name);
                            // On failure, failed is incremented and confirmed stays false, so the
                            // file gets no metadata record.
                            if (await DownloadFileVerifiedAsync(f, local, changed, ct)) { stats.Downloaded++; confirmed = true; } else { failed++; EmitLog("❌ Failed to update: " + f.Name); }
                        }
                    }
                    // Only confirmed files that have a hash and exist get a size and mtime record.
                    // That record is what lets the next run skip hashing them.
                    if (confirmed && !string.IsNullOrWhiteSpace(f.Hash) && File.Exists(local))
                        newLocal[normalizedName] = Metadata(local);
                }

                // Written even when some files failed, so the files that did change are still
                // listed.
                WriteChangelog(changed);
                // On failure neither the cache nor the watcher journal is saved, and
                // postOperationHandled stays false, so the next run sees the same diff again.
                if (failed > 0)
                    EmitLog($"⚠️ {failed} file(s) failed to update. Sync cache and watcher journal were not updated.");
                else if (simulation)
                {
                    // A dry run saves the cache only when it found nothing to change, since the
                    // local state then already matches what a real run would record.
                    if (stats.WouldDownload == 0 && stats.WouldDelete == 0)
                    {
                        SaveCache(remote, newLocal, newIncludeCache);
                        _watcher.CompleteSync(beforeWatcher, true);
                        EmitLog("🧪 Simulation found no file changes — verified sync cache and watcher journal were updated.");
                    }
                    // A completed dry run counts as a success; finally runs no server policy for it.
                    postOperationHandled = true;
                }
                else
                {
                    SaveCache(remote, newLocal, newIncludeCache);
                    _watcher.CompleteSync(beforeWatcher, true);
                    EmitLog($"💾 Mod sync cache saved: {newLocal.Count} verified file record(s).");
                    // postOperationHandled is set only on a run without failures or on the clean
                    // fast path. Failures and cancellations take the restore-previous path in
                    // finally.
                    postOperationHandled = true;
                }
                if (simulation)
                {
                    EmitLog($"✅ Simulation complete. Would download: {stats.WouldDownload} | Would delete: {stats.WouldDelete} | Up-to-date: {stats.UpToDate} | Deep-checked: {stats.Scanned} | Fast-skipped: {stats.FastSkipped}");
                    EmitStatus(stats.WouldDownload == 0 && stats.WouldDelete == 0 ? "Simulation found no changes." : "Simulation found pending changes.");
                }
                else
                {
                    EmitLog($"✅ Done. Downloaded: {stats.Downloaded} | Up-to-date: {stats.UpToDate} | Deep-checked: {stats.Scanned} | Fast-skipped: {stats.FastSkipped} | Deleted: {stats.Deleted}");
                    EmitStatus(failed == 0 ? "Mod update finished." : "Mod update finished with errors.");
                }
            }
            catch (OperationCanceledException) { EmitLog("⏹️ Update cancelled."); EmitStatus("Mod update cancelled."); }
            catch(Exception ex) { EmitLog("💥 Fatal error: "+ex.Message); AppLog.Write(ex.ToString()); EmitStatus("Error during mod update."); }
            finally
            {
                // Runs only in server mode, outside dry runs and when the starting state was
                // captured.
                if (AppPaths.IsServerMode && !simulation && originalServerState is not null)
                {
                    try
                    {
                        if (postOperationHandled)
                        {
                            // The Starting marker is shown only when this run stopped the server
                            // and the policy will start it: AlwaysStart, or RestorePrevious with
                            // something running before.
                            var policy = ServerPostUpdatePolicies.Normalize(_settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy);
                            if (serverTakenOffline && (policy == ServerPostUpdatePolicies.AlwaysStart ||
                                (policy == ServerPostUpdatePolicies.RestorePrevious && originalServerState.AnyRunning)))
                                RuntimeStatusService.SetOperation(runtimeEnvironmentId, RuntimeOperationKind.Starting);
                            // Runs on every handled run, even when the server was never stopped,
                            // and gets that flag. CancellationToken.None keeps a cancelled run
                            // token from interrupting the restart.
                            await FikaServerRuntimeService.ApplyPostOperationPolicyAsync(policy, originalServerState,
                                serverTakenOffline, EmitLog, CancellationToken.None);
                        }
                        else if (serverTakenOffline)
                        {
                            // After a failure or cancellation, only a server that this run stopped
                            // is restored to its earlier state.
                            if (originalServerState.AnyRunning)
                                RuntimeStatusService.SetOperation(runtimeEnvironmentId, RuntimeOperationKind.Starting);
                            await FikaServerRuntimeService.RestorePreviousStateAfterFailureAsync(
                                originalServerState, serverTakenOffline, EmitLog, CancellationToken.None);
                        }
                    }
                    catch (Exception runtimeEx)
                    {
                        // Recovery errors are logged and not rethrown, so the cleanup below still
                        // runs.
                        EmitLog($"❌ Server runtime recovery failed: {runtimeEx.Message}");
                        AppLog.Write(runtimeEx.ToString());
                    }
                }
                if (AppPaths.IsServerMode && serverBlocked)
                    EmitLog("🟢 Server services were left running because EVRIVO did not apply the pending changes.");
                // The operation marker is cleared on every exit in server mode, including after a
                // block or failed stop.
                if (AppPaths.IsServerMode)
                    RuntimeStatusService.ClearOperation(runtimeEnvironmentId);

                _watcher.EndManagedSync();
                // Busy state and the source are reset under the lock, and the events are raised
                // after it is released.
                lock (_runGate)
                {
                    IsBusy = false;
                    _runCts?.Dispose();
                    _runCts = null;
                }
                BusyChanged?.Invoke(false);
                // The first value tells handlers whether the run succeeded, using the same flag
                // that picked the server path above.
                Completed?.Invoke(new ModSyncResult(postOperationHandled, fullVerify, simulation, stats));
            }
        }

        /// <summary>
        /// Up to MaxRetries attempts with a 2 second wait after each failure. The user agent
        /// carries the app version. Cancellation during a wait throws and ends the run.
        /// </summary>
        private async Task<ModManifest?> FetchManifestAsync(CancellationToken ct)
        {
            var url = AppPaths.IsServerMode ? ServerManifestUrl : ClientManifestUrl;
            EmitLog("🔗 Fetching manifest: " + url);
            Exception? last = null;
            for (int attempt=1; attempt<=MaxRetries; attempt++)
            {
                try { return await _network.GetJsonAsync<ModManifest>(url, "EVRIVO-ModUpdater/" + AppIdentity.Version, ct); }
                catch(Exception ex){ last = ex; EmitLog($"⚠️ Fetch error (attempt {attempt}/{MaxRetries}): {ex.Message}"); await Task.Delay(2000, ct); }
            }
            throw new InvalidOperationException("Failed to download manifest after retries.", last);
        }

        /// <summary>
        /// Returns null only on a 404. Other errors propagate to the caller.
        /// </summary>
        private async Task<DbIncludeIndex?> FetchIncludeIndexAsync(CancellationToken ct)
        {
            // Optional SHA1/path catalog. A missing catalog falls back to the
            // directory listing compatibility path.
            try
            {
                return await _network.GetJsonAsync<DbIncludeIndex>(IncludeIndexUrl, "EVRIVO-DBIncludeIndex", ct);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves include rules against the index. A rule ending in a slash must name a folder
        /// and throws if none exists. Any other rule counts as a folder when the index lists it or
        /// a file lies under it, and otherwise must match a file exactly. Overlapping rules merge
        /// by key, and the result is sorted by name.
        /// </summary>
        private List<ModManifestFile> BuildIncludeEntriesFromIndex(List<string> rules, DbIncludeIndex index)
        {
            // Only entries with a 40-digit hex hash are kept, so index files without a valid SHA1
            // are ignored.
            var filesByPath = index.Files
                .Where(x => Regex.IsMatch(x.Hash ?? "", "^[0-9a-fA-F]{40}$"))
                .ToDictionary(x => Normalize(x.Name), x => x, StringComparer.OrdinalIgnoreCase);
            // Folder set from the index, plus the direct parent of every kept file. Example:
            // "mods/a/b.dll" adds "mods/a".
            var dirsByPath = new HashSet<string>(index.Folders.Select(x => Normalize(x).TrimEnd('/')), StringComparer.OrdinalIgnoreCase);
            foreach (var path in filesByPath.Keys)
                if (path.Contains('/')) dirsByPath.Add(path[..path.LastIndexOf('/')]);

            var result = new Dictionary<string, ModManifestFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in rules)
            {
                // The slash check uses the raw rule, because the TrimEnd below would remove the
                // trailing slash.
                var wantsFolder = raw.Replace('\\', '/').Trim().EndsWith("/", StringComparison.Ordinal);
                var rel = Normalize(raw).TrimEnd('/');
                if (rel.Length == 0) continue;
                // The trailing slash stops "mods/foo" from matching files under "mods/foobar".
                var prefix = rel + "/";
                var folderFiles = filesByPath.Where(x => x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Value).ToList();
                var isFolder = dirsByPath.Contains(rel) || folderFiles.Count > 0;

                if (wantsFolder || isFolder)
                {
                    if (!isFolder) throw new InvalidOperationException("Included DB folder no longer exists: " + rel + "/");
                    foreach (var file in folderFiles)
                    {
                        result[Normalize(file.Name)] = new ModManifestFile
                        {
                            Name = CleanRel(file.Name),
                            Hash = file.Hash.ToLowerInvariant(),
                            Url = BuildDbUrl(file.Name)
                        };
                    }
                }
                else
                {
                    if (!filesByPath.TryGetValue(rel, out var file))
                        throw new InvalidOperationException("Included DB file no longer exists: " + rel);
                    // Hashes are lowercased, and the URL is rebuilt from the DB root so each
                    // segment is escaped.
                    result[rel] = new ModManifestFile
                    {
                        Name = CleanRel(file.Name),
                        Hash = file.Hash.ToLowerInvariant(),
                        Url = BuildDbUrl(file.Name)
                    };
                }
            }
            return result.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Crawls the HTML directory listings recursively for each rule. A rule without a trailing
        /// slash is tried as a folder first, and a 404 turns it into a single-file entry. Other
        /// errors propagate. Entries carry no hash and are flagged IsIncludeFallback.
        /// </summary>
        private async Task<List<ModManifestFile>> BuildIncludeEntriesFromListingsAsync(List<string> rules, CancellationToken ct)
        {

            var result = new Dictionary<string, ModManifestFile>(StringComparer.OrdinalIgnoreCase);
            async Task CollectAsync(string rel)
            {
                var (folders, files) = await FetchDirectoryListingAsync(rel, ct);
                foreach (var f in files)
                {
                    // Joins the folder and entry names and removes any leading slash, so a
                    // root-level rule does not yield "/name".
                    var child = string.Concat(rel.Trim('/'), "/", f);
                    child = child.TrimStart('/');
                    result[Normalize(child)] = new ModManifestFile { Name = child, Url = BuildDbUrl(child), IsIncludeFallback = true };
                }
                foreach (var d in folders)
                    await CollectAsync(string.Concat(rel.Trim('/'), "/", d.Trim('/'), "/").TrimStart('/'));
            }
            foreach (var raw in rules)
            {
                var wantsFolder = raw.Replace('\\', '/').Trim().EndsWith("/", StringComparison.Ordinal);
                var clean = CleanRel(raw).TrimEnd('/');
                if (clean.Length == 0) continue;
                if (wantsFolder) await CollectAsync(clean + "/");
                else
                {
                    try { await CollectAsync(clean + "/"); }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        result[Normalize(clean)] = new ModManifestFile { Name = clean, Url = BuildDbUrl(clean), IsIncludeFallback = true };
                    }
                }
            }
            return result.Values.ToList();
        }
        private async Task<(List<string> Folders, List<string> Files)> FetchDirectoryListingAsync(string rel, CancellationToken ct)
        {
            // Small compatibility path that reads the server's directory listing.
            // It is used only by DB Include rules.
            var page = await _network.GetStringAsync(BuildDbUrl(rel), "EVRIVO-DirBrowser", ct);
            // Takes every double-quoted href value from the page and HTML-decodes it.
            var matches = Regex.Matches(page, "href=\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
            var links = matches
                .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value))
                .ToList();

            var folders = new List<string>();
            var files = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in links)
            {
                // Skips parent and self links, queries, fragments, absolute paths and full URLs,
                // leaving only relative names.
                if (raw is "../" or "./" || raw.StartsWith('?') || raw.StartsWith('#') ||
                    raw.StartsWith('/') || raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Deduplication happens after percent-decoding. Example: "sub%20dir/" becomes the
                // folder "sub dir/".
                var decoded = Uri.UnescapeDataString(raw);
                if (!seen.Add(decoded)) continue;
                if (decoded.EndsWith('/')) folders.Add(decoded);
                else files.Add(decoded);
            }
            // Sorting ignores case, so crawl order does not depend on server order.
            folders.Sort(CompareIgnoreCase);
            files.Sort(CompareIgnoreCase);
            return (folders, files);
        }

        /// <summary>
        /// Asks for headers with HEAD. A 404 gives null, which makes DbIncludeMetadataMatches fail,
        /// so the file is downloaded. A 403, 405 or 501 is retried as a GET for byte range 0-0 and
        /// read the same way.
        /// </summary>
        private async Task<Dictionary<string,string>?> FetchRemoteMetadataAsync(string url, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            req.Headers.UserAgent.ParseAdd("EVRIVO-ModDownload");
            try
            {
                using var res = await _network.SendAsync(req, ct);
                if (res.StatusCode == HttpStatusCode.NotFound) return null;
                if (res.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
                {
                    // Some reverse proxies deny HEAD while still serving a safe GET.
                    // Use a one-byte range probe only to read metadata headers.
                    using var probe = new HttpRequestMessage(HttpMethod.Get, url);
                    probe.Headers.Range = new RangeHeaderValue(0, 0);
                    probe.Headers.UserAgent.ParseAdd("EVRIVO-ModDownload");
                    using var get = await _network.SendAsync(probe, ct);
                    if (get.StatusCode == HttpStatusCode.NotFound) return null;
                    get.EnsureSuccessStatusCode();
                    return ResponseMeta(get, url);
                }
                res.EnsureSuccessStatusCode();
                return ResponseMeta(res, url);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// For a range probe, Content-Length is just the probe size, so the total from
        /// Content-Range is used first. Example: "bytes 0-0/52344" gives 52344. A missing header
        /// becomes an empty string, the same form MakeIncludeCache stores.
        /// </summary>
        private static Dictionary<string,string> ResponseMeta(HttpResponseMessage r, string url) => new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
        {
            ["url"] = url,
            ["content_length"] = (r.Content.Headers.ContentRange?.Length ?? r.Content.Headers.ContentLength)?.ToString() ?? "",
            ["last_modified"] = r.Content.Headers.LastModified?.ToString("R") ?? "",
            ["etag"] = r.Headers.ETag?.ToString() ?? ""
        };

        /// <summary>
        /// A match needs a cache record, server metadata, an existing file with the cached size and
        /// mtime, a file size equal to the server length when it parses, and all four values equal
        /// in exact ordinal terms.
        /// </summary>
        private bool DbIncludeMetadataMatches(string local, DbIncludeCacheEntry? cache, Dictionary<string,string>? remote)
        {
            if (cache == null || remote == null || !File.Exists(local) || !MetadataMatches(local, cache)) return false;
            if (remote.TryGetValue("content_length", out var lenRaw) && long.TryParse(lenRaw, out var len) && new FileInfo(local).Length != len) return false;
            foreach (var k in new[] { "url", "content_length", "last_modified", "etag" })
            {
                var cacheValue = k switch
                {
                    "url" => cache.Url,
                    "content_length" => cache.ContentLength,
                    "last_modified" => cache.LastModified,
                    "etag" => cache.ETag,
                    _ => ""
                };
                if (!string.Equals(cacheValue, remote.GetValueOrDefault(k) ?? "", StringComparison.Ordinal)) return false;
            }
            // If the server never exposes validators, metadata based DB includes
            // cannot be made reliable. Fall back to the normal SHA1 path instead
            // of declaring a potentially changing file up to date.
            return !string.IsNullOrWhiteSpace(remote.GetValueOrDefault("etag")) ||
                   !string.IsNullOrWhiteSpace(remote.GetValueOrDefault("last_modified"));
        }

        private async Task<string?> StageDownloadAsync(string url, string local, CancellationToken ct)
        {
            // Temp file name is unique per process and managed thread.
            var temp = local + $".evrivo-include-{Environment.ProcessId}-{Environment.CurrentManagedThreadId}.tmp";
            try
            {
                await _network.DownloadAsync(url, temp, "EVRIVO-ModDownload", new Progress<double>(x=>FileProgress?.Invoke(x)), ct);
                return temp;
            }
            catch(Exception ex)
            {
                // Failures are logged and return null. The partly written temp file is removed,
                // with any delete error ignored.
                EmitLog("⚠️ DB include staging failed: " + ex.Message);
                try { File.Delete(temp); } catch {}
                return null;
            }
        }

        /// <summary>
        /// Downloads to local + ".tmp", checks the SHA1 when the manifest gives one and moves the
        /// file over the target. A mismatch throws and is retried like a network error.
        /// Cancellation is rethrown. Returns false after MaxRetries failed attempts.
        /// </summary>
        private async Task<bool> DownloadFileVerifiedAsync(ModManifestFile item, string local, List<string> changed, CancellationToken ct)
        {
            var temp = local + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            for(int attempt=1; attempt<=MaxRetries; attempt++)
            {
                try
                {
                    EmitLog($"⬇️ Downloading: {CleanRel(item.Name)} (attempt {attempt})");
                    await _network.DownloadAsync(item.Url, temp, "EVRIVO-ModDownload", new Progress<double>(x=>FileProgress?.Invoke(x)), ct);
                    if(!string.IsNullOrWhiteSpace(item.Hash))
                    {
                        var actual = await HashService.Sha1Async(temp, ct);
                        if(!actual.Equals(item.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Downloaded SHA1 did not match manifest ({actual} != {item.Hash})");
                    }
                    // The target is only replaced after the hash check passed, so a bad download
                    // never overwrites the existing file.
                    File.Move(temp, local, overwrite:true);
                    EmitLog("✅ Updated: " + CleanRel(item.Name));
                    changed.Add(CleanRel(item.Name));
                    FileProgress?.Invoke(1);
                    return true;
                }
                catch(OperationCanceledException){ throw; }
                catch(Exception ex)
                {
                    try { File.Delete(temp); } catch {}
                    EmitLog($"⚠️ Download error for {item.Name} (attempt {attempt}/{MaxRetries}) from {item.Url}: {ex.Message}");
                    // Waits only between attempts, not after the last one.
                    if(attempt < MaxRetries) await Task.Delay(2000, ct);
                }
            }
            return false;
        }

        /// <summary>
        /// Finds prune candidates among the top-level entries of the managed roots, plus files from
        /// the previous remote set that are no longer wanted.
        /// </summary>
        private List<PruneCandidate> PlanPrune(ModManifest manifest, Dictionary<string,ModRemoteEntry> currentRemote, Dictionary<string,ModRemoteCacheEntry> previousRemote)
        {
            // wanted takes every manifest key before exclusions and filtering, plus the current
            // remote keys, so excluded manifest paths are not pruned.
            var wanted = manifest.Files.Select(x=>Normalize(x.Name)).Where(x=>x.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach(var k in currentRemote.Keys) wanted.Add(k);
            var builtInProfileBridgeProtected = AppPaths.IsServerMode
                ? Array.Empty<string>()
                : new[] { BuiltInProfileBridgeProtectedPrefix };
            var protectedPrefixes = manifest.ProtectedPrefixes.Concat(_settings.Settings.CurrentEnvironment.CustomProtectedPrefixes)
                .Concat(_settings.Settings.CurrentEnvironment.DbExcludePrefixes)
                .Concat(_settings.Settings.CurrentEnvironment.DbIncludePrefixes)
                .Concat(builtInProfileBridgeProtected)
                .Select(x=>Normalize(x).TrimEnd('/')).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Protection works both ways: a path equal to or under a prefix is protected, and so
            // is any ancestor of a prefix. Example: prefix "a/b/c" also keeps folder "a/b".
            bool Protected(string c) => protectedPrefixes.Any(x => c.Equals(x, StringComparison.OrdinalIgnoreCase) || c.StartsWith(x+"/", StringComparison.OrdinalIgnoreCase) || x.StartsWith(c+"/", StringComparison.OrdinalIgnoreCase));
            // Only these roots are scanned, and only their direct children, so deeper stray files
            // are found only through the previous remote set.
            var managedRoots = AppPaths.IsServerMode
                ? new[] { Path.Combine(AppPaths.InstallRoot, "SPT", "user", "mods") }
                : new[] { Path.Combine(AppPaths.InstallRoot, "BepInEx", "plugins"), Path.Combine(AppPaths.InstallRoot, "BepInEx", "patchers") };
            var candidates = new List<PruneCandidate>();
            var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deletedFolders = new List<string>();
            foreach(var managedRoot in managedRoots)
            {
                if(!Directory.Exists(managedRoot)) continue;
                foreach(var entry in Directory.EnumerateFileSystemEntries(managedRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    var rel = Normalize(Path.GetRelativePath(AppPaths.InstallRoot, entry));
                    if(Protected(rel)) continue;
                    if(File.Exists(entry) && !wanted.Contains(rel))
                    {
                        candidates.Add(new("file", entry, rel));
                        candidatePaths.Add(Path.GetFullPath(entry));
                    }
                    else if(Directory.Exists(entry))
                    {
                        // The trailing slash stops folder "foo" from matching wanted keys under
                        // "foobar/".
                        var prefix = rel.TrimEnd('/') + "/";
                        // wanted contains exact manifest file keys, including files
                        // inside wanted folders. Absence here therefore means the
                        // folder is not a parent of any managed file.
                        if(!wanted.Any(x=>x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            candidates.Add(new("folder", entry, rel));
                            candidatePaths.Add(Path.GetFullPath(entry));
                            deletedFolders.Add(prefix);
                        }
                    }
                }
            }
            // Also remove files recorded by the previous sync that are no longer
            // wanted, skipping protected paths and files inside folders that are
            // already scheduled for deletion.
            foreach(var previous in previousRemote)
            {
                var key = Normalize(previous.Key);
                // Files inside a folder already marked for deletion are skipped, since deleting
                // the folder removes them.
                if(wanted.Contains(key) || Protected(key) || deletedFolders.Any(key.StartsWith)) continue;
                // Uses the stored name when present and otherwise the key, resolved with the same
                // path check as downloads.
                var stalePath = SafeLocalPath(previous.Value.Name.Length > 0 ? previous.Value.Name : previous.Key);
                // The full-path set stops a file found by the directory scan from being listed
                // twice.
                if(stalePath is not null && File.Exists(stalePath) && candidatePaths.Add(Path.GetFullPath(stalePath)))
                    candidates.Add(new("stale manifest file", stalePath, key));
            }
            return candidates;
        }

        private sealed record PruneCandidate(string Kind, string Path, string Relative);

        /// <summary>
        /// Deletes folders recursively and files directly. Per-item errors are logged and skipped,
        /// and only successful deletes are counted.
        /// </summary>
        private int ApplyPrune(List<PruneCandidate> items)
        {
            int deleted = 0;
            foreach(var item in items)
            {
                try
                {
                    if(Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
                    else if(File.Exists(item.Path)) File.Delete(item.Path);
                    EmitLog("🗑️ Deleted " + item.Kind + ": " + item.Relative);
                    deleted++;
                }
                catch(Exception ex){ EmitLog($"[ERROR] Cannot delete {item.Kind} {item.Relative}: {ex.Message}"); }
            }
            return deleted;
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable, has another schema or belongs to the
        /// other mode. Missing dictionaries are replaced with empty ones.
        /// </summary>
        private ModSyncCache? LoadCache()
        {
            try
            {
                if(!File.Exists(AppPaths.ModSyncCacheFile)) return null;
                var cache = JsonSerializer.Deserialize<ModSyncCache>(File.ReadAllText(AppPaths.ModSyncCacheFile), JsonOptions);
                if (cache == null || cache.Schema != 1 ||
                    !cache.Mode.Equals(AppPaths.IsServerMode ? "server" : "client", StringComparison.OrdinalIgnoreCase))
                    return null;
                cache.RemoteEntries ??= new(StringComparer.OrdinalIgnoreCase);
                cache.LocalFiles ??= new(StringComparer.OrdinalIgnoreCase);
                cache.DbIncludeFiles ??= new(StringComparer.OrdinalIgnoreCase);
                return cache;
            }
            catch(Exception ex){ EmitLog("⚠️ Ignoring unreadable mod sync cache: " + ex.Message); return null; }
        }

        /// <summary>
        /// Writes to a temp file and moves it over the cache file, so the cache is replaced in one
        /// move rather than written in place.
        /// </summary>
        private void SaveCache(Dictionary<string,ModRemoteEntry> remote, Dictionary<string,LocalFileMetadata> local, Dictionary<string, DbIncludeCacheEntry> includes)
        {
            var cache = new ModSyncCache
            {
                Schema = 1,
                Mode = AppPaths.IsServerMode ? "server" : "client",
                SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                LocalFiles = local,
                DbIncludeFiles = includes,
                RemoteEntries = remote.ToDictionary(x=>x.Key, x=>new ModRemoteCacheEntry{ Name=x.Value.Name, Hash=x.Value.Hash, Url=x.Value.Url }, StringComparer.OrdinalIgnoreCase)
            };
            var tempPath = AppPaths.ModSyncCacheFile + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(cache, JsonOptions));
            File.Move(tempPath, AppPaths.ModSyncCacheFile, overwrite:true);
        }

        /// <summary>
        /// Stores the server metadata seen this run together with the local size and mtime after
        /// the move. The next run's metadata check compares against exactly these values.
        /// </summary>
        private DbIncludeCacheEntry MakeIncludeCache(ModManifestFile f, Dictionary<string,string>? remote, string local)
        {
            var meta = Metadata(local);
            return new DbIncludeCacheEntry
            {
                Name = CleanRel(f.Name),
                Url = remote?.GetValueOrDefault("url") ?? f.Url,
                ContentLength = remote?.GetValueOrDefault("content_length") ?? "",
                LastModified = remote?.GetValueOrDefault("last_modified") ?? "",
                ETag = remote?.GetValueOrDefault("etag") ?? "",
                Size = meta.Size,
                MtimeNs = meta.MtimeNs
            };
        }

        /// <summary>
        /// Ticks are 100 ns, so multiplying the ticks since the Unix epoch by 100 gives nanoseconds.
        /// For example, 5 ticks gives 500 ns.
        /// </summary>
        private static LocalFileMetadata Metadata(string path){var info=new FileInfo(path);return new LocalFileMetadata{Size=info.Length,MtimeNs=(info.LastWriteTimeUtc-DateTime.UnixEpoch).Ticks*100L};}
        /// <summary>
        /// Needs exact size and nanosecond mtime equality. A null record or a missing file never
        /// matches.
        /// </summary>
        private static bool MetadataMatches(string path, LocalFileMetadata? cached){if(cached==null||!File.Exists(path))return false;var current=Metadata(path);return current.Size==cached.Size&&current.MtimeNs==cached.MtimeNs;}
        /// <summary>
        /// Property names are read case-insensitively and written indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Returns the full path only when it lies inside the install root. Example: "../x"
        /// resolves outside and gives null, as do paths that fail to resolve.
        /// </summary>
        private static string? SafeLocalPath(string rel)
        {
            try {
                // The appended separator stops a sibling folder whose name starts with the root's
                // name from passing the check.
                var root = Path.GetFullPath(AppPaths.InstallRoot) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(AppPaths.InstallRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            } catch { return null; }
        }

        private static bool IsBuiltInProfileBridgePath(string normalizedPath)
        {
            var prefix = BuiltInProfileBridgeProtectedPrefix.TrimEnd('/');
            return normalizedPath.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// All dictionary keys use this form: cleaned and lowercased with the invariant culture.
        /// </summary>
        private static string Normalize(string s)=>CleanRel(s).ToLowerInvariant();
        /// <summary>
        /// Null becomes empty, backslashes become slashes, and whitespace and leading slashes are
        /// trimmed.
        /// </summary>
        private static string CleanRel(string s)=> (s??"").Replace('\\','/').Trim().TrimStart('/');
        /// <summary>
        /// True when rel equals a prefix or lies under it, and empty prefixes are ignored. Example:
        /// prefix "mods/x/" matches "mods/x" and "mods/x/a.dll" but not "mods/xy".
        /// </summary>
        internal static bool IsUnderAny(string rel, IEnumerable<string> prefixes)=>prefixes.Select(x=>Normalize(x).TrimEnd('/')).Where(x=>x.Length>0).Any(x=>rel.Equals(x,StringComparison.OrdinalIgnoreCase)||rel.StartsWith(x+"/",StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Escapes each path segment and keeps a trailing slash for folders. Example: "mods\My
        /// Mod/" gives the DB root followed by "mods/My%20Mod/".
        /// </summary>
        public static string BuildDbUrl(string rel)
        {
            var clean = CleanRel(rel);
            var isFolder = clean.EndsWith('/');
            clean = clean.Trim('/');
            return DatabaseRoot + string.Join('/', clean.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)) + (isFolder && clean.Length > 0 ? "/" : "");
        }
        private static int CompareIgnoreCase(string a,string b)=>string.Compare(a,b,StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Appends a timestamped block of changed files in local time. Empty lists write nothing,
        /// and write errors are ignored.
        /// </summary>
        private void WriteChangelog(List<string> changed){if(changed.Count==0)return;try{using var w=File.AppendText(AppPaths.ChangelogFile);w.WriteLine($"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Changed files:");foreach(var c in changed)w.WriteLine("  "+c);}catch{}}
        /// <summary>
        /// EmitLog sends to the event and the application log. EmitStatus only raises the Status
        /// event.
        /// </summary>
        private void EmitLog(string s){Log?.Invoke(s);AppLog.Write(s);} private void EmitStatus(string s){Status?.Invoke(s);}    }
