/*
 * Holds the shared settings that are read from and written to JSON under snake_case key names,
 * with any key that matches no property kept in Extra so it is written back out. Normalize is
 * meant to run after loading: it forces string options into their allowed values, replaces null
 * lists and profiles, and puts floors on sizes. It also moves the legacy launch flags into
 * ClientPostUpdateAction. CurrentEnvironment then picks one of the two environment profiles from
 * ActiveEnvironment.
 */
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

/// <summary>
/// Shared settings; unknown keys are preserved through Extra.
/// </summary>
public sealed class EvrivoSettings
{
    [JsonPropertyName("theme")] public string Theme { get; set; } = "dark";
    [JsonPropertyName("window_geometry")] public string? WindowGeometry { get; set; }
    [JsonPropertyName("progress_color")] public string ProgressColor { get; set; } = "#62b0ff";
    [JsonPropertyName("auto_check_on_launch")] public bool AutoCheckOnLaunch { get; set; } = true;
    [JsonPropertyName("start_with_windows")] public bool StartWithWindows { get; set; }
    [JsonPropertyName("auto_start_mod_update")] public bool AutoStartModUpdate { get; set; }
    [JsonPropertyName("update_both_client_environments")] public bool UpdateBothClientEnvironments { get; set; }
    [JsonPropertyName("evrivo_update_channel")] public string UpdateChannel { get; set; } = "Stable";
    [JsonPropertyName("client_post_update_action")] public string ClientPostUpdateAction { get; set; } = "";
    [JsonPropertyName("minimize_to_tray_on_close")] public bool MinimizeToTrayOnClose { get; set; } = true;
    /// <summary>
    /// Because nulls are skipped when writing, an unset value leaves the key out of the JSON
    /// altogether, so "never chosen" stays distinct from false.
    /// </summary>
    [JsonPropertyName("minimize_evrivo_when_game_starts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? MinimizeEvrivoWhenGameStarts { get; set; }
    [JsonPropertyName("mod_file_watcher_enabled")] public bool ModFileWatcherEnabled { get; set; } = true;
    [JsonPropertyName("custom_protected_prefixes")] public List<string> CustomProtectedPrefixes { get; set; } = new();
    [JsonPropertyName("db_include_prefixes")] public List<string> DbIncludePrefixes { get; set; } = new();
    [JsonPropertyName("db_exclude_prefixes")] public List<string> DbExcludePrefixes { get; set; } = new();
    [JsonPropertyName("db_pane_sash")] public int DbPaneSash { get; set; } = 650;
    [JsonPropertyName("last_seen_version")] public string LastSeenVersion { get; set; } = "";
    [JsonPropertyName("evrivo_environment_schema")] public int EnvironmentSchema { get; set; } = 1;
    [JsonPropertyName("evrivo_manager_mode")] public string ManagerMode { get; set; } = "auto";
    [JsonPropertyName("evrivo_active_environment")] public string ActiveEnvironment { get; set; } = "main";
    [JsonPropertyName("evrivo_server_additional_environment_prompted")] public bool ServerAdditionalEnvironmentPrompted { get; set; }
    [JsonPropertyName("evrivo_main_environment")] public EnvironmentProfileSettings MainEnvironment { get; set; } = new();
    [JsonPropertyName("evrivo_raid_season_environment")] public EnvironmentProfileSettings RaidSeasonEnvironment { get; set; } = new();
    [JsonPropertyName("evrivo_raid_season_enabled")] public bool? RaidSeasonEnabled { get; set; }
    [JsonPropertyName("evrivo_window_x")] public int WindowX { get; set; } = 100;
    [JsonPropertyName("evrivo_window_y")] public int WindowY { get; set; } = 100;
    [JsonPropertyName("evrivo_window_width")] public double WindowWidth { get; set; } = 1500;
    [JsonPropertyName("evrivo_window_height")] public double WindowHeight { get; set; } = 850;
    [JsonPropertyName("evrivo_window_maximized")] public bool WindowMaximized { get; set; }
    [JsonPropertyName("evrivo_window_placement_saved")] public bool WindowPlacementSaved { get; set; }
    [JsonPropertyName("evrivo_last_acknowledged_release_notes_version")] public string LastAcknowledgedReleaseNotesVersion { get; set; } = "";
    [JsonPropertyName("evrivo_fika_headless_profile_file")] public string FikaHeadlessProfileFile { get; set; } = "";
    [JsonPropertyName("evrivo_fika_headless_profile_id")] public string FikaHeadlessProfileId { get; set; } = "";
    [JsonPropertyName("evrivo_fika_headless_verified")] public bool FikaHeadlessVerified { get; set; }
    /// <summary>
    /// Receives every JSON key with no matching property, such as the legacy launch flags.
    /// Serialization writes these keys back, and ReadLegacyBool reads from this dictionary.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>
    /// Not serialized. The comparison ignores case, so it also works before Normalize runs, and any
    /// value other than "raid-season" falls back to the main profile.
    /// </summary>
    [JsonIgnore]
    public EnvironmentProfileSettings CurrentEnvironment => string.Equals(ActiveEnvironment, "raid-season", StringComparison.OrdinalIgnoreCase)
        ? RaidSeasonEnvironment
        : MainEnvironment;

    /// <summary>
    /// Each string option is coerced into its allowed set, for example UpdateChannel "beta" becomes
    /// "Beta" and "nightly" becomes "Stable", so later code can compare these values exactly.
    /// </summary>
    public void Normalize()
    {
        Theme = string.Equals(Theme, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
        ProgressColor = string.IsNullOrWhiteSpace(ProgressColor) ? "#62b0ff" : ProgressColor;
        UpdateChannel = string.Equals(UpdateChannel, "Beta", StringComparison.OrdinalIgnoreCase) ? "Beta" : "Stable";
        // A JSON null overwrites the initializer, so the empty collections are put back here.
        CustomProtectedPrefixes ??= new();
        DbIncludePrefixes ??= new();
        DbExcludePrefixes ??= new();
        // The profiles are replaced before their own Normalize calls, which would otherwise throw
        // on null.
        MainEnvironment ??= new();
        RaidSeasonEnvironment ??= new();
        MainEnvironment.Normalize();
        RaidSeasonEnvironment.Normalize();
        ActiveEnvironment = string.Equals(ActiveEnvironment, "raid-season", StringComparison.OrdinalIgnoreCase) ? "raid-season" : "main";
        ManagerMode = string.Equals(ManagerMode, "server", StringComparison.OrdinalIgnoreCase) ? "server"
            : string.Equals(ManagerMode, "client", StringComparison.OrdinalIgnoreCase) ? "client" : "auto";
        if (EnvironmentSchema <= 0) EnvironmentSchema = 1;
        // A null action becomes "", which fails the check below. A value such as " Game " becomes
        // "game" and is kept.
        var action = (ClientPostUpdateAction ?? string.Empty).Trim().ToLowerInvariant();
        if (action is not ("none" or "launcher" or "game"))
        {
            // Only reached when the action is missing or unknown. If both legacy flags are true,
            // "launcher" wins. If neither is present, the result is "none".
            var launcher = ReadLegacyBool("auto_launch_spt_launcher");
            var game = ReadLegacyBool("auto_launch_game");
            action = launcher ? "launcher" : game ? "game" : "none";
        }
        ClientPostUpdateAction = action;
        // The legacy keys are dropped even when a valid action already existed, so they are never
        // written back out.
        Extra?.Remove("auto_launch_spt_launcher");
        Extra?.Remove("auto_launch_game");
        if (DbPaneSash <= 0) DbPaneSash = 650;
        // A width of 1000 is reset to the 1500 default, not raised to 1180, while 1180 itself is
        // kept.
        if (WindowWidth < 1180) WindowWidth = 1500;
        if (WindowHeight < 720) WindowHeight = 850;
    }

    /// <summary>
    /// Accepts JSON true or false, a whole number that fits in an int (non-zero means true), or a
    /// string that bool.TryParse understands, such as "True". Anything else, including 1.5 or a
    /// missing key, gives false.
    /// </summary>
    private bool ReadLegacyBool(string key)
    {
        if (Extra is null || !Extra.TryGetValue(key, out var value)) return false;
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
            System.Text.Json.JsonValueKind.String when bool.TryParse(value.GetString(), out var boolean) => boolean,
            _ => false,
        };
    }
}
