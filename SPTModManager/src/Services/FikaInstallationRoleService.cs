using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Holds the role of the active installation. Server mode needs a saved headless profile identity
/// whose profile file still exists and the complete Fika headless chain of SptInstallationValidator.
/// </summary>
public static class FikaInstallationRoleService
{
    /// <summary>
    /// volatile so a Detect on one thread is seen by readers on others. The start value is a plain
    /// client with no Fika found.
    /// </summary>
    private static volatile FikaRoleDetection _current = new(FikaInstallationRole.Client, false, false, "", "", "");

    public static FikaRoleDetection Current => _current;
    public static bool IsServerMode => Current.Role == FikaInstallationRole.HeadlessVerified;

    public static bool HasAnyHeadlessIndicator(string root) => SptInstallationValidator.Validate(root).HasAnyHeadlessIndicator;

    public static FikaRoleDetection Detect(EnvironmentProfileSettings profile)
    {
        var validation = SptInstallationValidator.Validate(profile.InstallPath);
        // The verified flag alone is not enough: the saved profile file must also still exist.
        var verified = profile.FikaHeadlessVerified && File.Exists(profile.FikaHeadlessProfileFile);
        // The order matters. No headless part gives Client, and an incomplete chain gives a
        // configuration error even when verified. Only a complete chain plus a verified profile
        // gives HeadlessVerified.
        var (role, message) = !validation.HasAnyHeadlessIndicator
            ? (FikaInstallationRole.Client, "No Fika headless components were found; this installation is a Fika client.")
            : !validation.HasCompleteHeadlessFingerprint
                ? (FikaInstallationRole.HeadlessConfigurationError, "Fika headless components were found, but the Fika headless chain is incomplete:\n" + string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p)))
                : verified
                    ? (FikaInstallationRole.HeadlessVerified, "Fika headless server verified with profile " + profile.FikaHeadlessProfileId + ".")
                    : (FikaInstallationRole.HeadlessUnverified, "A complete Fika headless installation was found. Verify its headless profile to enable server mode.");
        return _current = new(role, validation.HasFikaCore, validation.HasAnyHeadlessIndicator,
            profile.FikaHeadlessProfileFile, profile.FikaHeadlessProfileId, message);
    }

    /// <summary>
    /// Clears the saved identity and re-detects, so the role can be at most HeadlessUnverified.
    /// </summary>
    public static void Reset(EnvironmentProfileSettings profile)
    {
        profile.FikaHeadlessProfileFile = "";
        profile.FikaHeadlessProfileId = "";
        profile.FikaHeadlessVerified = false;
        Detect(profile);
    }

    /// <summary>Records the identity only for a headless profile; the caller saves the settings.</summary>
    public static bool RegisterProfile(EnvironmentProfileSettings profile, string id, out string failure)
    {
        // The file is <install>/SPT/user/profiles/<id>.json, under this profile's own install
        // path.
        var file = Path.Combine(Profiles(Path.Combine(profile.InstallPath, "SPT")), id + ".json");
        // A missing or unreadable file, or one without a username, gives null and is refused like
        // a non-headless name.
        if (ProfileName(file)?.Contains("headless", StringComparison.OrdinalIgnoreCase) != true)
        {
            failure = "The selected profile is not a Fika headless profile: " + id;
            return false;
        }

        profile.FikaHeadlessProfileFile = file;
        profile.FikaHeadlessProfileId = id;
        profile.FikaHeadlessVerified = true;
        // The identity stays saved even when false is returned. failure then holds Detect's
        // reason, for example an incomplete headless chain.
        failure = Detect(profile).Message;
        return IsServerMode;
    }

    /// <summary>Ids (file names) of the active install's profiles whose username contains "headless".</summary>
    public static IReadOnlyList<string> EnumerateHeadlessProfiles()
    {
        var folder = Profiles(AppPaths.SptRoot);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json")
                .Where(f => ProfileName(f)?.Contains("headless", StringComparison.OrdinalIgnoreCase) == true)
                .Select(f => Path.GetFileNameWithoutExtension(f)).ToList()
            : [];
    }

    /// <summary>
    /// A name that cannot be read shows as "?", for example "? (x)" for id x.
    /// </summary>
    public static string DescribeProfile(string id) => $"{ProfileName(Path.Combine(Profiles(AppPaths.SptRoot), id + ".json")) ?? "?"} ({id})";

    private static string Profiles(string sptRoot) => Path.Combine(sptRoot, "user", "profiles");

    private static string? ProfileName(string file)
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            // Bad JSON, a missing property or any IO error yields null.
            return json.RootElement.GetProperty("info").GetProperty("username").GetString();
        }
        catch
        {
            return null;
        }
    }
}
