/*
 * Maps the SPT launcher's config.json with PascalCase keys and adds records for login results and
 * player XP metrics. Keys in the file that no property maps are kept, so writing the config back
 * does not lose settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SPTModManager.Services;

namespace SPTModManager.Models;

public sealed class LauncherConfig
{
    public int LauncherStartGameAction { get; set; }

    public bool MinimizeOnGameLaunch { get; set; }

    public bool IsDevMode { get; set; }

    /// <summary>
    /// Collects every JSON key that matches no property and writes it back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public bool FirstRun { get; set; } = true;

    public string DefaultLocale { get; set; } = "English";

    public bool UseAutoLogin { get; set; } = true;

    /// <summary>
    /// Each new instance reads the current install root at construction.
    /// </summary>
    public string GamePath { get; set; } = AppPaths.InstallRoot;

    public List<string> ExcludeFromCleanup { get; set; } = [];

    public LauncherServerConfig Server { get; set; } = new();
}

/// <summary>
/// The "Server" section of the SPT launcher's config.json (PascalCase keys).
/// </summary>
public sealed class LauncherServerConfig
{
    public string Name { get; set; } = "SPT";

    public string Url { get; set; } = "https://127.0.0.1:6969";

    /// <summary>
    /// Null when no auto-login credentials are stored.
    /// </summary>
    public LauncherAutoLogin? AutoLoginCreds { get; set; }
}

public sealed class LauncherAutoLogin
{
    public string Username { get; set; } = "";
}

public sealed record LauncherLoginResult(
    string AccountId,
    string Username,
    string Edition,
    Dictionary<string, object?>? Account,
    Dictionary<string, object?>? ProfileInfo);

public sealed class LauncherMetrics
{
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Side { get; set; } = "";
    public int Level { get; set; }
    public long CurrentExp { get; set; }
    public long PreviousExp { get; set; }
    public long NextExp { get; set; }
    /// <summary>
    /// Never negative: with NextExp 3000 and CurrentExp 3500 it gives 0.
    /// </summary>
    public long XpLeft => Math.Max(0, NextExp - CurrentExp);
    /// <summary>
    /// Fraction of the current level done: Previous 1000, Next 3000, Current 2000 gives 1000/2000 =
    /// 0.5. Max(1, …) avoids dividing by zero when both thresholds are equal, and the clamp keeps
    /// the result within 0..1.
    /// </summary>
    public double Progress => Math.Clamp(
        (CurrentExp - PreviousExp) /
        (double)Math.Max(1, NextExp - PreviousExp),
        0.0,
        1.0);
}
