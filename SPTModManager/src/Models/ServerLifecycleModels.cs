/*
 * Models for server lifecycle data: the profile read from the Profile Bridge snapshot and its read
 * result, per-environment runtime status, semantic versions and post-update policies.
 * SemanticVersion parses "major.minor.patch" strings with an optional pre-release tag and orders
 * them, ranking a release above any pre-release with the same numbers. ServerPostUpdatePolicies
 * maps free-form input onto one of three policy constants.
 */
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed class ProfileSnapshotData
{
    [JsonPropertyName("profileId")] public string? ProfileId { get; set; }
    [JsonPropertyName("accountId")] public string? AccountId { get; set; }
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("level")] public int Level { get; set; }
    [JsonPropertyName("experience")] public long Experience { get; set; }
    [JsonPropertyName("side")] public string? Side { get; set; }
    [JsonPropertyName("gameVersion")] public string? GameVersion { get; set; }
    [JsonPropertyName("memberCategory")] public string? MemberCategory { get; set; }
    [JsonPropertyName("selectedMemberCategory")] public string? SelectedMemberCategory { get; set; }
    /// <summary>
    /// Nullable, so a snapshot without the key stays distinct from one holding zero roubles.
    /// </summary>
    [JsonPropertyName("roubles")] public long? Roubles { get; set; }
    [JsonPropertyName("customization")] public Dictionary<string, string>? Customization { get; set; }
}

/// <summary>
/// The Profile Bridge's profile-snapshot.json; only the profile is read.
/// </summary>
public sealed class ProfileSnapshotEnvelope
{
    [JsonPropertyName("profile")] public ProfileSnapshotData? Profile { get; set; }
}

/// <summary>
/// Carries the snapshot path and portrait path along with Available and a Problem message, so the
/// caller gets all of them from a single read.
/// </summary>
public sealed record ProfileSnapshotReadResult(
    bool Available,
    ProfileSnapshotEnvelope? Snapshot,
    string SnapshotPath,
    string PortraitPath,
    string Problem);

/// <summary>
/// A new instance is stamped with schema 1 and the current UTC time, and both environments start in
/// the Unknown state.
/// </summary>
public sealed class RuntimeStatusEnvelope
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("generatedAtUtc")] public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("main")] public EnvironmentRuntimeStatus Main { get; set; } = new();
    [JsonPropertyName("raidSeason")] public EnvironmentRuntimeStatus RaidSeason { get; set; } = new();
}

public sealed class EnvironmentRuntimeStatus
{
    [JsonPropertyName("server")] public string Server { get; set; } = RuntimeDisplayStates.Unknown;
    [JsonPropertyName("headless")] public string Headless { get; set; } = RuntimeDisplayStates.Unknown;
}

public sealed record SemanticVersion(int Major, int Minor, int Patch, string PreRelease = "") : IComparable<SemanticVersion>
{
    /// <summary>
    /// Build metadata after '+' is matched but not captured, so it is dropped. For example,
    /// "1.2.3-beta.2+b5" parses to 1, 2, 3 with pre-release "beta.2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Pattern = new(
        @"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public bool IsPrerelease => !string.IsNullOrWhiteSpace(PreRelease);

    /// <summary>
    /// Takes the first dot-separated pre-release identifier in lower case, so "RC.1" gives "rc". If
    /// that tag holds only dots, the result is "prerelease".
    /// </summary>
    public string Channel => IsPrerelease
        ? PreRelease.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "prerelease"
        : "stable";

    public static bool TryParse(string? value, out SemanticVersion? version)
    {
        version = null;
        // Null or blank input becomes "", which fails the match, so the method returns false with
        // version left null.
        var match = Pattern.Match(value?.Trim() ?? "");

        if (!match.Success)
        {
            return false;
        }

        // Group 4 is empty when no '-' tag is present, which makes IsPrerelease false.
        version = new SemanticVersion(
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            int.Parse(match.Groups[3].Value),
            match.Groups[4].Value);
        return true;
    }

    /// <summary>
    /// A null other sorts below this version. Major, minor and patch decide first, then a release
    /// beats a pre-release, so 1.0.0 &gt; 1.0.0-rc.1.
    /// </summary>
    public int CompareTo(SemanticVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var value = Major.CompareTo(other.Major);

        if (value != 0)
        {
            return value;
        }

        value = Minor.CompareTo(other.Minor);

        if (value != 0)
        {
            return value;
        }

        value = Patch.CompareTo(other.Patch);

        if (value != 0)
        {
            return value;
        }

        if (!IsPrerelease && other.IsPrerelease)
        {
            return 1;
        }

        if (IsPrerelease && !other.IsPrerelease)
        {
            return -1;
        }

        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    /// <summary>
    /// Compares the tags identifier by identifier. Two numeric identifiers compare as numbers, a
    /// numeric one ranks below an alphanumeric one, and two alphanumeric ones compare ignoring
    /// case. If one list runs out first, it ranks lower. For example, "beta.2" vs "beta.10" gives
    /// -1 because 2 &lt; 10, and "alpha" vs "alpha.1" gives -1.
    /// </summary>
    private static int ComparePreRelease(string a, string b)
    {
        var left = a.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var right = b.Split('.', StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            if (i >= left.Length)
            {
                return -1;
            }

            if (i >= right.Length)
            {
                return 1;
            }

            var leftNumber = int.TryParse(left[i], out var leftParsed);
            var rightNumber = int.TryParse(right[i], out var rightParsed);
            var compare = leftNumber && rightNumber
                ? leftParsed.CompareTo(rightParsed)
                : leftNumber
                    ? -1
                    : rightNumber ? 1 : string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);

            if (compare != 0)
            {
                return compare;
            }
        }

        return 0;
    }

    public override string ToString()
    {
        // The output omits build metadata, so it does not always round-trip to the parsed input.
        return $"{Major}.{Minor}.{Patch}" + (IsPrerelease ? "-" + PreRelease : "");
    }
}

public static class ServerPostUpdatePolicies
{
    public const string RestorePrevious = "restore-previous";
    public const string AlwaysStart = "always-start";
    public const string LeaveStopped = "leave-stopped";

    /// <summary>
    /// The match ignores case, and null or any unrecognized value falls back to RestorePrevious.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.Equals(value, AlwaysStart, StringComparison.OrdinalIgnoreCase))
        {
            return AlwaysStart;
        }

        if (string.Equals(value, LeaveStopped, StringComparison.OrdinalIgnoreCase))
        {
            return LeaveStopped;
        }

        return RestorePrevious;
    }
}
