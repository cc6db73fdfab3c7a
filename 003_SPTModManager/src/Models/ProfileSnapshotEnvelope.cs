using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>
/// The Profile Bridge's profile-snapshot.json; only the profile is read.
/// </summary>
public sealed class ProfileSnapshotEnvelope
{
    [JsonPropertyName("profile")] public ProfileSnapshotData? Profile { get; set; }
}
