using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>
/// One update channel's feed (stable.json or beta.json).
/// </summary>
public sealed class ChannelManifest
{
    [JsonPropertyName("program_id")] public string ProgramId { get; set; } = "";
    [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("release_notes_markdown")] public string ReleaseNotesMarkdown { get; set; } = "";
}

/// <summary>
/// The versions.json feed; nothing reads its contents.
/// </summary>
public sealed class VersionsManifest
{
}
