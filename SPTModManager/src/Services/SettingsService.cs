/*
 * Loads and saves the app's settings as JSON, sets the update channel for prerelease builds and
 * converts an older geometry string into window placement fields. Load fills Settings from disk,
 * and Save normalizes first and then writes through a temporary file.
 */
using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

public sealed class SettingsService
{
    public EvrivoSettings Settings { get; private set; } = new();
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public void Load()
    {
        AppPaths.Ensure();
        // The raw file is checked before deserializing because the deserialized object alone
        // cannot show whether the channel key was present.
        var explicitChannel = HasExplicitUpdateChannel();
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                Settings = JsonSerializer.Deserialize<EvrivoSettings>(File.ReadAllText(AppPaths.SettingsFile), _json) ?? new EvrivoSettings();
        }
        catch (Exception ex) { AppLog.Write("Could not read legacy MFUU settings.json: " + ex); Settings = new EvrivoSettings(); }

        // A saved channel is authoritative, including an explicit Stable choice
        // from a Beta build. Prerelease builds without a saved channel default to Beta.
        if (!explicitChannel && AppIdentity.IsPrerelease) Settings.UpdateChannel = "Beta";
        Settings.Normalize();
        TryImportLegacyGeometry();
    }

    public void Save()
    {
        try
        {
            Settings.Normalize();
            var tmp = AppPaths.SettingsFile + ".tmp";
            // Writing to ".tmp" and then moving it over the file leaves the previous settings
            // intact if the write fails.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Settings, _json)); File.Move(tmp, AppPaths.SettingsFile, true);
        }
        catch (Exception ex) { AppLog.Write("Settings save failed: " + ex); }
    }

    private static bool HasExplicitUpdateChannel()
    {
        // Matches the quoted key anywhere in the text, ignoring case. A read error counts as no
        // explicit channel.
        try { return File.Exists(AppPaths.SettingsFile) && File.ReadAllText(AppPaths.SettingsFile).Contains("\"evrivo_update_channel\"", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private void TryImportLegacyGeometry()
    {
        // Skips the import once placement is saved, so the old string is imported at most once.
        if (Settings.WindowPlacementSaved || string.IsNullOrWhiteSpace(Settings.WindowGeometry)) return;
        try
        {
            // Expects width x height followed by signed X and Y offsets. Example: 1280x800+100-20
            // gives width 1280, height 800, X 100 and Y -20.
            var match = System.Text.RegularExpressions.Regex.Match(Settings.WindowGeometry, @"^(\d+)x(\d+)([+-]\d+)([+-]\d+)$");
            if (!match.Success) return;
            Settings.WindowWidth = double.Parse(match.Groups[1].Value); Settings.WindowHeight = double.Parse(match.Groups[2].Value);
            Settings.WindowX = int.Parse(match.Groups[3].Value); Settings.WindowY = int.Parse(match.Groups[4].Value); Settings.WindowPlacementSaved = true;
        }
        catch { }
    }
}
