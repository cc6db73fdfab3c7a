/*
 * Keeps two installation slots, Main and RaidSeason, in the shared settings object and decides
 * which one is active. Configuring a slot runs the folder through the validator and refuses a root
 * already held by the other slot. It then stores the validator's root in the slot profile, writes
 * a JSON marker file into that folder and saves settings. IsConfigured and TryConfigure read the
 * marker, so a folder claimed for one slot is refused for the other. Activation pushes the slot's
 * root, id and database root into AppPaths. Initialize is meant to run first, since it migrates
 * legacy top-level settings into Main before choosing a slot.
 */
using System.Text.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Owns the two complete game installations managed by EVRIVO: the stable SPT FIKA environment
/// and the separately validated Raid Season environment.
/// </summary>
public sealed class EnvironmentService
{
    public const string MainId = "main";
    public const string RaidSeasonId = "raid-season";
    public const string MainDatabaseRoot = "https://files.example/downloads/FikaSPT4_DB/";
    public const string RaidSeasonDatabaseRoot = "https://files.example/downloads/FikaRS_DB/";
    /// <summary>
    /// Name of the per-folder JSON marker, which sits directly in the installation root and is
    /// written, read and deleted by the private helpers below.
    /// </summary>
    public const string MarkerFileName = ".evrivo-environment.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly SettingsService _settings;

    public EnvironmentService(SettingsService settings) => _settings = settings;

    /// <summary>
    /// Derived on every read from the stored string, so an unknown or missing value reads as Main.
    /// </summary>
    public EvrivoEnvironmentKind ActiveKind => Parse(_settings.Settings.ActiveEnvironment);
    public string ActiveId => Id(ActiveKind);
    public string ActiveDisplayName => DisplayName(ActiveKind);
    public EnvironmentProfileSettings ActiveProfile => Profile(ActiveKind);
    public string ActiveDatabaseRoot => DatabaseRoot(ActiveKind);

    /// <summary>
    /// Returns the live profile object held in settings, not a copy, so changes made through it are
    /// persisted by the next Save.
    /// </summary>
    public EnvironmentProfileSettings Profile(EvrivoEnvironmentKind kind)
        => kind == EvrivoEnvironmentKind.Main ? _settings.Settings.MainEnvironment : _settings.Settings.RaidSeasonEnvironment;

    /// <summary>
    /// Runs the two migrations, then keeps the stored active slot if it still qualifies and
    /// otherwise falls back to Main, then RaidSeason.
    /// </summary>
    public void Initialize()
    {
        // Migrations run before anything is saved, so legacy values land in the Main profile and
        // are persisted by the Save at the end.
        MigrateLegacyFikaIdentityToMain();
        MigrateLegacyDbRulesToMain();
        var active = Parse(_settings.Settings.ActiveEnvironment);
        if (!IsConfigured(active))
        {
            if (IsConfigured(EvrivoEnvironmentKind.Main)) active = EvrivoEnvironmentKind.Main;
            else if (IsConfigured(EvrivoEnvironmentKind.RaidSeason)) active = EvrivoEnvironmentKind.RaidSeason;
        }
        // When neither slot qualifies, nothing is activated and AppPaths is left as it was, but
        // settings are still saved so the migrations persist.
        if (IsConfigured(active)) Activate(active, save: false);
        _settings.Save();
    }

    /// <summary>
    /// A slot counts as configured only if the flag is set, the folder still validates, it does not
    /// share a root with the other configured slot, and any EVRIVO marker in it names this slot or
    /// records a different root.
    /// </summary>
    public bool IsConfigured(EvrivoEnvironmentKind kind)
    {
        // Every check here reads the filesystem again, so callers such as ConfiguredCount repeat
        // the validation for each slot they test.
        var profile = Profile(kind);
        if (!profile.Configured || !SptInstallationValidator.IsValid(profile.InstallPath)) return false;

        // A profile is never recognized if the other managed environment points at the same
        // SPT root or the marker assigns the folder to the other environment.
        var other = Profile(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main);
        if (other.Configured && SptInstallationValidator.SamePath(profile.InstallPath, other.InstallPath)) return false;
        return MarkerAllows(kind, profile.InstallPath, out _);
    }

    public bool AnyConfigured => IsConfigured(EvrivoEnvironmentKind.Main) || IsConfigured(EvrivoEnvironmentKind.RaidSeason);
    public int ConfiguredCount => (IsConfigured(EvrivoEnvironmentKind.Main) ? 1 : 0) + (IsConfigured(EvrivoEnvironmentKind.RaidSeason) ? 1 : 0);

    /// <summary>
    /// Returns false with a user-facing message on any refusal. Settings and the marker are only
    /// changed after every check passes.
    /// </summary>
    public bool TryConfigure(EvrivoEnvironmentKind kind, string selectedPath, out string error)
    {
        // Cleared up front so success paths report no message even though the marker check below
        // also writes this parameter.
        error = "";
        var validation = SptInstallationValidator.Validate(selectedPath);
        if (!validation.IsValid)
        {
            error = "The selected folder is not a complete SPT installation.\n\n" +
                    string.Join("\n", validation.Problems.Select(p => "• " + p));
            return false;
        }

        // An incomplete Fika headless/server fingerprint is classified as neither server nor
        // client. A complete headless/server installation has its own explicit setup path.
        if (validation.HasIncompleteHeadlessFingerprint)
        {
            // A folder whose headless fingerprint is only partial is rejected here, while a
            // complete one passes on as a normal configuration. TryConfigureExplicitServerIdentity
            // is the dedicated route for a complete headless installation.
            error = "This folder contains an incomplete Fika headless/server runtime. EVRIVO will not classify it as a client.\n\n" +
                    string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p));
            return false;
        }

        var other = Profile(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main);
        // Compares against the validator's resolved RootPath rather than the raw selected path, so
        // two selections that resolve to the same root still collide.
        if (other.Configured && SptInstallationValidator.SamePath(validation.RootPath, other.InstallPath))
        {
            error = $"This SPT installation is already assigned to {DisplayName(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main)}. " +
                    "SPT FIKA and Raid Season must use different SPT folders so their mod sets cannot overwrite each other.";
            return false;
        }

        if (!MarkerAllows(kind, validation.RootPath, out error)) return false;

        var profile = Profile(kind);
        // The validator's root is stored, so later checks and the marker all refer to that
        // normalized root.
        profile.InstallPath = validation.RootPath;
        profile.Configured = true;
        // WriteMarker logs and swallows its own failures, so the slot is still configured and
        // saved even if the marker could not be written.
        WriteMarker(kind, validation.RootPath);
        // Configuring the RaidSeason slot in any of the three configure methods also turns its
        // enabled flag back on.
        if (kind == EvrivoEnvironmentKind.RaidSeason) _settings.Settings.RaidSeasonEnabled = true;
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Explicit user confirmation for a normal/client SPT folder. Headless indicators still
    /// block it to prevent a cross-classification.
    /// </summary>
    public bool TryConfigureExplicitClientIdentity(EvrivoEnvironmentKind kind, string selectedPath, out string error)
    {
        error = "";
        var validation = SptInstallationValidator.Validate(selectedPath);
        if (!validation.IsValid)
        {
            error = "The selected folder is not a complete SPT installation.\n\n" +
                    string.Join("\n", validation.Problems.Select(p => "• " + p));
            return false;
        }
        // Stricter than TryConfigure: any headless indicator, complete or partial, blocks this
        // path. The marker is not consulted here, and WriteMarker below rewrites it for the
        // requested slot.
        if (validation.HasAnyHeadlessIndicator)
        {
            error = "This folder contains Fika headless/server components and cannot be explicitly classified as a normal player installation.";
            return false;
        }

        var other = Profile(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main);
        if (other.Configured && SptInstallationValidator.SamePath(validation.RootPath, other.InstallPath))
        {
            error = $"This SPT installation is already assigned to {DisplayName(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main)}. " +
                    "SPT FIKA and Raid Season must use different SPT folders.";
            return false;
        }
        var profile = Profile(kind);
        profile.InstallPath = validation.RootPath;
        profile.Configured = true;
        WriteMarker(kind, validation.RootPath);
        if (kind == EvrivoEnvironmentKind.RaidSeason) _settings.Settings.RaidSeasonEnabled = true;
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Explicit adoption of a complete Fika headless/server installation.
    /// </summary>
    public bool TryConfigureExplicitServerIdentity(EvrivoEnvironmentKind kind, string selectedPath, out string error)
    {
        error = "";
        var validation = SptInstallationValidator.Validate(selectedPath);
        if (!validation.IsValid)
        {
            error = "The selected folder is not a complete SPT installation.\n\n" +
                    string.Join("\n", validation.Problems.Select(p => "• " + p));
            return false;
        }
        // This route accepts only a complete headless fingerprint. Like the client route, it skips
        // the marker check and overwrites the marker for this slot.
        if (!validation.HasCompleteHeadlessFingerprint)
        {
            // Falls back to a single generic line when the validator reported no specific headless
            // problems.
            var detail = validation.HeadlessProblems.Count > 0
                ? string.Join("\n", validation.HeadlessProblems.Select(p => "• " + p))
                : "• No canonical Fika headless/server runtime was detected.";
            error = "The selected folder is not a complete Fika headless/server installation.\n\n" + detail;
            return false;
        }

        var other = Profile(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main);
        if (other.Configured && SptInstallationValidator.SamePath(validation.RootPath, other.InstallPath))
        {
            error = $"This SPT installation is already assigned to {DisplayName(kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main)}. " +
                    "SPT FIKA and Raid Season must use different SPT folders.";
            return false;
        }

        var profile = Profile(kind);
        profile.InstallPath = validation.RootPath;
        profile.Configured = true;
        WriteMarker(kind, validation.RootPath);
        if (kind == EvrivoEnvironmentKind.RaidSeason) _settings.Settings.RaidSeasonEnabled = true;
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Moves a configured root from one slot to the other, carrying its profile settings with it,
    /// and makes the destination the active slot.
    /// </summary>
    public bool TryReassignConfiguredEnvironment(EvrivoEnvironmentKind sourceKind, EvrivoEnvironmentKind destinationKind, out string error)
    {
        error = "";
        // Same source and destination is treated as a successful no-op.
        if (sourceKind == destinationKind) return true;
        var source = Profile(sourceKind);
        if (!source.Configured || !SptInstallationValidator.IsValid(source.InstallPath))
        {
            error = $"{DisplayName(sourceKind)} is not configured as a valid SPT installation.";
            return false;
        }
        var destination = Profile(destinationKind);
        // The destination may already hold the very same root, for example after a previous
        // partial move; only a different root blocks the move.
        if (destination.Configured && !SptInstallationValidator.SamePath(destination.InstallPath, source.InstallPath))
        {
            error = $"{DisplayName(destinationKind)} is already assigned to a different SPT installation.";
            return false;
        }

        // No new copy is created; the complete install root moves between the two
        // environment slots.
        var sourceProfile = CloneProfile(source);
        if (destinationKind == EvrivoEnvironmentKind.Main) _settings.Settings.MainEnvironment = sourceProfile;
        else
        {
            _settings.Settings.RaidSeasonEnvironment = sourceProfile;
            _settings.Settings.RaidSeasonEnabled = true;
        }
        if (sourceKind == EvrivoEnvironmentKind.Main) _settings.Settings.MainEnvironment = new();
        else
        {
            _settings.Settings.RaidSeasonEnvironment = new();
            // Emptying the RaidSeason slot also clears its enabled flag, mirroring the flag being
            // set when that slot receives a root.
            _settings.Settings.RaidSeasonEnabled = false;
        }
        // The marker is rewritten to name the destination slot, so the folder is no longer refused
        // when assigned to it.
        WriteMarker(destinationKind, sourceProfile.InstallPath);
        _settings.Settings.ActiveEnvironment = Id(destinationKind);
        // AppPaths is updated directly instead of through Activate, so no IsConfigured check is
        // made on the destination here.
        AppPaths.SetActiveEnvironment(sourceProfile.InstallPath, Id(destinationKind), DatabaseRoot(destinationKind));
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Only clears the enabled flag; the RaidSeason profile and its marker stay in place. If Main
    /// does not qualify, RaidSeason remains the active slot.
    /// </summary>
    public void DisableRaidSeason()
    {
        _settings.Settings.RaidSeasonEnabled = false;
        if (ActiveKind == EvrivoEnvironmentKind.RaidSeason && IsConfigured(EvrivoEnvironmentKind.Main)) Activate(EvrivoEnvironmentKind.Main, save: false);
        _settings.Save();
    }

    /// <summary>
    /// Explicit disconnect. Releases the selected SPT environment and its EVRIVO marker,
    /// but deliberately does not remove any installed mods.
    /// </summary>
    public bool DisconnectClientEnvironment(EvrivoEnvironmentKind kind, out string error)
    {
        // Always returns true with no error; the out parameter keeps the signature in line with
        // the other slot-changing methods.
        error = "";
        var profile = Profile(kind);
        if (!profile.Configured)
        {
            return true;
        }

        // The root is captured before the profile is replaced, because the marker removal below
        // still needs it.
        var root = profile.InstallPath;
        if (kind == EvrivoEnvironmentKind.Main)
        {
            _settings.Settings.MainEnvironment = new();
        }
        else
        {
            _settings.Settings.RaidSeasonEnvironment = new();
        }
        // Deletes the marker only if it names this slot and this root. Files in the folder,
        // including installed mods, are not touched.
        RemoveMarkerIfOwned(kind, root);

        var other = kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main;
        if (IsConfigured(other))
        {
            var otherProfile = Profile(other);
            _settings.Settings.ActiveEnvironment = Id(other);
            AppPaths.SetActiveEnvironment(otherProfile.InstallPath, Id(other), DatabaseRoot(other));
        }
        else
        {
            // The active id points at the other slot even when that slot does not qualify, and
            // AppPaths is cleared so no installation is active.
            _settings.Settings.ActiveEnvironment = Id(other);
            AppPaths.ClearActiveEnvironment();
        }
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Releases one slot while requiring the other to remain usable, so at least one managed slot
    /// always stays. The released folder's marker is left in place.
    /// </summary>
    public bool StopManagingServerEnvironment(EvrivoEnvironmentKind kind, out string error)
    {
        error = "";
        var other = kind == EvrivoEnvironmentKind.Main ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main;
        if (!IsConfigured(other))
        {
            error = "A server EVRIVO must manage SPT FIKA, Raid Season, or both. The last managed server environment cannot be removed.";
            return false;
        }
        if (kind == EvrivoEnvironmentKind.Main) _settings.Settings.MainEnvironment = new();
        else
        {
            _settings.Settings.RaidSeasonEnvironment = new();
            _settings.Settings.RaidSeasonEnabled = false;
        }
        // Activate re-checks the remaining slot, and it qualified just above, so the active slot
        // moves before the single Save.
        if (ActiveKind == kind) Activate(other, save: false);
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Returns false and leaves settings and AppPaths unchanged when the slot does not qualify.
    /// Passing save false lets callers batch this with their own Save.
    /// </summary>
    public bool Activate(EvrivoEnvironmentKind kind, bool save = true)
    {
        if (!IsConfigured(kind)) return false;
        var profile = Profile(kind);
        _settings.Settings.ActiveEnvironment = Id(kind);
        AppPaths.SetActiveEnvironment(profile.InstallPath, Id(kind), DatabaseRoot(kind));
        if (save) _settings.Save();
        return true;
    }

    /// <summary>
    /// Each of these helpers treats any kind other than Main as RaidSeason.
    /// </summary>
    public static string Id(EvrivoEnvironmentKind kind) => kind == EvrivoEnvironmentKind.Main ? MainId : RaidSeasonId;
    public static string DisplayName(EvrivoEnvironmentKind kind) => kind == EvrivoEnvironmentKind.Main ? "SPT FIKA" : "Raid Season";
    public static string DatabaseRoot(EvrivoEnvironmentKind kind) => kind == EvrivoEnvironmentKind.Main ? MainDatabaseRoot : RaidSeasonDatabaseRoot;
    /// <summary>
    /// Case-insensitive match on the RaidSeason id; null or any other text yields Main. For
    /// example, RAID-SEASON parses to RaidSeason.
    /// </summary>
    public static EvrivoEnvironmentKind Parse(string? value)
        => string.Equals(value, RaidSeasonId, StringComparison.OrdinalIgnoreCase) ? EvrivoEnvironmentKind.RaidSeason : EvrivoEnvironmentKind.Main;

    /// <summary>
    /// Copies the headless profile file, id and verified flag from the top-level settings into the
    /// Main profile once. The first guard makes later runs no-ops, and the legacy values are left
    /// in place.
    /// </summary>
    private void MigrateLegacyFikaIdentityToMain()
    {
        var main = _settings.Settings.MainEnvironment;
        if (main.FikaHeadlessVerified || !string.IsNullOrWhiteSpace(main.FikaHeadlessProfileFile)) return;
        // Nothing to migrate when the legacy settings hold neither a verified flag nor a profile
        // file.
        if (!_settings.Settings.FikaHeadlessVerified && string.IsNullOrWhiteSpace(_settings.Settings.FikaHeadlessProfileFile)) return;
        main.FikaHeadlessProfileFile = _settings.Settings.FikaHeadlessProfileFile;
        main.FikaHeadlessProfileId = _settings.Settings.FikaHeadlessProfileId;
        main.FikaHeadlessVerified = _settings.Settings.FikaHeadlessVerified;
    }

    private void MigrateLegacyDbRulesToMain()
    {
        var main = _settings.Settings.MainEnvironment;
        // Each list is migrated separately and only into an empty Main list, with a copy made by
        // ToList. For example, an empty Main include list with legacy entries gets them copied,
        // while a non-empty Main exclude list is kept as is.
        if (main.CustomProtectedPrefixes.Count == 0 && _settings.Settings.CustomProtectedPrefixes.Count > 0)
            main.CustomProtectedPrefixes = _settings.Settings.CustomProtectedPrefixes.ToList();
        if (main.DbIncludePrefixes.Count == 0 && _settings.Settings.DbIncludePrefixes.Count > 0)
            main.DbIncludePrefixes = _settings.Settings.DbIncludePrefixes.ToList();
        if (main.DbExcludePrefixes.Count == 0 && _settings.Settings.DbExcludePrefixes.Count > 0)
            main.DbExcludePrefixes = _settings.Settings.DbExcludePrefixes.ToList();
    }

    /// <summary>
    /// Only a readable schema-1 marker written by EVRIVO can refuse. A missing, unreadable or foreign
    /// marker, one naming the requested slot, or one recording a different root (e.g. a folder
    /// copied elsewhere) allows the assignment.
    /// </summary>
    private bool MarkerAllows(EvrivoEnvironmentKind requestedKind, string root, out string error)
    {
        error = "";
        var markerPath = Path.Combine(root, MarkerFileName);
        if (!File.Exists(markerPath)) return true;
        try
        {
            var marker = JsonSerializer.Deserialize<EnvironmentMarker>(File.ReadAllText(markerPath), JsonOptions);
            // A marker with another schema or program id is treated as foreign and never blocks.
            if (marker == null || marker.Schema != 1 || !string.Equals(marker.ProgramId, AppIdentity.ProgramId, StringComparison.OrdinalIgnoreCase)) return true;
            var requested = Id(requestedKind);
            if (string.Equals(marker.EnvironmentId, requested, StringComparison.OrdinalIgnoreCase)) return true;
            // Example: a marker naming Main that records C:\Game, read from C:\Game while
            // RaidSeason is requested, refuses. The same marker found in a copied folder D:\Copy
            // allows, because the recorded root differs.
            if (!SptInstallationValidator.SamePath(marker.InstallPath, root)) return true;
            error = $"This SPT installation is marked as {DisplayName(Parse(marker.EnvironmentId))}. It cannot also be assigned to {DisplayName(requestedKind)} because the two environments would write conflicting mod sets into the same folder.";
            return false;
        }
        catch { return true; }
    }

    private static void RemoveMarkerIfOwned(EvrivoEnvironmentKind kind, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        try
        {
            // The root is normalized the same way WriteMarker stores it, so the recorded path can
            // be compared with it.
            var fullRoot = SptInstallationValidator.Normalize(root);
            var markerPath = Path.Combine(fullRoot, MarkerFileName);
            if (!File.Exists(markerPath)) return;
            var marker = JsonSerializer.Deserialize<EnvironmentMarker>(File.ReadAllText(markerPath), JsonOptions);
            if (marker == null
                || marker.Schema != 1
                || !string.Equals(marker.ProgramId, AppIdentity.ProgramId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(marker.EnvironmentId, Id(kind), StringComparison.OrdinalIgnoreCase)
                || !SptInstallationValidator.SamePath(marker.InstallPath, fullRoot))
            {
                return;
            }
            // Resets attributes such as the hidden flag set by WriteMarker before deleting. A
            // failure here is ignored so that the delete is still attempted.
            try { File.SetAttributes(markerPath, FileAttributes.Normal); } catch { }
            File.Delete(markerPath);
        }
        catch (Exception ex)
        {
            // Failures are logged rather than thrown, so a disconnect still completes when the
            // marker cannot be removed.
            AppLog.Write("Could not remove the released EVRIVO environment marker: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies each list with ToList so the new slot does not share list instances with the profile
    /// it came from.
    /// </summary>
    private static EnvironmentProfileSettings CloneProfile(EnvironmentProfileSettings source) => new()
    {
        Configured = source.Configured,
        InstallPath = source.InstallPath,
        FikaHeadlessProfileFile = source.FikaHeadlessProfileFile,
        FikaHeadlessProfileId = source.FikaHeadlessProfileId,
        FikaHeadlessVerified = source.FikaHeadlessVerified,
        CustomProtectedPrefixes = source.CustomProtectedPrefixes.ToList(),
        DbIncludePrefixes = source.DbIncludePrefixes.ToList(),
        DbExcludePrefixes = source.DbExcludePrefixes.ToList(),
        ServerPostUpdatePolicy = source.ServerPostUpdatePolicy
    };

    private static void WriteMarker(EvrivoEnvironmentKind kind, string root)
    {
        try
        {
            var path = Path.Combine(root, MarkerFileName);
            EnvironmentMarker marker;
            // An existing marker is reused so its InstallId survives rewrites. A missing, empty or
            // unparsable one is replaced by a fresh marker.
            try { marker = File.Exists(path) ? JsonSerializer.Deserialize<EnvironmentMarker>(File.ReadAllText(path), JsonOptions) ?? new EnvironmentMarker() : new EnvironmentMarker(); }
            catch { marker = new EnvironmentMarker(); }
            marker.Schema = 1;
            marker.ProgramId = AppIdentity.ProgramId;
            marker.EnvironmentId = Id(kind);
            marker.InstallPath = SptInstallationValidator.Normalize(root);
            marker.WrittenAtUtc = DateTimeOffset.UtcNow;
            // The install id is generated only once per marker and then kept on every later write.
            if (string.IsNullOrWhiteSpace(marker.InstallId)) marker.InstallId = Guid.NewGuid().ToString("D");
            // The JSON is written to a sibling temp file and then moved over the marker, so the
            // marker is replaced in one step rather than rewritten in place.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(marker, JsonOptions));
            File.Move(temp, path, overwrite: true);
            // Hiding the file is best-effort; a failure leaves the marker visible but valid.
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        }
        catch (Exception ex) { AppLog.Write("Could not write EVRIVO environment marker: " + ex.Message); }
    }
}
