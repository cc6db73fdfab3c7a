using System.Reflection;
using static SPTModManager.Services.EvrivoEnvironmentKind;

namespace EVRIVO.Tests;

/// <summary>
/// The two managed environments and what the manager does in their installs: profile cards, the profile bridge and
/// Fika.Core it provides, the settings copy; and the DB browser of server mode.
/// </summary>
public sealed class EnvironmentTests
{
    /// <summary>
    /// Relative to an install root; the same relative path is used for both the Main and the Raid
    /// Season installs.
    /// </summary>
    private static readonly string FikaCore = Path.Combine("BepInEx", "plugins", "Fika", "Fika.Core.dll");

    /// <summary>The program's start: settings loaded, environments initialized from them.</summary>
    private static (SettingsService, EnvironmentService) Start()
    {
        var settings = new SettingsService();
        settings.Load();
        // Settings must be loaded before this: Initialize takes the active environment from what
        // Load read.
        var environments = new EnvironmentService(settings);
        environments.Initialize();
        return (settings, environments);
    }

    /// <summary>Main at the install root and Raid Season beside it, both configured, Raid Season active.</summary>
    private static (SettingsService, EnvironmentService, string, string) Configured(TempInstall install)
    {
        var (settings, environments) = Start();
        var main = install.Spt(install.Root);
        var raid = install.Spt(Path.Combine(install.Temp, "raid"));
        Assert.True(environments.TryConfigure(Main, main, out _));
        Assert.True(environments.TryConfigure(RaidSeason, raid, out _));
        Assert.True(environments.Activate(RaidSeason));
        return (settings, environments, main, raid);
    }

    private static void AssertActive(string root, string id, string databaseRoot)
        => Assert.Equal((root, id, databaseRoot), (AppPaths.InstallRoot, AppPaths.ActiveEnvironmentId, AppPaths.ActiveDatabaseRoot));

    [Fact]
    public void EnvironmentsConfiguredActivatedAndReadBack()
    {
        using var install = new TempInstall();
        var (_, environments, main, raid) = Configured(install);
        // The same folder with a trailing slash is still refused, so paths are compared after
        // normalising. The message names Main as SPT FIKA.
        Assert.False(environments.TryConfigure(RaidSeason, main + "/", out var error));
        Assert.Contains("already assigned to SPT FIKA", error);
        AssertActive(raid, EnvironmentService.RaidSeasonId, EnvironmentService.RaidSeasonDatabaseRoot);

        // Clearing the process-wide active environment shows that the next Start restores Raid
        // Season from saved settings alone.
        AppPaths.ClearActiveEnvironment();
        var (settings, _) = Start();
        Assert.Equal((main, raid, true), (settings.Settings.MainEnvironment.InstallPath, settings.Settings.RaidSeasonEnvironment.InstallPath, settings.Settings.RaidSeasonEnabled));
        AssertActive(raid, EnvironmentService.RaidSeasonId, EnvironmentService.RaidSeasonDatabaseRoot);
    }

    [Fact]
    public void EnvironmentsReleasedByStopManagingDisconnectAndDisable()
    {
        using var install = new TempInstall();
        var (_, environments, main, raid) = Configured(install);

        // A server keeps its last environment; a stopped one keeps its marker, which refuses the folder to the other.
        Assert.True(environments.StopManagingServerEnvironment(Main, out _));
        Assert.False(environments.StopManagingServerEnvironment(RaidSeason, out var error));
        Assert.Contains("last managed", error);
        Assert.False(environments.TryConfigure(RaidSeason, main, out error));
        Assert.Contains("marked as SPT FIKA", error);
        // The marker names Main, so Main can take its own folder back even though the other
        // environment is refused it.
        Assert.True(environments.TryConfigure(Main, main, out _));

        // Disconnecting deletes Raid Season's marker and moves the active environment back to
        // Main.
        Assert.True(environments.DisconnectClientEnvironment(RaidSeason, out _));
        Assert.False(File.Exists(Path.Combine(raid, EnvironmentService.MarkerFileName)));
        AssertActive(main, EnvironmentService.MainId, EnvironmentService.MainDatabaseRoot);
        environments.DisableRaidSeason();

        var (settings, _) = Start();
        // After a restart, Raid Season is unconfigured and disabled, and "main" is the saved
        // active environment.
        Assert.Equal((main, false, false, "main"), (settings.Settings.MainEnvironment.InstallPath, settings.Settings.RaidSeasonEnvironment.Configured, settings.Settings.RaidSeasonEnabled, settings.Settings.ActiveEnvironment));
    }

    [Fact]
    public void ProfileCardReadsWhatTheBridgeWrote()
    {
        using var install = new TempInstall();
        ProfileBridgeTests.Host(install.Spt(install.Root), "profile", "menu");

        var card = ProfileSnapshotService.Read(install.Root);
        var profile = card.Snapshot!.Profile!;
        Assert.True(card.Available);
        Assert.Equal(("Raven", 27, "Usec", (long?)523456), (profile.Nickname, profile.Level, profile.Side, profile.Roubles));
        Assert.True(File.Exists(card.PortraitPath));

        // An empty object, truncated JSON and a missing file each come back as unavailable with a
        // problem message rather than as an exception.
        foreach (var snapshot in new[] { "{}", "{\"profile\":", null })
        {
            if (snapshot is null) File.Delete(card.SnapshotPath);
            else File.WriteAllText(card.SnapshotPath, snapshot);
            var read = ProfileSnapshotService.Read(install.Root);
            Assert.False(read.Available);
            Assert.NotEmpty(read.Problem);
        }
    }

    [Fact]
    public async Task ProfileBridgeInstalledKeptAndRepaired()
    {
        using var install = new TempInstall();
        var (_, environments, _, _) = Configured(install);
        var root = environments.Profile(Main).InstallPath;

        var installed = await ProfileBridgeCompanionService.EnsureAsync(root);
        Assert.Equal((true, ProfileBridgeEnsureAction.Installed), (installed.Success, installed.Action));
        Assert.Equal(Path.Combine(root, "BepInEx", "plugins", "EVRIVOProfileBridge", "EVRIVO.ProfileBridge.dll"), installed.DestinationPath);
        Assert.Equal("EVRIVO.ProfileBridge", AssemblyName.GetAssemblyName(installed.DestinationPath).Name);
        var plugin = File.ReadAllBytes(installed.DestinationPath);

        // A byte-identical plugin is left alone. Any other content, even a non-assembly, is
        // replaced with the same bytes as the first install.
        Assert.Equal(ProfileBridgeEnsureAction.Unchanged, (await ProfileBridgeCompanionService.EnsureAsync(root)).Action);
        File.WriteAllText(installed.DestinationPath, "older build");
        Assert.Equal(ProfileBridgeEnsureAction.Updated, (await ProfileBridgeCompanionService.EnsureAsync(root)).Action);
        Assert.Equal(plugin, File.ReadAllBytes(installed.DestinationPath));

        // A root that does not exist reports Failed instead of throwing.
        var missing = await ProfileBridgeCompanionService.EnsureAsync(Path.Combine(install.Temp, "gone"));
        Assert.Equal((false, ProfileBridgeEnsureAction.Failed), (missing.Success, missing.Action));
    }

    [Fact]
    public async Task FikaCoreMainKeepsAnyFileRaidSeasonOnlyTheEmbedded()
    {
        using var install = new TempInstall();
        var (_, environments, main, raid) = Configured(install);
        async Task<(bool, bool)> Ensure(EvrivoEnvironmentKind kind)
        {
            var result = await EmbeddedFikaCoreService.EnsurePresentAsync(kind, environments.Profile(kind).InstallPath);
            return (result.Success, result.Changed);
        }

        Assert.Equal((true, true), await Ensure(Main));
        Assert.Equal((true, true), await Ensure(RaidSeason));
        Assert.Equal("Fika.Core", AssemblyName.GetAssemblyName(Path.Combine(raid, FikaCore)).Name);
        var embedded = File.ReadAllBytes(Path.Combine(raid, FikaCore));

        install.Write(Path.Combine(main, FikaCore), "other build");
        install.Write(Path.Combine(raid, FikaCore), "other build");
        // Main treats any existing Fika.Core as its own and neither reports a change nor rewrites
        // it.
        Assert.Equal((true, false), await Ensure(Main));
        Assert.Equal("other build", File.ReadAllText(Path.Combine(main, FikaCore)));
        // Raid Season replaces any file that differs from the embedded build. A second call then
        // finds nothing to change.
        Assert.Equal((true, true), await Ensure(RaidSeason));
        Assert.Equal(embedded, File.ReadAllBytes(Path.Combine(raid, FikaCore)));
        Assert.Equal((true, false), await Ensure(RaidSeason));
    }

    [Fact]
    public void SettingsCopyCountsThenCopiesAndOverwrites()
    {
        using var install = new TempInstall();
        var (_, _, main, raid) = Configured(install);
        var sptSettings = Path.Combine("SPT", "user", "sptSettings");
        // With no sptSettings folder under the source, there is nothing to copy.
        Assert.False(SptSettingsTransferService.Inspect(main, raid).SourceAvailable);
        install.Write(Path.Combine(main, sptSettings, "Game.ini"), "main");
        install.Write(Path.Combine(main, sptSettings, "Control.ini"), "main");
        install.Write(Path.Combine(raid, sptSettings, "Game.ini"), "raid");
        install.Write(Path.Combine(raid, sptSettings, "Sound.ini"), "raid");

        var inspection = SptSettingsTransferService.Inspect(main, raid);
        // 2 counts the files already in the destination (Game.ini and Sound.ini), not the files
        // about to be copied.
        Assert.Equal((null, true, 2), (inspection.Error, inspection.SourceAvailable, inspection.DestinationFileCount));
        // The source's two files are copied and one of them (Game.ini) overwrites an existing
        // file. Sound.ini exists only in the destination and is kept.
        Assert.Equal(new SptSettingsTransferResult(2, 1), SptSettingsTransferService.Copy(main, raid));
        Assert.Equal(["main", "main", "raid"], new[] { "Control.ini", "Game.ini", "Sound.ini" }.Select(f => File.ReadAllText(Path.Combine(raid, sptSettings, f))));

        // The same folder with a trailing slash is refused: Inspect reports an error and Copy
        // throws.
        Assert.NotNull(SptSettingsTransferService.Inspect(main, main + "/").Error);
        Assert.Throws<InvalidOperationException>(() => SptSettingsTransferService.Copy(main, main));
    }

    [Fact]
    public async Task DbBrowserListsFromIncludeIndexElseFromListing()
    {
        using var install = new TempInstall();
        var db = Path.Combine(install.Temp, "db");
        foreach (var file in new[] { "user/mods/mod10.zip", "user/mods/b/b.dll", "user/mods/mod2.zip", "BepInEx/plugins/x.dll" })
            install.Write(Path.Combine(db, file));
        Directory.CreateDirectory(Path.Combine(db, "user/mods/a"));
        var index = install.Write(Path.Combine(db, "manifests", "db_include_index.json"),
            """{"files":[{"name":"user/mods/mod10.zip"},{"name":"user/mods/b/b.dll"},{"name":"user/mods/mod2.zip"},{"name":"BepInEx/plugins/x.dll"}],"folders":["user/mods/a/"]}""");
        using var server = new StaticFileServer(db);
        AppPaths.SetActiveEnvironment(install.Root, EnvironmentService.MainId, server.Url);
        // Folders come before files and carry a trailing slash. mod2 sorts before mod10, so
        // numbers in names are compared by value.
        DbEntry[] children = [new("a", "user/mods/a/", true), new("b", "user/mods/b/", true), new("mod2.zip", "user/mods/mod2.zip", false), new("mod10.zip", "user/mods/mod10.zip", false)];

        var browser = new DbBrowserService();
        Assert.Equal(children, await browser.GetChildrenAsync("user/mods"));
        Assert.Equal([new("BepInEx", "BepInEx/", true), new DbEntry("user", "user/", true)], await browser.GetChildrenAsync(""));
        // Both listings come from the one fetch of the index; no directory listing is requested.
        Assert.Equal(["manifests/db_include_index.json"], server.Requests);

        File.Delete(index);
        // Without an index, a new browser falls back to the server's directory listing.
        // Backslashes and the trailing separator are normalised to "user/mods/".
        Assert.Equal(children, await new DbBrowserService().GetChildrenAsync("user\\mods\\"));
        Assert.Contains("user/mods/", server.Requests);

        // A path with ".." is not resolved against its neighbours; it normalises to the root.
        Assert.Equal("", DbBrowserService.Normalize("a/../b"));
    }
}
