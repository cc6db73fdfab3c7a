/*
 * Centralizes the application's file and folder locations. Three fields hold the active
 * environment (install root, environment id and database root). SetActiveEnvironment sets them and
 * ClearActiveEnvironment resets them to their defaults. Game paths, downloads and cache file names
 * are recomputed from these fields on every access, so they follow the environment as soon as it
 * changes. Settings and logs live under the roaming and local application data folders.
 */
using System.IO;

namespace SPTModManager.Services;

public static class AppPaths
{
    private static string _activeInstallRoot = "";
    private static string _activeEnvironmentId = EnvironmentService.MainId;
    private static string _activeDatabaseRoot = "https://files.modsync.example/downloads/FikaSPT4_DB/";

    public static string ExecutablePath
    {
        get
        {
            // When the process path is unavailable, falls back to the canonical file name in the
            // app base directory.
            var processPath = Environment.ProcessPath;
            return !string.IsNullOrWhiteSpace(processPath)
                ? Path.GetFullPath(processPath)
                : Path.Combine(AppContext.BaseDirectory, AppIdentity.CanonicalFileName);
        }
    }

    public static string BaseDirectory
    {
        get
        {
            var directory = Path.GetDirectoryName(ExecutablePath);
            // Trailing separators are trimmed so the result has one form whichever source it came
            // from.
            return (string.IsNullOrWhiteSpace(directory)
                ? AppContext.BaseDirectory
                : directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    public static string InstallRoot
        => !string.IsNullOrWhiteSpace(_activeInstallRoot) ? _activeInstallRoot : BaseDirectory;

    public static string ActiveEnvironmentId => _activeEnvironmentId;
    public static string ActiveDatabaseRoot => _activeDatabaseRoot;

    public static void SetActiveEnvironment(string installRoot, string environmentId, string databaseRoot)
    {
        _activeInstallRoot = SptInstallationValidator.Normalize(installRoot);
        _activeEnvironmentId = string.IsNullOrWhiteSpace(environmentId)
            ? EnvironmentService.MainId
            : environmentId;
        // All trailing slashes collapse into one, so "…/db//" and "…/db" both become "…/db/",
        // ready for relative paths to be appended.
        _activeDatabaseRoot = string.IsNullOrWhiteSpace(databaseRoot)
            ? "https://files.modsync.example/downloads/FikaSPT4_DB/"
            : databaseRoot.TrimEnd('/') + "/";
    }

    public static void ClearActiveEnvironment()
    {
        _activeInstallRoot = "";
        _activeEnvironmentId = EnvironmentService.MainId;
        _activeDatabaseRoot = "https://files.modsync.example/downloads/FikaSPT4_DB/";
    }

    public static string AppDataDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FIKA_Updater");
    public static string LocalAppDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SPT Mod Manager");
    public static string SettingsFile => Path.Combine(AppDataDirectory, "settings.json");
    public static string ChangelogFile => Path.Combine(AppDataDirectory, "Fika Server Mods changelog.txt");
    public static string UpdateLogFile => Path.Combine(AppDataDirectory, "EVRIVO_self_update.log");
    public static string PendingReleaseNotesFile => Path.Combine(AppDataDirectory, "evrivo_pending_release_notes.json");
    public static bool IsServerMode => FikaInstallationRoleService.IsServerMode;
    /// <summary>
    /// Cache names include the sanitized environment id and the server or client role, so each
    /// environment and role keeps its own file.
    /// </summary>
    public static string ModSyncCacheFile
        => Path.Combine(AppDataDirectory, $"mod_sync_cache_{SafeEnvironmentId}_{(IsServerMode ? "server" : "client")}.json");
    public static string ModWatcherStateFile
        => Path.Combine(AppDataDirectory, $"mod_sync_watcher_{SafeEnvironmentId}_{(IsServerMode ? "server" : "client")}.json");

    public static string SptRoot => Path.Combine(InstallRoot, "SPT");
    public static string SptServerExecutable => Path.Combine(SptRoot, "SPT.Server.exe");
    public static string FikaHeadlessManagerExecutable => Path.Combine(InstallRoot, "FikaHeadlessManager.exe");
    public static string GameExecutable => Path.Combine(InstallRoot, "EscapeFromTarkov.exe");
    public static string LauncherConfigFile => Path.Combine(SptRoot, "user", "launcher", "config.json");
    public static string DownloadsDirectory => Path.Combine(LocalAppDirectory, "Downloads", SafeEnvironmentId);
    public static string UpdaterDirectory => Path.Combine(LocalAppDirectory, "Updater");

    /// <summary>
    /// Replaces every character other than letters, digits, '-' and '_' with '_', so "My Env/2"
    /// becomes "My_Env_2" and can be used in file and folder names.
    /// </summary>
    private static string SafeEnvironmentId
        => new((_activeEnvironmentId ?? EnvironmentService.MainId)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());

    /// <summary>
    /// DownloadsDirectory depends on the active environment, so the downloads folder created here
    /// belongs to whichever environment is active when this is called.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(LocalAppDirectory);
        Directory.CreateDirectory(DownloadsDirectory);
        Directory.CreateDirectory(UpdaterDirectory);
    }
}
