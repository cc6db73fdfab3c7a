/*
 * Exercises SptUpdateService installs and refusals against zip archives built during the test and
 * served by a StaticFileServer on loopback. Updater assigns the Manifest property by reflection,
 * so no refresh runs: the first version given becomes LatestVersion and each version's archive URL
 * is the feed URL plus the version plus .zip. Each test makes its own TempInstall, so AppPaths
 * points at a fresh root and the active install starts with no local version.
 */
using System.IO.Compression;

namespace EVRIVO.Tests;

/// <summary>
/// SPT updates and rollbacks of the active install. The versions feed is a fixed host no test reaches, so the service
/// is given the manifest a refresh would have read, with archives served on 127.0.0.1.
/// </summary>
public sealed class SptUpdateTests
{
    /// <summary>
    /// The test server's build output; once zipped as SPT.Server.exe, its file version is what the
    /// installed-version check reads back.
    /// </summary>
    private static readonly byte[] Server = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SPT.Server.dll"));

    private static SptUpdateService Updater(StaticFileServer feed, params string[] versions)
    {
        var service = new SptUpdateService(new SettingsService());
        // Sets the manifest a refresh would have produced.
        typeof(SptUpdateService).GetProperty(nameof(SptUpdateService.Manifest))!.SetValue(service, new SptVersionManifest
        {
            LatestVersion = versions[0],
            Archives = versions.Select(v => new SptArchive { Version = v, Url = feed.Url + v + ".zip" }).ToList()
        });
        return service;
    }

    /// <summary>
    /// Each entry gets the given bytes; disposing the archive when the method ends finalizes the
    /// zip file.
    /// </summary>
    private static void Zip(string path, params (string Entry, byte[] Bytes)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, bytes) in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(bytes);
        }
    }

    [Fact]
    public void VersionsMatchNamesIgnoringCaseAndNeverMatchesBlank()
    {
        Assert.True(SptUpdateService.VersionsMatch("Nightly", "nightly"));
        // Blank names never match, even when equal.
        Assert.False(SptUpdateService.VersionsMatch(" ", " "));
    }

    [Fact]
    public async Task UpdateToVersionInstallsTheArchiveIntoTheActiveInstall()
    {
        using var install = new TempInstall();
        var folder = Directory.CreateDirectory(Path.Combine(install.Temp, "feed")).FullName;
        // Entries sit under SPT/, so core.json must end up under AppPaths.SptRoot.
        Zip(Path.Combine(folder, "4.0.13.zip"), ("SPT/SPT.Server.exe", Server), ("SPT/SPT_Data/configs/core.json", "{}"u8.ToArray()));
        using var feed = new StaticFileServer(folder);
        var spt = Updater(feed, "4.0.13", "4.0.12");
        var events = new List<string>();
        // Both events go into one list so their interleaving can be asserted.
        spt.BusyChanged += busy => events.Add("busy " + busy);
        spt.StatusChanged += events.Add;

        Assert.Null(SptUpdateService.GetLocalVersion());
        // Before the install every listed version is offered; afterwards 4.0.13 drops out, so the
        // installed version is excluded.
        Assert.Equal(["4.0.13", "4.0.12"], spt.RollbackVersions());
        await spt.UpdateToVersionAsync("4.0.13");

        Assert.Equal(["busy True", "Downloading SPT 4.0.13...", "Installing SPT 4.0.13...", "SPT 4.0.13 installed.", "busy False"], events);
        Assert.Equal("4.0.13.0", SptUpdateService.GetLocalVersion());
        Assert.Equal(["4.0.12"], spt.RollbackVersions());
        Assert.True(File.Exists(Path.Combine(AppPaths.SptRoot, "SPT_Data", "configs", "core.json")));
        // The downloaded archive is removed after installing.
        Assert.Empty(Directory.GetFiles(AppPaths.DownloadsDirectory));
    }

    [Fact]
    public async Task UpdateToVersionRefusesWhatItCannotInstallAsAsked()
    {
        using var install = new TempInstall();
        var folder = Directory.CreateDirectory(Path.Combine(install.Temp, "feed")).FullName;
        // The test assembly is packed as the server exe, so after extraction the version read is
        // not 4.0.12 and the update fails.
        Zip(Path.Combine(folder, "4.0.12.zip"), ("SPT/SPT.Server.exe", File.ReadAllBytes(typeof(SptUpdateTests).Assembly.Location)));
        // An entry that climbs out of the extraction folder must be rejected before anything is
        // written outside it.
        Zip(Path.Combine(folder, "4.0.11.zip"), ("../outside.txt", "x"u8.ToArray()));
        using var feed = new StaticFileServer(folder);
        var spt = Updater(feed, "4.0.13", "4.0.12", "4.0.11");

        // One update at a time; an archive holding another version fails after it is extracted.
        var first = spt.UpdateToVersionAsync("4.0.12");
        // The first update is still running, so this call is refused at once without a download.
        await Assert.ThrowsAsync<InvalidOperationException>(() => spt.UpdateToVersionAsync("4.0.11"));
        Assert.Contains("Expected 4.0.12, detected 1.0.0.0", (await Assert.ThrowsAsync<InvalidDataException>(() => first)).Message);
        Assert.Contains("unsafe path", (await Assert.ThrowsAsync<InvalidDataException>(() => spt.UpdateToVersionAsync("4.0.11"))).Message);
        Assert.False(File.Exists(Path.Combine(install.Temp, "outside.txt")));
        // An unknown version fails before any request is made.
        Assert.Contains("not available", (await Assert.ThrowsAsync<InvalidDataException>(() => spt.UpdateToVersionAsync("4.0.9"))).Message);
        // Each known archive was fetched once, in order; the refused and unknown calls made no
        // requests.
        Assert.Equal(["4.0.12.zip", "4.0.11.zip"], feed.Requests);
        // Busy is cleared again after each failure.
        Assert.False(spt.IsBusy);
    }
}
