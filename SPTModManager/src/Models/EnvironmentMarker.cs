/*
 * Holds the identity of one install as JSON with snake_case keys. A new instance starts at schema
 * 1 in the "main" environment, with a fresh install id and the current UTC time.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed class EnvironmentMarker
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("program_id")]
    public string ProgramId { get; set; } = "EVRIVO";

    [JsonPropertyName("environment_id")]
    public string EnvironmentId { get; set; } = "main";

    /// <summary>
    /// Each construction draws a new GUID in hyphenated "D" form; deserializing replaces it only
    /// when the key is present.
    /// </summary>
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = Guid.NewGuid().ToString("D");

    [JsonPropertyName("install_path")]
    public string InstallPath { get; set; } = "";

    [JsonPropertyName("written_at_utc")]
    public DateTimeOffset WrittenAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
