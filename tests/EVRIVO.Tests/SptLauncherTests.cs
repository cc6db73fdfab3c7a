/*
 * Runs SptLauncherService end to end against the SPT.Server process built with the tests, started
 * over a temporary install. SptServerFixture is an xUnit class fixture, so every test in
 * SptLauncherTests shares one server and one install, and the tests that register use distinct
 * usernames so their profiles do not collide. The fixture writes the chosen port into both the
 * server's http.json and the launcher's config.json before starting the process, so ConnectAsync
 * reads a URL that already reaches the running server. Dispose kills the server before the install
 * folder is deleted.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace EVRIVO.Tests;

/// <summary>
/// The SPT server stand-in on a free port of a temporary install, with the launcher config pointing at it.
/// </summary>
public sealed class SptServerFixture : IDisposable
{
    /// <summary>
    /// Killed and awaited in Dispose so nothing in the install folder is still in use when the
    /// folder is deleted.
    /// </summary>
    private readonly Process _server;

    public SptServerFixture()
    {
        // The port is picked first because the server's http.json and the launcher's config.json
        // must carry the same number.
        var port = TempInstall.FreePort();
        Url = $"http://127.0.0.1:{port}";
        Install.Write("SPT/SPT_Data/configs/http.json", $"{{\"port\": {port}}}");
        // Keep is a key the settings test expects SaveConfig to leave in the file unchanged.
        Install.Write("SPT/user/launcher/config.json", $"{{\"Server\": {{\"Url\": \"{Url}\"}}, \"Keep\": 1}}");
        // Write creates the file and returns its path, then these nine bytes replace the content;
        // the connect test expects DownloadBackgroundAsync to return exactly this length.
        File.WriteAllBytes(Install.Write("SPT/SPT_Data/images/launcher/bg.png"), [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1]);
        // The fixture waits for the stand-in's start line instead of probing the port: a connection that arrives while
        // HttpListener.Start runs can crash it.
        var started = new ManualResetEventSlim();
        // The install root is the server's only argument, and output is redirected so the start
        // line can be watched.
        _server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SPT.Server"), [Install.Root]) { RedirectStandardOutput = true })!;
        // Data is null once the output stream closes, hence the null-tolerant check before setting
        // the event.
        _server.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("Server is running") == true) started.Set(); };
        // Reading begins only after the handler is attached, so the start line cannot be raised
        // with no handler listening.
        _server.BeginOutputReadLine();
        // Waits at most ten seconds for the start line.
        Assert.True(started.Wait(10_000), "The SPT server stand-in did not start.");
    }

    /// <summary>
    /// This initializer runs before the constructor body, so Install exists and AppPaths already
    /// points at its root when the files above are written.
    /// </summary>
    public TempInstall Install { get; } = new();
    public string Url { get; }

    /// <summary>
    /// Tests read and rewrite the profile file for an account id directly through this path.
    /// </summary>
    public string ProfileFile(string id) => Path.Combine(Install.Root, "SPT", "user", "profiles", id + ".json");

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Install.Dispose();
    }
}

/// <summary>
/// SptLauncherService as SPTLauncherWindow drives it (a new service, ConnectAsync before each login), against the
/// stand-in. The window's RefreshServerRoutingAsync step is left out: it asks the fixed database hosts.
/// </summary>
public sealed class SptLauncherTests(SptServerFixture server) : IClassFixture<SptServerFixture>
{
    /// <summary>
    /// Follows the window's order, ConnectAsync before any register or login call; the connect
    /// result is discarded.
    /// </summary>
    private static async Task<SptLauncherService> ConnectedAsync()
    {
        var launcher = new SptLauncherService();
        await launcher.ConnectAsync();
        return launcher;
    }

    /// <summary>The character the game writes into the profile once it exists.</summary>
    private void SetCharacter(string id)
    {
        // Runs between RegisterAsync and LoginAsync, so the metrics read after login come from
        // this character info rather than the freshly registered profile.
        var profile = JsonNode.Parse(File.ReadAllText(server.ProfileFile(id)))!;
        // Side is written as Usec; the metrics test expects USEC back.
        profile["characters"]!["pmc"]!["Info"] = JsonNode.Parse("""{"Nickname":"Bobby","Side":"Usec","Level":12,"Experience":5000}""");
        File.WriteAllText(server.ProfileFile(id), profile.ToJsonString());
    }

    [Fact]
    public async Task ConnectLoginOfUnknownNameRegistersAndLogsIn()
    {
        var launcher = new SptLauncherService();
        // The backend URL returned must equal the one the fixture wrote into the launcher config.
        var (result, backend) = await launcher.ConnectAsync();
        Assert.Equal(server.Url, backend);
        Assert.Contains("Edge Of Darkness", launcher.Editions);
        Assert.Equal(9, (await launcher.DownloadBackgroundAsync(result))?.Length);

        // An unknown name throws instead of registering, so callers have to register explicitly.
        await Assert.ThrowsAsync<ProfileNotFoundException>(() => launcher.LoginAsync("alice"));
        var login = await launcher.RegisterAsync("alice", "Edge Of Darkness");
        Assert.Equal(("alice", "Edge Of Darkness"), (login.Username, login.Edition));
        Assert.True(File.Exists(server.ProfileFile(login.AccountId)));
        // Surrounding spaces still resolve to the same account.
        Assert.Equal(login.AccountId, (await launcher.LoginAsync(" alice ")).AccountId);
        // A second registration of a name already taken throws, even with another edition.
        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.RegisterAsync("alice", "Standard"));
    }

    [Fact]
    public async Task ProfileInfoMetricsAndLoadedServerModCount()
    {
        var launcher = await ConnectedAsync();
        SetCharacter((await launcher.RegisterAsync("bob", "Standard")).AccountId);
        server.Install.Write("SPT/user/mods/first/package.json");
        server.Install.Write("SPT/user/mods/second/package.json");

        await launcher.LoginAsync("bob");
        var metrics = launcher.Metrics();
        // Username comes from the account and Nickname from the character set above; experience
        // compares as a long.
        Assert.Equal(("bob", "Bobby", "USEC", 12, 5000L), (metrics.Username, metrics.Nickname, metrics.Side, metrics.Level, metrics.CurrentExp));
        // The count matches the two mod folders written above.
        Assert.Equal(2, await launcher.GetLoadedModCountAsync());
    }

    [Fact]
    public async Task WipeResetsAndRemoveDeletesTheLoggedInProfile()
    {
        var launcher = await ConnectedAsync();
        var id = (await launcher.RegisterAsync("carol", "Unheard")).AccountId;
        SetCharacter(id);
        await launcher.LoginAsync("carol");

        await launcher.WipeProfileAsync();
        // The wipe drops the level to 0 but keeps the edition chosen at registration.
        Assert.Equal((0, "Unheard"), (launcher.Metrics().Level, launcher.CurrentLogin!.Edition));

        // The doubled dollar makes double braces the interpolation, so the first key is the
        // account id followed by _Graphics; removal drops only that key and keeps Sound.
        var registry = server.Install.Write("SPT/user/sptRegistry/registry.json", $$"""{"{{id}}_Graphics":1,"Sound":2}""");
        await launcher.RemoveProfileAsync();
        Assert.False(File.Exists(server.ProfileFile(id)));
        Assert.Equal("""{"Sound":2}""", File.ReadAllText(registry));
        Assert.Null(launcher.CurrentLogin);
        // A fresh service reads the saved name from disk; empty shows removing the profile also
        // cleared it.
        Assert.Equal("", new SptLauncherService().SavedUsername);
        await Assert.ThrowsAsync<ProfileNotFoundException>(() => launcher.LoginAsync("carol"));
    }

    [Fact]
    public async Task AutoLoginWithSavedNameUntilLogout()
    {
        await (await ConnectedAsync()).RegisterAsync("dave", "Standard");

        var reopened = new SptLauncherService();
        // Registering saved the name, so a separate instance logs in without one being given.
        Assert.True(await reopened.TryAutoLoginAsync());
        Assert.Equal("dave", reopened.CurrentLogin!.Username);
        reopened.Logout();
        Assert.Null(reopened.CurrentLogin);
        // Logout also clears the saved name, so the next instance does not log in.
        Assert.False(await new SptLauncherService().TryAutoLoginAsync());

        // A saved name the server no longer knows is dropped.
        reopened.SetAutoLogin("ghost");
        // ghost was never registered, so auto-login fails and the saved name is cleared as well.
        Assert.False(await new SptLauncherService().TryAutoLoginAsync());
        Assert.Equal("", new SptLauncherService().SavedUsername);
    }

    [Fact]
    public async Task LaunchedGameGetsTokenAndBackendUrl()
    {
        var launcher = await ConnectedAsync();
        var id = (await launcher.RegisterAsync("erin", "Standard")).AccountId;
        var argsFile = Path.Combine(server.Install.Temp, "game-args");
        // A shell script under the game's name writes each argument on its own line to argsFile,
        // so the test sees exactly what LaunchGame passed.
        server.Install.Script("EscapeFromTarkov.exe", $"printf '%s\\n' \"$@\" > '{argsFile}'");
        Directory.CreateDirectory(Path.Combine(server.Install.Root, "BepInEx"));

        using var game = launcher.LaunchGame();
        game.WaitForExit();
        var args = File.ReadAllLines(argsFile);
        Assert.Contains("-token=" + id, args);
        // The doubled braces in the interpolated string become literal braces around the
        // single-quoted config text.
        Assert.Contains($"-config={{'BackendUrl':'{server.Url}','MatchingVersion':'live','Version':'live'}}", args);
    }

    [Fact]
    public void SettingsSaveReloadClearCleanAndCollectLogs()
    {
        var launcher = new SptLauncherService();
        launcher.Config.DefaultLocale = "Deutsch";
        // The trailing slash added here is gone after the reload below.
        launcher.Config.Server.Url = server.Url + "/";
        launcher.SaveConfig(true);
        var reloaded = new SptLauncherService().Config;
        Assert.Equal(("Deutsch", server.Url, false), (reloaded.DefaultLocale, reloaded.Server.Url, reloaded.FirstRun));
        // The fixture's Keep key must survive the save.
        Assert.Contains("\"Keep\":1", File.ReadAllText(AppPaths.LauncherConfigFile));

        var registry = server.Install.Write("SPT/user/sptRegistry/registry.json", """{"Graphics":1}""");
        var backup = launcher.ClearAllGameSettings()!;
        // The registry is reset to an empty object plus a newline, and the returned backup path
        // holds the old content.
        Assert.Equal(("{}\n", """{"Graphics":1}"""), (File.ReadAllText(registry), File.ReadAllText(backup)));

        server.Install.Write("SPT/user/sptappdata/live/cache.bin");
        launcher.CleanTempFiles();
        // The whole sptappdata folder must be gone, not only its files.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.SptRoot, "user", "sptappdata")));

        server.Install.Write("Logs/client.log", "client line");
        // Path.Combine drops the root when the second path is absolute, so this file lands in the
        // app-data folder rather than the install.
        server.Install.Write(Path.Combine(AppPaths.AppDataDirectory, "update.txt"), "manager line");
        server.Install.Write("Logs/settings.json", "not a log");
        var logs = launcher.CollectLogs();
        Assert.Contains("client line", logs);
        Assert.Contains("manager line", logs);
        Assert.Contains("Server is running", logs);
        // update.txt and client.log are collected while settings.json in the same Logs folder is
        // not.
        Assert.DoesNotContain("not a log", logs);
    }

    [Fact]
    public void RoutingTakesOnlyAbsoluteHttpServerUrls()
    {
        // Surrounding spaces and a trailing slash are removed.
        Assert.True(LauncherRoutingService.TryNormalizeServerUrl(" https://203.0.113.5:6969/ ", out var url));
        Assert.Equal("https://203.0.113.5:6969", url);
        // Non-http schemes, null and URLs with user info are each rejected.
        foreach (var bad in new[] { "ftp://203.0.113.5", null, "http://user:pw@203.0.113.5" })
            Assert.False(LauncherRoutingService.TryNormalizeServerUrl(bad, out _));
    }
}
