using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Journals the paths changed under the managed mod folders, so a sync revisits only those. Each
/// change takes the next generation. A sync clears only entries no newer than its snapshot, and
/// the sync's own writes are ignored. Without a trusted journal (a new session, as nobody watched
/// before it, or the watcher off or unable to watch) the next sync must reconcile every file.
/// </summary>
public sealed class ModWatcherService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly SettingsService _settings;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    private WatcherState _state = new();
    private string _stateFile = "";
    private string _root = "";
    private bool _watching;
    private volatile bool _managedSync;

    public ModWatcherService(SettingsService settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    private static string Mode => AppPaths.IsServerMode ? "server" : "client";

    /// <summary>Loads the journal of the active environment and role; call again after either changes.</summary>
    public void InitializeSession()
    {
        lock (_gate)
        {
            _stateFile = AppPaths.ModWatcherStateFile;
            _state = Load() ?? new WatcherState { Mode = Mode };
            _state.RequiresReconciliation = true;
            _state.CleanShutdown = false;
            _state.WatcherEnabled = _settings.Settings.ModFileWatcherEnabled;
            _state.LastStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Save();
        }
    }

    public void Start()
    {
        Stop();
        lock (_gate)
        {
            _root = AppPaths.InstallRoot;
            var folders = AppPaths.IsServerMode
                ? new[] { Path.Combine(_root, "SPT", "user", "mods") }
                : new[] { Path.Combine(_root, "BepInEx", "plugins"), Path.Combine(_root, "BepInEx", "patchers") };
            foreach (var folder in folders.Where(Directory.Exists))
            {
                var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                watcher.Created += (_, e) => MarkDirty(e.FullPath, true);
                watcher.Deleted += (_, e) => MarkDirty(e.FullPath, false);
                // A folder's own change only says something inside it changed; that entry follows.
                watcher.Changed += (_, e) => { if (!Directory.Exists(e.FullPath)) MarkDirty(e.FullPath, false); };
                watcher.Renamed += (_, e) => { MarkDirty(e.OldFullPath, false); MarkDirty(e.FullPath, true); };
                watcher.Error += (_, e) => LostEvents(e.GetException().Message);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            _watching = _watchers.Count == folders.Length;
            if (!_watching) _log("⚠️ Local mod watcher: a managed mod folder is missing — the next update checks every file.");
        }
    }

    public void Stop()
    {
        FileSystemWatcher[] watchers;
        lock (_gate)
        {
            watchers = [.. _watchers];
            _watchers.Clear();
            _watching = false;
        }
        foreach (var watcher in watchers) watcher.Dispose();
    }

    /// <summary>The caller saves the settings.</summary>
    public void SetEnabled(bool enabled)
    {
        _settings.Settings.ModFileWatcherEnabled = enabled;
        lock (_gate)
        {
            // Changes made while the watcher is off are unknown.
            if (!enabled || !_watching) _state.RequiresReconciliation = true;
            _state.WatcherEnabled = enabled;
            Save();
        }
        if (enabled) Start(); else Stop();
    }

    public void MarkCleanShutdown(bool clean)
    {
        lock (_gate)
        {
            _state.CleanShutdown = clean;
            if (clean) _state.LastCleanShutdownAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Save();
        }
    }

    public WatcherSnapshot Snapshot()
    {
        lock (_gate)
            return new(new(_state.DirtyPaths, StringComparer.OrdinalIgnoreCase), _state.NeedsPruneGeneration,
                _state.RequiresReconciliation || !_watching);
    }

    public void BeginManagedSync() => _managedSync = true;

    public void EndManagedSync() => _managedSync = false;

    /// <summary>A dirty folder stands for every remote file under it.</summary>
    public IEnumerable<string> RemoteKeysForDirtyPaths(Dictionary<string, long> dirtyPaths, Dictionary<string, ModRemoteEntry> remote)
        => remote.Keys.Where(key => ModSyncService.IsUnderAny(key, dirtyPaths.Keys)).ToList();

    /// <summary>Entries marked again after the snapshot stay dirty.</summary>
    public void CompleteSync(WatcherSnapshot before, bool success)
    {
        if (!success) return;
        lock (_gate)
        {
            foreach (var (path, generation) in before.DirtyPaths)
                if (_state.DirtyPaths.TryGetValue(path, out var current) && current <= generation)
                    _state.DirtyPaths.Remove(path);
            if (_state.NeedsPruneGeneration <= before.PruneGeneration) _state.NeedsPruneGeneration = 0;
            _state.RequiresReconciliation = !_watching;
            Save();
        }
    }

    public void Dispose() => Stop();

    private void MarkDirty(string fullPath, bool needsPrune)
    {
        if (_managedSync) return;
        var path = Path.GetRelativePath(_root, fullPath).Replace('\\', '/');
        lock (_gate)
        {
            var generation = ++_state.DirtyGeneration;
            _state.DirtyPaths[path] = generation;
            if (needsPrune) _state.NeedsPruneGeneration = generation;
        }
    }

    private void LostEvents(string reason)
    {
        if (_managedSync) return;
        lock (_gate) _state.RequiresReconciliation = true;
        _log("⚠️ Local mod watcher lost events (" + reason + ") — the next update checks every file.");
    }

    private WatcherState? Load()
    {
        if (!File.Exists(_stateFile)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<WatcherState>(File.ReadAllText(_stateFile), JsonOptions);
            if (state is null || state.Schema != 1 || !string.Equals(state.Mode, Mode, StringComparison.OrdinalIgnoreCase)) return null;
            state.DirtyPaths = new(state.DirtyPaths ?? [], StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception ex) { _log("⚠️ Ignoring unreadable mod watcher journal: " + ex.Message); return null; }
    }

    private void Save()
    {
        var temp = _stateFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_state, JsonOptions));
        File.Move(temp, _stateFile, true);
    }
}
