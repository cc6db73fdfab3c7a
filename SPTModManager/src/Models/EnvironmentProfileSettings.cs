/*
 * Holds per-environment settings saved as snake_case JSON: install path, Fika headless profile
 * details, prefix lists and the server post-update policy. After loading, Normalize must be called
 * before the values are relied on, because JSON nulls can leave strings and lists null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed class EnvironmentProfileSettings
{
    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    [JsonPropertyName("install_path")]
    public string InstallPath { get; set; } = "";

    [JsonPropertyName("fika_headless_profile_file")]
    public string FikaHeadlessProfileFile { get; set; } = "";

    [JsonPropertyName("fika_headless_profile_id")]
    public string FikaHeadlessProfileId { get; set; } = "";

    [JsonPropertyName("fika_headless_verified")]
    public bool FikaHeadlessVerified { get; set; }

    [JsonPropertyName("custom_protected_prefixes")]
    public List<string> CustomProtectedPrefixes { get; set; } = [];

    [JsonPropertyName("db_include_prefixes")]
    public List<string> DbIncludePrefixes { get; set; } = [];

    [JsonPropertyName("db_exclude_prefixes")]
    public List<string> DbExcludePrefixes { get; set; } = [];

    [JsonPropertyName("server_post_update_policy")]
    public string ServerPostUpdatePolicy { get; set; } = ServerPostUpdatePolicies.RestorePrevious;

    /// <summary>
    /// Repairs a loaded instance in place, so it is safe to call more than once.
    /// </summary>
    public void Normalize()
    {
        // Resolves the path against the current directory and drops trailing separators, so
        // "C:\SPT\" and " C:\SPT " both become "C:\SPT".
        InstallPath = NormalizePathOrEmpty(InstallPath);
        if (InstallPath.Length == 0)
        {
            // A profile with no install path cannot count as configured, whatever the stored flag
            // says.
            Configured = false;
        }

        // An explicit JSON null overrides the field initializers, so these restore empty values.
        FikaHeadlessProfileFile ??= "";
        FikaHeadlessProfileId ??= "";
        CustomProtectedPrefixes ??= [];
        DbIncludePrefixes ??= [];
        DbExcludePrefixes ??= [];
        // Whatever value was loaded is passed through the policy helper.
        ServerPostUpdatePolicy = ServerPostUpdatePolicies.Normalize(ServerPostUpdatePolicy);
    }

    private static string NormalizePathOrEmpty(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        try
        {
            return Path.GetFullPath(path.Trim()).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Path.GetFullPath throws on invalid paths, so malformed input is kept trimmed but
            // unresolved instead of failing the whole load.
            return path.Trim();
        }
    }
}
