/*
 * Decides whether a folder is a usable SPT root by checking a fixed set of game, BepInEx and SPT
 * files and folders beneath it. Validate normalizes the path, turns each missing required item
 * into a problem, and reports the root valid only when there are no problems. It also probes the
 * Fika headless files separately. Those checks only produce warnings, and never affect validity.
 * IsValid and IsCompleteHeadless each run a fresh Validate and so rescan the disk, while SamePath
 * compares two folders using the same Normalize rules.
 */
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Determines whether a folder is an SPT root that this manager can safely modify.
/// </summary>
public static class SptInstallationValidator
{
    public static SptInstallationValidation Validate(string rootPath)
    {
        // Normalize returns an empty string for blank or unresolvable input, so a bad path fails
        // the Length check below instead of throwing.
        var root = Normalize(rootPath);
        var problems = new List<string>();
        var warnings = new List<string>();

        if (root.Length == 0 || !Directory.Exists(root))
        {
            problems.Add("The selected folder does not exist.");
            // Early exit: every flag is false, there are no warnings, and none of the file probes
            // run.
            return Empty(root, problems);
        }

        var hasEscapeExe = File.Exists(Path.Combine(root, "EscapeFromTarkov.exe"));
        var hasEftData = Directory.Exists(Path.Combine(root, "EscapeFromTarkov_Data"));
        var hasUnity = File.Exists(Path.Combine(root, "UnityPlayer.dll"));
        var hasWinHttp = File.Exists(Path.Combine(root, "winhttp.dll"));
        var hasBepInEx = Directory.Exists(Path.Combine(root, "BepInEx"));
        var hasBepInExCore = File.Exists(Path.Combine(root, "BepInEx", "core", "BepInEx.dll"));
        var hasPrepatch = File.Exists(Path.Combine(root, "BepInEx", "patchers", "spt-prepatch.dll"));
        var hasSptCore = File.Exists(Path.Combine(root, "BepInEx", "plugins", "spt", "spt-core.dll"));
        var hasLauncher = File.Exists(Path.Combine(root, "SPT", "SPT.Launcher.exe"));
        var hasServer = File.Exists(Path.Combine(root, "SPT", "SPT.Server.exe"));
        var hasCommon = File.Exists(Path.Combine(root, "SPT", "SPTarkov.Common.dll"));
        var hasData = Directory.Exists(Path.Combine(root, "SPT", "SPT_Data"));

        if (!hasEscapeExe) problems.Add("EscapeFromTarkov.exe is missing from the selected root.");
        if (!hasEftData) problems.Add("EscapeFromTarkov_Data is missing from the selected root.");
        if (!hasUnity) problems.Add("UnityPlayer.dll is missing from the selected root.");
        if (!hasWinHttp) problems.Add("winhttp.dll is missing from the selected root.");
        if (!hasBepInEx) problems.Add("The BepInEx folder is missing from the selected root.");
        if (!hasBepInExCore) problems.Add("BepInEx\\core\\BepInEx.dll is missing.");
        if (!hasPrepatch) problems.Add("BepInEx\\patchers\\spt-prepatch.dll is missing.");
        if (!hasSptCore) problems.Add("BepInEx\\plugins\\spt\\spt-core.dll is missing.");
        if (!hasLauncher) problems.Add("SPT\\SPT.Launcher.exe is missing.");
        if (!hasServer) problems.Add("SPT\\SPT.Server.exe is missing.");
        if (!hasCommon) problems.Add("SPT\\SPTarkov.Common.dll is missing.");
        if (!hasData) problems.Add("SPT\\SPT_Data is missing.");

        // Fika checks feed only the warnings list, never problems, so a broken Fika setup still
        // leaves IsValid true.
        var hasFikaCore = File.Exists(Path.Combine(root, "BepInEx", "plugins", "Fika", "Fika.Core.dll"));
        var hasFikaHeadless = File.Exists(Path.Combine(root, "BepInEx", "plugins", "Fika", "Fika.Headless.dll"));
        var hasHeadlessManager = File.Exists(Path.Combine(root, "FikaHeadlessManager.exe"));
        var hasHeadlessConfig = File.Exists(Path.Combine(root, "HeadlessConfig.json"));
        var fikaServerDir = Path.Combine(root, "SPT", "user", "mods", "fika-server");
        var hasFikaServerDll = File.Exists(Path.Combine(fikaServerDir, "FikaServer.dll"));
        var hasFikaSharedDll = File.Exists(Path.Combine(fikaServerDir, "FikaShared.dll"));
        var hasFikaConfig = File.Exists(Path.Combine(fikaServerDir, "assets", "configs", "fika.jsonc"));
        // Only Fika.Headless.dll marks a folder as a headless setup. For example, Fika.Core.dll
        // alone triggers no warnings at all.
        var hasAnyFikaHeadlessComponent = hasFikaHeadless;
        var hasCompleteHeadlessFingerprint = hasFikaCore && hasFikaHeadless && hasHeadlessManager && hasHeadlessConfig && hasFikaServerDll && hasFikaSharedDll && hasFikaConfig;

        // Warnings appear only when the headless DLL exists but at least one of the seven
        // fingerprint pieces is absent. Each absent piece is then listed.
        if (hasAnyFikaHeadlessComponent && !hasCompleteHeadlessFingerprint)
        {
            if (!hasFikaCore) warnings.Add("BepInEx\\plugins\\Fika\\Fika.Core.dll is missing.");
            if (!hasFikaHeadless) warnings.Add("BepInEx\\plugins\\Fika\\Fika.Headless.dll is missing.");
            if (!hasHeadlessManager) warnings.Add("FikaHeadlessManager.exe is missing from the SPT root.");
            if (!hasHeadlessConfig) warnings.Add("HeadlessConfig.json is missing from the SPT root.");
            if (!hasFikaServerDll) warnings.Add("SPT\\user\\mods\\fika-server\\FikaServer.dll is missing.");
            if (!hasFikaSharedDll) warnings.Add("SPT\\user\\mods\\fika-server\\FikaShared.dll is missing.");
            if (!hasFikaConfig) warnings.Add("SPT\\user\\mods\\fika-server\\assets\\configs\\fika.jsonc is missing.");
        }

        // Validity is simply an empty problems list. For example, a root missing only winhttp.dll
        // gets IsValid false, while every other flag keeps its real value.
        return new SptInstallationValidation(
            root,
            problems.Count == 0,
            hasEscapeExe,
            hasEftData,
            hasUnity,
            hasWinHttp,
            hasBepInEx,
            hasBepInExCore,
            hasPrepatch,
            hasSptCore,
            hasLauncher,
            hasServer,
            hasCommon,
            hasData,
            hasFikaCore,
            hasFikaHeadless,
            hasHeadlessManager,
            hasHeadlessConfig,
            hasFikaServerDll,
            hasFikaSharedDll,
            hasFikaConfig,
            hasAnyFikaHeadlessComponent,
            hasCompleteHeadlessFingerprint,
            problems,
            warnings);
    }

    public static bool IsValid(string rootPath) => Validate(rootPath).IsValid;

    /// <summary>
    /// Requires both a valid base install and all seven Fika headless pieces.
    /// </summary>
    public static bool IsCompleteHeadless(string rootPath)
    {
        var result = Validate(rootPath);
        return result.IsValid && result.HasCompleteHeadlessFingerprint;
    }

    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            // Trimming trailing separators makes "C:\SPT\" and "C:\SPT" normalize identically.
            // GetFullPath also resolves a relative path against the current working directory.
            return Path.GetFullPath(path.Trim()).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Any exception from path resolution, such as invalid characters, is treated the same
            // as empty input.
            return "";
        }
    }

    public static bool SamePath(string? left, string? right)
    {
        var a = Normalize(left);
        var b = Normalize(right);
        // Two empty or invalid paths never count as equal. Otherwise the comparison is ordinal and
        // ignores case.
        return a.Length > 0 && b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Arguments are positional and must line up with the constructor call in Validate. That means
    /// root, then 22 false values (IsValid plus 21 presence flags), then problems and an empty
    /// warnings list.
    /// </summary>
    private static SptInstallationValidation Empty(string root, IReadOnlyList<string> problems) =>
        new(root, false, false, false, false, false, false, false, false, false, false, false, false, false,
            false, false, false, false, false, false, false, false, false, problems, Array.Empty<string>());
}
