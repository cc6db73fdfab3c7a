using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EVRIVO.ProfileBridge
{
    /// <summary>
    /// The profile as the manager reads it: camelCase names, and a missing value is left out rather than written as
    /// null (the manager's experience is a non-nullable long).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class ProfileSnapshot
    {
        /// <summary>
        /// Not nullable, so it is always written, as 0 when unset.
        /// </summary>
        public string ProfileId { get; set; }
        public string AccountId { get; set; }
        public string Nickname { get; set; }
        public int Level { get; set; }
        public long? Experience { get; set; }
        public string Side { get; set; }
        public string GameVersion { get; set; }
        public string MemberCategory { get; set; }
        public string SelectedMemberCategory { get; set; }
        public long? Roubles { get; set; }
        public Dictionary<string, string> Customization { get; set; }
    }

    /// <summary>
    /// Wraps one snapshot with the schema and bridge versions. Names are camelCase and null members
    /// are left out, as in ProfileSnapshot.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class ProfileEnvelope
    {
        public int SchemaVersion { get; set; }
        public string BridgeVersion { get; set; }
        public string Source { get; set; }
        public bool IsSnapshot { get; set; }
        public string GeneratedAtUtc { get; set; }
        public ProfileSnapshot Profile { get; set; }
    }

    /// <summary>
    /// The bridge's state and last error. A null Error or UpdatedAtUtc is left out of the JSON
    /// rather than written as null.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class BridgeStatus
    {
        public int SchemaVersion { get; set; }
        public string BridgeVersion { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public string UpdatedAtUtc { get; set; }
    }
}
