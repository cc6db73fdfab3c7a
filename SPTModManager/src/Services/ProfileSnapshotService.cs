using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Reads what the Profile Bridge plugin writes to &lt;root&gt;/.evrivo/profile-bridge.
/// </summary>
public static class ProfileSnapshotService
{
    /// <summary>
    /// Never throws. A missing file, bad JSON or an envelope without a profile gives false and a
    /// message, and both paths are always filled.
    /// </summary>
    public static ProfileSnapshotReadResult Read(string installRoot)
    {
        var folder = Path.Combine(installRoot, ".evrivo", "profile-bridge");
        var snapshotPath = Path.Combine(folder, "profile-snapshot.json");
        // The portrait path is returned whether or not that file exists.
        var portraitPath = Path.Combine(folder, "pmc-portrait.png");
        try
        {
            if (!File.Exists(snapshotPath))
                return new(false, null, snapshotPath, portraitPath, "No profile snapshot has been written yet.");
            var snapshot = JsonSerializer.Deserialize<ProfileSnapshotEnvelope>(File.ReadAllText(snapshotPath));
            return snapshot?.Profile is null
                ? new(false, snapshot, snapshotPath, portraitPath, "The profile snapshot holds no profile.")
                : new(true, snapshot, snapshotPath, portraitPath, "");
        }
        catch (Exception ex)
        {
            return new(false, null, snapshotPath, portraitPath, "The profile snapshot could not be read: " + ex.Message);
        }
    }
}
