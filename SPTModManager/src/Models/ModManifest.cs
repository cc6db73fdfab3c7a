/*
 * Holds the snake_case JSON shapes used for mod sync: a file manifest with protected prefixes, an
 * index of database files and folders to include, and a cached sync state. The cached state is
 * keyed by path, with keys compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SPTModManager.Services;

namespace SPTModManager.Models;

/// <summary>
/// Lists manifest files together with the path prefixes the manifest marks as protected.
/// </summary>
public sealed class ModManifest
{
    [JsonPropertyName("files")]
    public List<ModManifestFile> Files { get; set; } = [];

    [JsonPropertyName("protected_prefixes")]
    public List<string> ProtectedPrefixes { get; set; } = [];
}

/// <summary>
/// Lists the files and folders named for database inclusion.
/// </summary>
public sealed class DbIncludeIndex
{
    [JsonPropertyName("files")]
    public List<DbIncludeIndexFile> Files { get; set; } = [];

    [JsonPropertyName("folders")]
    public List<string> Folders { get; set; } = [];
}

/// <summary>
/// Persisted sync state; Mode defaults to client and SavedAt is zero until set. Loading fills the
/// dictionaries below, so they keep their comparer.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public sealed class ModSyncCache
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "client";

    [JsonPropertyName("saved_at")]
    public long SavedAt { get; set; }

    /// <summary>
    /// With Populate handling, loading fills this dictionary instead of replacing it, so lookups
    /// stay case-insensitive: "BepInEx/a.dll" matches "bepinex/A.DLL".
    /// </summary>
    [JsonPropertyName("remote_entries")]
    public Dictionary<string, ModRemoteCacheEntry> RemoteEntries { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("local_files")]
    public Dictionary<string, LocalFileMetadata> LocalFiles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("db_include_files")]
    public Dictionary<string, DbIncludeCacheEntry> DbIncludeFiles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
