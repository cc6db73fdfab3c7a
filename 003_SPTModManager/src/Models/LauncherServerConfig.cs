namespace SPTModManager.Models;

/// <summary>
/// The "Server" section of the SPT launcher's config.json (PascalCase keys).
/// </summary>
public sealed class LauncherServerConfig
{
    public string Name { get; set; } = "SPT";

    public string Url { get; set; } = "https://127.0.0.1:6969";

    public LauncherAutoLogin? AutoLoginCreds { get; set; }
}
