using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>One remote file; the base of the manifest, in-memory and cached forms.</summary>
public class ModRemoteCacheEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

/// <summary>
/// Adds no members. It is a separate type over the same three fields.
/// </summary>
public sealed class ModRemoteEntry : ModRemoteCacheEntry;

public sealed class ModManifestFile : ModRemoteCacheEntry
{
    /// <summary>
    /// The JsonIgnore members are runtime-only and are never written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsIncludeFallback { get; set; }

    [JsonIgnore]
    public Dictionary<string, string>? IncludeRemoteMetadata { get; set; }
}

/// <summary>
/// An index entry carries only a name and hash, with no URL.
/// </summary>
public sealed class DbIncludeIndexFile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";
}

public class LocalFileMetadata
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// The modification time in nanoseconds, kept beside Size as local file metadata.
    /// </summary>
    [JsonPropertyName("mtime_ns")]
    public long MtimeNs { get; set; }
}

public sealed class DbIncludeCacheEntry : LocalFileMetadata
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    /// <summary>
    /// ContentLength, LastModified and ETag are kept as text and default to empty strings when
    /// absent.
    /// </summary>
    [JsonPropertyName("content_length")]
    public string ContentLength { get; set; } = "";

    [JsonPropertyName("last_modified")]
    public string LastModified { get; set; } = "";

    [JsonPropertyName("etag")]
    public string ETag { get; set; } = "";
}
