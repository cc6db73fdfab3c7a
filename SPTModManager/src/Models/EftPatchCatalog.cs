using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>
/// The signed EFT patch catalog (patch.json); EftPatchCatalogClient.Validate checks every field.
/// </summary>
public sealed class EftPatchCatalog
{
    /// <summary>
    /// Missing strings and sections default to empty values rather than null, so Validate sees a
    /// value for every field.
    /// </summary>
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("spt_version")] public string SptVersion { get; set; } = "";
    /// <summary>
    /// The patch turns build SourceBuild into TargetBuild. Either one reads as 0 when absent.
    /// </summary>
    [JsonPropertyName("source_build")] public int SourceBuild { get; set; }
    [JsonPropertyName("target_build")] public int TargetBuild { get; set; }
    [JsonPropertyName("package")] public EftPatchPackage Package { get; set; } = new();
    [JsonPropertyName("target_manifest")] public EftPatchTargetManifest TargetManifest { get; set; } = new();
}

public sealed class EftPatchPackage
{
    [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
    /// <summary>
    /// The package length in bytes, given next to its SHA-256 hash.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class EftPatchTargetManifest
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}
