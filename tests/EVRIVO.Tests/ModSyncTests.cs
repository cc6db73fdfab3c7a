/*
 * Runs real sync passes against a mod database folder that a local static file server serves, with
 * the active environment pointed at a temporary install before settings load. The constructor puts
 * four DB files on disk and records their SHA-1 hashes in _manifest. Each test then writes the
 * manifest JSON, changes DB or client files or the include/exclude rules, and awaits Run, which
 * starts ModSyncService and waits for its Completed event. The watcher and the sync share
 * _settings and _log, so a rule changed between runs applies to the next run, and log lines from
 * both can be checked. Dispose stops the watcher before the server and the install go away.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVRIVO.Tests;

/// <summary>
/// Drives ModWatcherService and ModSyncService the way MainWindow does, against a mod database folder served on
/// 127.0.0.1 (files at their install paths, manifests/ beside them) and a temporary client install.
/// </summary>
public sealed class ModSyncTests : IDisposable
{
    /// <summary>
    /// A sits one folder below plugins, B sits directly in plugins and P is under patchers, so the
    /// manifest covers nested plugins, loose plugins and the patchers folder.
    /// </summary>
    private const string A = "BepInEx/plugins/A/a.dll", B = "BepInEx/plugins/b.dll", P = "BepInEx/patchers/p.dll";
    private readonly TempInstall _install = new();
    private readonly StaticFileServer _server;
    private readonly string _db;
    private readonly SettingsService _settings = new();
    /// <summary>
    /// Maps each install path to the lowercase hex SHA-1 of the content last Put for it. Only
    /// WriteManifest publishes this map, so changing an entry without calling it leaves the served
    /// manifest as it was.
    /// </summary>
    private readonly Dictionary<string, string> _manifest = new();
    /// <summary>
    /// Both the watcher callback and the sync's Log event enqueue here, and a test may enumerate it
    /// while they do, which is why a concurrent queue is used.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    /// <summary>
    /// Not readonly because OpenManager runs again after a simulated restart and replaces both
    /// services.
    /// </summary>
    private ModWatcherService _watcher = null!;
    private ModSyncService _sync = null!;

    public ModSyncTests()
    {
        _db = Path.Combine(_install.Temp, "db");
        Directory.CreateDirectory(Path.Combine(_db, "manifests"));
        _server = new StaticFileServer(_db);
        // Done before _settings.Load and before any service is built, so the services under test
        // work on the temporary root and the local server's URL.
        AppPaths.SetActiveEnvironment(_install.Root, "main", _server.Url);
        _settings.Load();
        // The bridge is listed with DB content that differs from the local copy written in the
        // first test, which then checks that the local bridge is left alone.
        foreach (var (name, content) in new[] { (A, "a1"), (B, "b1"), (P, "p1"), ("BepInEx/plugins/EVRIVOProfileBridge/bridge.dll", "db bridge") })
            _manifest[name] = Put(name, content);
        // The BepInEx folders exist before OpenManager starts the watcher on the install.
        Directory.CreateDirectory(Path.Combine(_install.Root, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(_install.Root, "BepInEx", "patchers"));
        OpenManager();
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _server.Dispose();
        _install.Dispose();
    }

    /// <summary>What MainWindow's constructor does with the watcher and the sync.</summary>
    private void OpenManager()
    {
        _watcher = new ModWatcherService(_settings, _log.Enqueue);
        // The session is initialized before ModSyncService is built on this watcher.
        _watcher.InitializeSession();
        _sync = new ModSyncService(_settings, _watcher);
        _sync.Log += _log.Enqueue;
        // The watcher-journal tests depend on the watcher running from here on.
        if (_settings.Settings.ModFileWatcherEnabled) _watcher.Start();
    }

    /// <summary>Like MainWindow's RunModSyncAndWaitAsync.</summary>
    private async Task<ModSyncResult> Run(bool fullVerify = false, bool simulation = false)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raises Completed.
        var completion = new TaskCompletionSource<ModSyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(ModSyncResult result) => completion.TrySetResult(result);
        // Subscribed before StartAsync so a Completed raised during or right after the start is
        // not missed.
        _sync.Completed += Handler;
        try
        {
            await _sync.StartAsync(fullVerify, simulation);
            // StartAsync can return before the pass ends. The result comes from Completed, and
            // after 60 s a hung sync fails the test with a TimeoutException instead of blocking
            // it.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { _sync.Completed -= Handler; }
    }

    private string Put(string name, string content)
    {
        _install.Write(Path.Combine(_db, name), content);
        // Returns the hash in the same lowercase hex form the manifest carries, so callers can
        // store it straight into _manifest.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// Each url is the server URL plus the install path, because the DB folder keeps files at their
    /// install paths.
    /// </summary>
    private void WriteManifest(params string[] protectedPrefixes) => File.WriteAllText(Path.Combine(_db, "manifests", "client_mods_manifest.json"),
        JsonSerializer.Serialize(new { files = _manifest.Select(x => new { name = x.Key, hash = x.Value, url = _server.Url + x.Key }), protected_prefixes = protectedPrefixes }));

    private string Local(string name) => Path.Combine(_install.Root, name);

    /// <summary>
    /// Returns null for a missing file, so absence can be asserted with the same equality checks as
    /// content.
    /// </summary>
    private string? Read(string name) => File.Exists(Local(name)) ? File.ReadAllText(Local(name)) : null;

    [Fact]
    public async Task UpdateDownloadsMissingAndChangedPrunesExtrasAndKeepsProtected()
    {
        const string included = "BepInEx/plugins/Inc/i.dll";
        // The include index lists a file that is not in the manifest. The include prefix added
        // next lets the sync download it from the index.
        File.WriteAllText(Path.Combine(_db, "manifests", "db_include_index.json"),
            JsonSerializer.Serialize(new { files = new[] { new { name = included, hash = Put(included, "i1") } } }));
        _settings.Settings.CurrentEnvironment.DbIncludePrefixes.Add("BepInEx/plugins/Inc/");
        WriteManifest("BepInEx/plugins/Keep");
        _install.Write(B, "old");
        // extra.dll and Old/x.dll are in no list and are not protected, so they make up the two
        // deletions, and the emptied Old folder goes as well.
        _install.Write("BepInEx/plugins/extra.dll");
        _install.Write("BepInEx/plugins/Old/x.dll");
        _install.Write("BepInEx/plugins/Keep/k.dll", "mine");
        _install.Write("BepInEx/plugins/EVRIVOProfileBridge/bridge.dll", "built-in bridge");

        var result = await Run();

        Assert.True(result.Success);
        // Four downloads: A and P are missing, B differs, and the included i.dll is missing. The
        // differing local bridge is not one of them.
        Assert.Equal((4, 2), (result.Stats.Downloaded, result.Stats.Deleted));
        Assert.Equal(["a1", "b1", "p1", "i1"], new[] { A, B, P, included }.Select(Read));
        Assert.False(File.Exists(Local("BepInEx/plugins/extra.dll")));
        Assert.False(Directory.Exists(Local("BepInEx/plugins/Old")));
        Assert.Equal("mine", Read("BepInEx/plugins/Keep/k.dll"));
        Assert.Equal("built-in bridge", Read("BepInEx/plugins/EVRIVOProfileBridge/bridge.dll"));
    }

    [Fact]
    public async Task IncludeRuleWithoutIndexFollowsListings()
    {
        // No db_include_index.json exists in this test, so the Inc files, including the one in the
        // sub folder, can only be found through the server's folder listings.
        Put("BepInEx/plugins/Inc/i.dll", "i1");
        Put("BepInEx/plugins/Inc/sub/j.dll", "j1");
        // These prefixes have no trailing slash, unlike the one in the first test.
        _settings.Settings.CurrentEnvironment.DbIncludePrefixes.AddRange(["BepInEx/plugins/Inc", "BepInEx/plugins/A"]);
        WriteManifest();

        var result = await Run();

        Assert.True(result.Success);
        Assert.Equal(5, result.Stats.Downloaded);
        Assert.Equal(["i1", "j1"], new[] { "BepInEx/plugins/Inc/i.dll", "BepInEx/plugins/Inc/sub/j.dll" }.Select(Read));
        // The manifest keeps the path it lists: a DB copy that no longer matches its hash is not taken.
        Put(A, "a2");
        var second = await Run();
        Assert.True(second.Success && second.Stats.Downloaded == 0);
        Assert.Equal("a1", Read(A));
    }

    [Fact]
    public async Task FullVerifyReplacesFileChangedWithItsOldTimestamp()
    {
        WriteManifest();
        Assert.True((await Run()).Success);
        // The timestamp recorded after the first sync is put back onto the edited file below.
        var stamp = File.GetLastWriteTimeUtc(Local(B));
        // Changed where the watcher cannot see it, with size and timestamp as the cache recorded them.
        _watcher.Stop();
        File.WriteAllText(Local(B), "bX");
        File.SetLastWriteTimeUtc(Local(B), stamp);
        _watcher.Start();

        var result = await Run(fullVerify: true);

        Assert.True(result.Success);
        // Full verify hashes files instead of trusting size and timestamp. Only B's hash is wrong,
        // so exactly one file is downloaded.
        Assert.Equal((1, 3), (result.Stats.Downloaded, result.Stats.Scanned));
        Assert.Equal("b1", Read(B));
    }

    [Fact]
    public async Task SimulationReportsChangesCompletesAndChangesNothing()
    {
        WriteManifest();
        _install.Write(B, "old");
        _install.Write("BepInEx/plugins/extra.dll");

        var result = await Run(simulation: true);

        // A completed dry run does not stop the batch over both client environments.
        Assert.True(result.Simulation && result.Success);
        // Would-download 3 means A and P are missing and B differs. Would-delete 1 is extra.dll.
        // Both real counters stay zero.
        Assert.Equal((3, 1, 0, 0), (result.Stats.WouldDownload, result.Stats.WouldDelete, result.Stats.Downloaded, result.Stats.Deleted));
        Assert.Equal("old", Read(B));
        Assert.Null(Read(A));
        Assert.True(File.Exists(Local("BepInEx/plugins/extra.dll")));
        // No .dll is requested, so the dry run's counts come only from the manifest and the local
        // files.
        Assert.DoesNotContain(_server.Requests, r => r.EndsWith(".dll"));
        // No cache is saved, so a later real run gets no credit for a pass that changed nothing.
        Assert.False(File.Exists(AppPaths.ModSyncCacheFile));
    }

    [Fact]
    public async Task DownloadNotMatchingManifestHashFailsAndKeepsOldFileUntilFixed()
    {
        WriteManifest();
        Assert.True((await Run()).Success);
        // The manifest now expects the hash of "b2", but the next line overwrites the served file
        // with content whose hash differs.
        _manifest[B] = Put(B, "b2");
        Put(B, "tampered");
        WriteManifest();

        var result = await Run();

        Assert.False(result.Success);
        Assert.Equal("b1", Read(B));
        // The temporary download beside B is gone after the hash check fails, and the installed B
        // stays untouched.
        Assert.False(File.Exists(Local(B) + ".tmp"));

        // Once the served content matches the manifest, the same run succeeds and replaces B.
        Put(B, "b2");
        Assert.True((await Run()).Success);
        Assert.Equal("b2", Read(B));
    }

    [Fact]
    public async Task PauseHoldsRunningSyncUntilResumedOrCancelled()
    {
        WriteManifest();
        // Cancel runs first, so the cache-file check for the cancelled run is not met by a cache
        // left by an earlier successful run.
        foreach (var resume in new[] { false, true })
        {
            var paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void PauseAtFirstFile(string status)
            {
                // Pauses only at the first "Checking: " status. The IsCompleted guard stops later
                // statuses from toggling the pause back off.
                if (!status.StartsWith("Checking: ") || paused.Task.IsCompleted) return;
                _sync.TogglePause();
                paused.SetResult();
            }
            _sync.Status += PauseAtFirstFile;
            var run = Run();
            await paused.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Gives a sync that ignored the pause time to move on and request P, so the asserts
            // below would catch it.
            await Task.Delay(500);
            Assert.True(_sync.IsPaused && !run.IsCompleted);
            Assert.DoesNotContain(P, _server.Requests);

            if (resume) _sync.TogglePause(); else _sync.Cancel();
            var result = await run;
            _sync.Status -= PauseAtFirstFile;

            Assert.Equal(resume, result.Success);
            Assert.Equal(resume ? "p1" : null, Read(P));
            // Only the resumed run writes the sync cache; a cancelled run leaves none.
            Assert.Equal(resume, File.Exists(AppPaths.ModSyncCacheFile));
        }
    }

    [Fact]
    public async Task WatcherJournalSkipsUnchangedFilesAndRechecksEditedPlugin()
    {
        WriteManifest();
        Assert.True((await Run()).Success);
        // Events for the sync's own writes may arrive after it ends; the next run clears them.
        await Task.Delay(1000);
        // This run takes in the watcher events caused by the first run's own downloads.
        Assert.True((await Run()).Success);
        // With no dirty paths left in the journal, the third run scans nothing and logs that no
        // local files were touched.
        Assert.Equal(0, (await Run()).Stats.Scanned);
        Assert.Contains(_log, l => l.Contains("no local files touched"));

        File.WriteAllText(Local(B), "edited");
        // Polls for up to 100 × 50 ms = 5 s until the watcher has recorded B as dirty.
        for (var i = 0; i < 100 && !_watcher.Snapshot().DirtyPaths.ContainsKey(B); i++) await Task.Delay(50);
        var result = await Run();

        Assert.True(result.Success);
        // Only B is scanned and downloaded again, while A and P are fast-skipped from the journal.
        Assert.Equal((1, 1, 2), (result.Stats.Downloaded, result.Stats.Scanned, result.Stats.FastSkipped));
        Assert.Equal("b1", Read(B));
    }

    [Fact]
    public async Task FirstSyncAfterCleanRestartReconcilesFilesChangedWhileClosed()
    {
        WriteManifest();
        Assert.True((await Run()).Success);
        // Marking a clean shutdown before Dispose mimics closing the manager, and the file changes
        // that follow happen with no watcher running.
        _watcher.MarkCleanShutdown(true);
        _watcher.Dispose();
        File.Delete(Local(A));
        File.WriteAllText(Local(B), "edited by hand");
        // Builds a new watcher and sync pair, as the next start of the manager would.
        OpenManager();

        var result = await Run();

        Assert.True(result.Success);
        Assert.Contains(_log, l => l.Contains("metadata reconciliation"));
        // Reconciliation fast-skips nothing, so both the deleted A and the hand-edited B are
        // downloaded again.
        Assert.Equal((2, 0), (result.Stats.Downloaded, result.Stats.FastSkipped));
        Assert.Equal(["a1", "b1"], new[] { A, B }.Select(Read));
    }

    [Fact]
    public async Task RemovedExcludeRuleBringsBackTheFileChangedWhileExcluded()
    {
        const string config = "BepInEx/plugins/A/config/config.json";
        _manifest[config] = Put(config, "c1");
        WriteManifest();
        Assert.True((await Run()).Success);
        // The exclude prefix covers the config file, so the DB's switch to "c2" is not applied and
        // the local "c1" stays.
        _settings.Settings.CurrentEnvironment.DbExcludePrefixes.Add("BepInEx/plugins/A/config");
        _manifest[config] = Put(config, "c2");
        WriteManifest();
        Assert.True((await Run()).Success);
        Assert.Equal("c1", Read(config));

        // The manifest is not rewritten after this; the next run must still see that the
        // once-excluded file differs from its manifest hash.
        _settings.Settings.CurrentEnvironment.DbExcludePrefixes.Clear();
        var result = await Run();

        Assert.Equal((true, 1), (result.Success, result.Stats.Downloaded));
        Assert.Equal("c2", Read(config));
    }
}
