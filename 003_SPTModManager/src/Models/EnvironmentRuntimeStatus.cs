using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed class EnvironmentRuntimeStatus
{
    [JsonPropertyName("server")] public string Server { get; set; } = RuntimeDisplayStates.Unknown;
    [JsonPropertyName("headless")] public string Headless { get; set; } = RuntimeDisplayStates.Unknown;
}
