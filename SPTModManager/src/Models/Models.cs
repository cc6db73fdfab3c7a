/*
 * Records the types shared by the manager: a validation result for an installation folder, a
 * version manifest read from JSON, the watcher's saved state and snapshot, and the enums and
 * string constants for install choices and runtime status. The JSON classes map snake_case keys
 * onto properties. They supply defaults so that an absent key still leaves a usable value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>Result of validating an installation root.</summary>
public sealed record SptInstallationValidation(
    string RootPath,
    bool IsValid,
    bool HasGameExecutable,
    bool HasGameData,
    bool HasUnityPlayer,
    bool HasWinHttp,
    bool HasBepInEx,
    bool HasBepInExCore,
    bool HasSptPrepatch,
    bool HasSptCore,
    bool HasSptLauncher,
    bool HasSptServer,
    bool HasSptCommon,
    bool HasSptData,
    bool HasFikaCore,
    bool HasFikaHeadless,
    bool HasFikaHeadlessManager,
    bool HasHeadlessConfig,
    bool HasFikaServerDll,
    bool HasFikaSharedDll,
    bool HasFikaServerConfig,
    bool HasAnyHeadlessIndicator,
    bool HasCompleteHeadlessFingerprint,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> HeadlessProblems)
{
    /// <summary>
    /// True only when at least one headless indicator was found but the full set was not, for
    /// example a headless config with no headless plugin.
    /// </summary>
    public bool HasIncompleteHeadlessFingerprint => HasAnyHeadlessIndicator && !HasCompleteHeadlessFingerprint;

    /// <summary>
    /// Is computed from the individual flags rather than from IsValid: the game files must be
    /// present and BepInEx, the SPT server, launcher and data must all be absent.
    /// </summary>
    public bool IsValidRetailEft => HasGameExecutable && HasGameData && HasUnityPlayer && !HasBepInEx && !HasSptServer && !HasSptLauncher && !HasSptData;
}

public sealed class SptVersionManifest
{
    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; set; } = "";

    /// <summary>
    /// When the key is absent, the list keeps its empty default rather than becoming null.
    /// </summary>
    [JsonPropertyName("archives")]
    public List<SptArchive> Archives { get; set; } = [];
}

public sealed class SptArchive
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

/// <summary>Full watcher state on disk.</summary>
public sealed class WatcherState
{
    [JsonPropertyName("clean_shutdown")]
    public bool CleanShutdown { get; set; }

    [JsonPropertyName("watcher_enabled")]
    public bool WatcherEnabled { get; set; }

    [JsonPropertyName("dirty_generation")]
    public long DirtyGeneration { get; set; }

    [JsonPropertyName("needs_prune_generation")]
    public long NeedsPruneGeneration { get; set; }

    [JsonPropertyName("last_started_at")]
    public long LastStartedAt { get; set; }

    [JsonPropertyName("last_clean_shutdown_at")]
    public long LastCleanShutdownAt { get; set; }

    /// <summary>
    /// Defaults to 1, so state written without a schema key reads as schema 1.
    /// </summary>
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "client";

    /// <summary>
    /// Defaults to true, so a state built without a saved value starts out needing reconciliation.
    /// </summary>
    [JsonPropertyName("requires_reconciliation")]
    public bool RequiresReconciliation { get; set; } = true;

    /// <summary>
    /// An instance created in code compares path keys ignoring case, so "Mods/A" and "mods/a" count
    /// as one entry.
    /// </summary>
    [JsonPropertyName("dirty_paths")]
    public Dictionary<string, long> DirtyPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Watcher state snapshot.</summary>
public sealed record WatcherSnapshot(
    Dictionary<string, long> DirtyPaths,
    long PruneGeneration,
    bool RequiresReconciliation);

/// <summary>Install selection options.</summary>
public enum NewInstallSelection
{
    SptFika = 0,
    RaidSeason = 1,
    Both = 2,
}

/// <summary>Display states for the runtime.</summary>
public static class RuntimeDisplayStates
{
    public const string Offline = "offline";
    public const string Starting = "starting";
    public const string Online = "online";
    public const string Restarting = "restarting";
    public const string Stopping = "stopping";
    /// <summary>
    /// The only value that uses a hyphen, so match it exactly.
    /// </summary>
    public const string InstallingMods = "installing-mods";
    public const string Unknown = "unknown";
}

/// <summary>Runtime operation type.</summary>
public enum RuntimeOperationKind
{
    /// <summary>
    /// Zero is the enum's default, so an unassigned field of this type reads as None.
    /// </summary>
    None = 0,
    Starting = 1,
    Restarting = 2,
    Stopping = 3,
    InstallingMods = 4,
}
