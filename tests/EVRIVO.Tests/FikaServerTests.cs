using System.Diagnostics;
using System.Net.Sockets;

namespace EVRIVO.Tests;

/// <summary>
/// A complete Fika headless install configured as the server manager's Main environment, the way MainWindow sets it
/// up: `SPT/SPT.Server.exe` runs the SPT server stand-in, `FikaHeadlessManager.exe` waits until it is closed; both
/// record their process ids so every process a test starts is killed at its end.
/// </summary>
public sealed class FikaServerTests : IDisposable
{
    /// <summary>
    /// The id of the profile written in the constructor as headless_a1b2. Only this profile can be
    /// registered as the headless identity.
    /// </summary>
    private const string HeadlessId = "6650a1b2c3d4e5f601234567";
    private readonly TempInstall _install = new();
    private readonly SettingsService _settings = new();
    private readonly EnvironmentService _environments;
    private readonly List<string> _log = new();
    private readonly int _port;

    public FikaServerTests()
    {
        _port = TempInstall.FreePort();
        _install.Spt(_install.Root);
        foreach (var file in new[] { "BepInEx/plugins/Fika/Fika.Core.dll", "BepInEx/plugins/Fika/Fika.Headless.dll", "HeadlessConfig.json",
            "SPT/user/mods/fika-server/FikaServer.dll", "SPT/user/mods/fika-server/FikaShared.dll", "SPT/user/mods/fika-server/assets/configs/fika.jsonc" })
            _install.Write(file);
        _install.Write("SPT/SPT_Data/configs/http.json", $$"""{"ip":"127.0.0.1","port":{{_port}}}""");
        Profile(HeadlessId, "headless_a1b2");
        Profile("6650a1b2c3d4e5f607654321", "Raven");
        // Because of exec, the pid appended to "<exe>.pid" is the server process itself, so
        // killing the recorded pid stops it.
        _install.Script("SPT/SPT.Server.exe", $"echo $$ >> \"$0.pid\"\nexec \"{Path.Combine(AppContext.BaseDirectory, "SPT.Server")}\" \"{_install.Root}\"");
        // Runs until killed, standing in for a headless manager that stays up.
        _install.Script("FikaHeadlessManager.exe", "echo $$ >> \"$0.pid\"\nexec sleep 600");

        _settings.Load();
        // Server mode has to be set before EnvironmentService is built from these settings.
        _settings.Settings.ManagerMode = "server";
        _environments = new EnvironmentService(_settings);
        Assert.True(_environments.TryConfigureExplicitServerIdentity(EvrivoEnvironmentKind.Main, _install.Root, out _));
        // Detect stores its result in static state that other members read through Current.
        // Dispose resets it with an empty profile.
        FikaInstallationRoleService.Detect(_environments.ActiveProfile);
    }

    public void Dispose()
    {
        KillAll();
        FikaInstallationRoleService.Detect(new EnvironmentProfileSettings());
        // Operations are held in static state, so one set by a test would otherwise remain for the
        // next.
        RuntimeStatusService.ClearOperation(EnvironmentService.MainId);
        _install.Dispose();
    }

    private void Profile(string id, string username)
        => _install.Write($"SPT/user/profiles/{id}.json", $$"""{"info":{"id":"{{id}}","username":"{{username}}"} }""");

    /// <summary>
    /// Registering the headless profile is the verification StartStackAsync and StopStackAsync
    /// require.
    /// </summary>
    private void Verify() => Assert.True(FikaInstallationRoleService.RegisterProfile(_environments.ActiveProfile, HeadlessId, out _));

    /// <summary>Ids the program's starts recorded; waits up to 3 s for the count expected, as a start returns at once.</summary>
    private int[] Pids(string exe, int expected = 0)
    {
        var file = Path.Combine(_install.Root, exe + ".pid");
        // 30 tries 100 ms apart give at most 3 s. With the default expected of 0 it reads once
        // without waiting.
        for (var i = 0; i < 30 && (File.Exists(file) ? File.ReadAllLines(file).Length : 0) < expected; i++) Thread.Sleep(100);
        return File.Exists(file) ? File.ReadAllLines(file).Select(int.Parse).ToArray() : [];
    }

    private void KillAll() => TempInstall.Kill(Pids("SPT/SPT.Server.exe").Concat(Pids("FikaHeadlessManager.exe")));

    private bool PortAnswers()
    {
        try { using var client = new TcpClient("127.0.0.1", _port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task StackStartsServerThenHeadlessManager()
    {
        Verify();

        // Only the start runs here: stop and restart find the processes by their Windows executable name, which none here has.
        Assert.True(await FikaServerRuntimeService.StartStackAsync(_log.Add));
        // StartStackAsync returns only after the server's port answers, so the port is checked at
        // once.
        Assert.True(PortAnswers());
        Assert.Single(Pids("SPT/SPT.Server.exe"));
        Assert.Single(Pids("FikaHeadlessManager.exe", 1));
        Assert.Equal(_port, FikaServerRuntimeService.GetState().HttpPort);
    }

    [Fact]
    public async Task StackIsNotStartedWhereItCannotBeFinished()
    {
        // Without a verified headless identity nothing is started or stopped.
        Assert.False(await FikaServerRuntimeService.StartStackAsync(_log.Add));
        Assert.False(await FikaServerRuntimeService.StopStackAsync(_log.Add));
        Assert.Empty(Pids("SPT/SPT.Server.exe"));

        // A server that exits before its port opens: the headless manager is never started.
        Verify();
        _install.Script("SPT/SPT.Server.exe", "echo $$ >> \"$0.pid\"\nexit 1");
        Assert.False(await FikaServerRuntimeService.StartStackAsync(_log.Add));
        Assert.Single(Pids("SPT/SPT.Server.exe"));
        // Waits the full 3 s for a start that must not happen.
        Assert.Empty(Pids("FikaHeadlessManager.exe", 1));
        Assert.Contains(_log, l => l.Contains("exited before HTTP port"));
    }

    [Fact]
    public void ConnectedPlayersComeFromNewestServerLog()
    {
        var old = _install.Write("SPT/user/logs/spt/spt-2024-01-01_10-00-00.log", "[ws] player: Ghost (1) has connected\n");
        // This log's name carries the later date, but it is the older file by write time. The
        // newest log is chosen by write time, not by name.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-1));
        _install.Write("SPT/user/logs/spt/spt-2023-12-31_10-00-00.log", string.Join("\n",
            "[ws] player: Raven (6650a1b2c3d4e5f607654321) has connected",
            "[ws] player: headless_a1b2 (6650a1b2c3d4e5f601234567) has connected",
            "[ws] player: Amy (3) has connected",
            "[ws] player: amy (3) has disconnected"));

        // Raven alone remains: the headless profile is left out, Amy's disconnect under the same
        // id 3 cancels her connect, and Ghost is only in the older log.
        Assert.Equal(new[] { "Raven" }, FikaServerRuntimeService.GetState(true).ConnectedPlayers);
        // Without the argument, GetState does not read the log for players.
        Assert.Empty(FikaServerRuntimeService.GetState().ConnectedPlayers);
    }

    [Fact]
    public async Task PostUpdatePolicyAfterServerModSync()
    {
        Verify();
        // The db folder, with manifests/ created inside it.
        var db = Directory.CreateDirectory(Path.Combine(_install.Temp, "db", "manifests")).Parent!.FullName;
        using var server = new StaticFileServer(db);
        File.WriteAllText(Path.Combine(db, "mod.txt"), "new");
        AppPaths.SetActiveEnvironment(_install.Root, EnvironmentService.MainId, server.Url);
        var watcher = new ModWatcherService(_settings, _log.Add);
        watcher.InitializeSession();
        var sync = new ModSyncService(_settings, watcher);
        sync.Log += _log.Add;

        async Task Sync(string policy)
        {
            // Each run brings a new file, so each one takes the server offline for a change.
            _settings.Settings.CurrentEnvironment.ServerPostUpdatePolicy = policy;
            File.WriteAllText(Path.Combine(db, "manifests", "server_mods_manifest.json"),
                $$"""{"files":[{"name":"SPT/user/mods/fika-server/{{policy}}.txt","hash":"","url":"{{server.Url}}mod.txt"}]}""");
            await sync.StartAsync(false);
            Assert.True(File.Exists(Path.Combine(_install.Root, $"SPT/user/mods/fika-server/{policy}.txt")));
        }

        // The stack was stopped before the sync: restore-previous and leave-stopped leave it stopped.
        await Sync(ServerPostUpdatePolicies.RestorePrevious);
        // Restore-previous restarts only what ran before the sync, and here nothing did.
        Assert.Contains("⏹️ Server was stopped before the operation; leaving it stopped.", _log);
        await Sync(ServerPostUpdatePolicies.LeaveStopped);
        Assert.Contains("⏹️ Server post-update policy: Leave server stopped after file changes.", _log);
        Assert.Empty(Pids("SPT/SPT.Server.exe"));

        await Sync(ServerPostUpdatePolicies.AlwaysStart);
        Assert.True(PortAnswers());
        Assert.Single(Pids("FikaHeadlessManager.exe", 1));

        // restore-previous brings back what ran before: here the SPT server alone.
        KillAll();
        await FikaServerRuntimeService.ApplyPostOperationPolicyAsync(ServerPostUpdatePolicies.RestorePrevious,
            new FikaServerRuntimeState(true, false, _port, []), true, _log.Add);
        Assert.True(PortAnswers());
        // The second server start adds a pid to the one left by AlwaysStart. The headless manager
        // still has one pid after the full 3 s wait, because it was not restarted.
        Assert.Equal(2, Pids("SPT/SPT.Server.exe").Length);
        Assert.Single(Pids("FikaHeadlessManager.exe", 2));
    }

    [Fact]
    public void SptHttpPortIsReadOncePerInstall()
    {
        // The port is cached. Rewriting http.json changes nothing until InitializeSptHttpPort
        // reads it again.
        Assert.Equal(_port, FikaServerConfigService.GetCachedSptHttpPort());
        _install.Write("SPT/SPT_Data/configs/http.json", """{"ip":"127.0.0.1","port":7001}""");
        Assert.Equal(_port, FikaServerConfigService.GetCachedSptHttpPort(_install.Root));
        FikaServerConfigService.InitializeSptHttpPort(_install.Root, _log.Add);
        Assert.Equal(7001, FikaServerConfigService.GetCachedSptHttpPort());

        // An install without http.json falls back to 6969 and writes exactly one log line.
        Assert.Equal(6969, FikaServerConfigService.GetCachedSptHttpPort(Path.Combine(_install.Temp, "other"), _log.Add));
        Assert.Single(_log);
    }

    [Fact]
    public void HeadlessProfileIsDetectedListedRegisteredAndReset()
    {
        var role = FikaInstallationRoleService.Current;
        Assert.Equal(FikaInstallationRole.HeadlessUnverified, role.Role);
        Assert.True(role.HeadlessDetected && role.CoreDetected);
        // A detected but unverified headless install does not put the manager in server mode.
        Assert.False(AppPaths.IsServerMode);
        Assert.Equal(new[] { HeadlessId }, FikaInstallationRoleService.EnumerateHeadlessProfiles());
        Assert.Equal($"headless_a1b2 ({HeadlessId})", FikaInstallationRoleService.DescribeProfile(HeadlessId));

        // Raven's profile is not a headless profile and is refused.
        Assert.False(FikaInstallationRoleService.RegisterProfile(_environments.ActiveProfile, "6650a1b2c3d4e5f607654321", out _));
        Verify();
        Assert.True(AppPaths.IsServerMode);

        // The saved identity holds after a restart, as long as its profile file exists.
        _settings.Save();
        var reloaded = new SettingsService();
        reloaded.Load();
        // The registered id is saved with the environment, and Detect verifies it again from the
        // profile file.
        Assert.Equal(FikaInstallationRole.HeadlessVerified, FikaInstallationRoleService.Detect(reloaded.Settings.MainEnvironment).Role);
        File.Delete(Path.Combine(_install.Root, $"SPT/user/profiles/{HeadlessId}.json"));
        Assert.Equal(FikaInstallationRole.HeadlessUnverified, FikaInstallationRoleService.Detect(reloaded.Settings.MainEnvironment).Role);

        // Reset clears the saved id and leaves server mode.
        FikaInstallationRoleService.Reset(_environments.ActiveProfile);
        Assert.False(AppPaths.IsServerMode);
        Assert.Equal("", _environments.ActiveProfile.FikaHeadlessProfileId);

        File.Delete(Path.Combine(_install.Root, "HeadlessConfig.json"));
        // A missing HeadlessConfig.json makes it a configuration error, and the message names the
        // file. Without Fika.Headless.dll, the install is a plain client.
        Assert.Contains("HeadlessConfig.json", FikaInstallationRoleService.Detect(_environments.ActiveProfile).Message);
        Assert.Equal(FikaInstallationRole.HeadlessConfigurationError, FikaInstallationRoleService.Current.Role);
        File.Delete(Path.Combine(_install.Root, "BepInEx/plugins/Fika/Fika.Headless.dll"));
        Assert.Equal(FikaInstallationRole.Client, FikaInstallationRoleService.Detect(_environments.ActiveProfile).Role);
    }

    [Fact]
    public async Task RuntimeStatusIsPublishedToClients()
    {
        RuntimeStatusService.SetOperation(EnvironmentService.MainId, RuntimeOperationKind.InstallingMods);
        var local = await RuntimeStatusService.BuildLocalSnapshotAsync(_settings);
        Assert.Equal(RuntimeDisplayStates.InstallingMods, local.Main.Headless);
        // Raid Season is not configured here, so its state is unknown.
        Assert.Equal(RuntimeDisplayStates.Unknown, local.RaidSeason.Server);

        // The client reads the server of the launcher config and asks its port + 1, where the host listens.
        _install.Write("SPT/user/launcher/config.json", $$"""{"Server":{"Url":"http://127.0.0.1:{{_port}}"} }""");
        var client = new RuntimeStatusClientService();
        using (var host = new RuntimeStatusHost(_settings, _log.Add))
        {
            host.Start();
            // The host publishes the current operation. The client sees Offline once the operation
            // is cleared, because no server runs.
            Assert.Equal(RuntimeDisplayStates.InstallingMods, (await client.GetSnapshotAsync())!.Main.Server);
            RuntimeStatusService.ClearOperation(EnvironmentService.MainId);
            Assert.Equal(RuntimeDisplayStates.Offline, (await client.GetSnapshotAsync())!.Main.Server);
        }
        // Once the host is disposed, the client returns null rather than throwing.
        Assert.Null(await client.GetSnapshotAsync());
    }
}
