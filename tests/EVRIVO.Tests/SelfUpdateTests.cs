/*
 * Tests the manager's self-update decisions, manifest checks, helper deployment, release notes,
 * rollback cleanup, executable-name handling and single-instance locking, each on a temporary
 * install. AsProcess sets the private static s_processPath field of Environment, so code that asks
 * for the process path sees a chosen file name, and it restores the field afterwards.
 */
using System.Reflection;

namespace EVRIVO.Tests;

/// <summary>The manager's own update jobs; the channel feeds and downloads are fixed hosts no test reaches.</summary>
public sealed class SelfUpdateTests
{
    /// <summary>Runs the action as if this process had been started from <paramref name="path"/>.</summary>
    private static void AsProcess(string path, Action action)
    {
        // The null-forgiving lookup makes the test throw at once if the runtime has no such field.
        var field = typeof(Environment).GetField("s_processPath", BindingFlags.NonPublic | BindingFlags.Static)!;
        var saved = field.GetValue(null);
        field.SetValue(null, path);
        // Restored in finally, so later tests see the real process path even when the action
        // fails.
        try { action(); }
        finally { field.SetValue(null, saved); }
    }

    [Fact]
    public void EvaluateOffersWhatTheChannelAllowsToThisBetaBuild()
    {
        var service = new SelfUpdateService();
        // Builds a manifest that carries only Version, so the decision depends on the version and
        // the channel alone.
        UpdateDecision Evaluate(string version, string channel) => service.Evaluate(new ChannelManifest { Version = version }, channel);

        // A newer beta offered on Beta, a stable release offered on Beta, and an older stable
        // offered on Stable as a return each bring their own message.
        Assert.Equal(new UpdateDecision(true, false, false, false, "Update Available"), Evaluate("1.0.0-beta.10", "Beta"));
        Assert.Equal(new UpdateDecision(true, false, false, true, "Stable Release Available"), Evaluate("1.0.0", "Beta"));
        Assert.Equal(new UpdateDecision(true, true, true, false, "Return to Stable"), Evaluate("0.9.1", "Stable"));
        // A beta on the Stable channel, beta.2 on Beta and the string "latest" all give no
        // install.
        Assert.All(new[] { ("1.0.0-beta.2", "Stable"), ("1.0.0-beta.2", "Beta"), ("latest", "Beta") },
            c => Assert.False(Evaluate(c.Item1, c.Item2).ShouldInstall));
    }

    [Fact]
    public async Task DownloadAndStageRefusesAForeignOrMalformedManifestBeforeDownloading()
    {
        using var install = new TempInstall();
        var service = new SelfUpdateService();
        // The defaults make a manifest that passes, and each case overrides exactly one field:
        // program id, product name, a 63-character hash, a non-hex hash, or a blank file name.
        ChannelManifest Manifest(string id = "EVRIVO", string product = "SPT Mod Manager", string sha = "", string file = "x.exe") =>
            new() { ProgramId = id, ProductName = product, Version = "1.1.0", File = file, Sha256 = sha == "" ? new string('a', 64) : sha };

        // A download would fail otherwise (the host is unreachable); each is refused as invalid data first.
        foreach (var manifest in new[] { Manifest(id: "OTHER"), Manifest(product: "Other Manager"), Manifest(sha: new string('a', 63)),
                     Manifest(sha: new string('g', 64)), Manifest(file: " ") })
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndStageAsync(manifest));
    }

    [Fact]
    public void EnsureUpdateHelperWritesTheEmbeddedHelperAndRewritesItOnlyWhenItDiffers()
    {
        using var install = new TempInstall();
        // The built helper DLL is the reference that the .exe written by EnsureUpdateHelper must
        // equal byte for byte.
        var built = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "EVRIVO.UpdateHelper.dll"));
        var service = new SelfUpdateService();

        var helper = service.EnsureUpdateHelper();
        Assert.Equal(Path.Combine(AppPaths.UpdaterDirectory, "EVRIVO.UpdateHelper.exe"), helper);
        Assert.Equal(built, File.ReadAllBytes(helper));
        // An old timestamp shows whether the next call rewrote the file; it is unchanged when the
        // contents already match.
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(helper, old);
        service.EnsureUpdateHelper();
        Assert.Equal(old, File.GetLastWriteTimeUtc(helper));
        // Different contents force a rewrite back to the built bytes.
        File.WriteAllText(helper, "stale");
        service.EnsureUpdateHelper();
        Assert.Equal(built, File.ReadAllBytes(helper));
    }

    [Fact]
    public void ReleaseNotesSavedForThisVersionAreReadBackInsteadOfTheEmbeddedOnes()
    {
        using var install = new TempInstall();
        // Creates the application folders before any notes are read or saved.
        AppPaths.Ensure();
        var embedded = SelfUpdateService.ReadCurrentReleaseNotes();
        Assert.StartsWith("# SPT Mod Manager", embedded);

        // Notes of an update that never started (another version) are not shown.
        SelfUpdateService.SavePendingReleaseNotes("1.1.0", "- Other");
        Assert.Equal(embedded, SelfUpdateService.ReadCurrentReleaseNotes());
        SelfUpdateService.SavePendingReleaseNotes(SelfUpdateService.CurrentVersion, "- Fixed the sync.\n");
        // Notes saved for the running version win over the embedded ones, with the trailing
        // newline trimmed.
        Assert.Equal("- Fixed the sync.", SelfUpdateService.ReadCurrentReleaseNotes());
    }

    [Fact]
    public void CleanupRollbackArtifactsRemovesThemOnlyOnceTheCanonicalExecutableRuns()
    {
        using var install = new TempInstall();
        var exe = install.Write("SPT Mod Manager.exe");
        var rollbacks = new[] { install.Write("SPT Mod Manager.exe.rollback"), install.Write("SPT Mod Manager.exe.migration.rollback") };

        // Run under a versioned name, cleanup removes nothing. Run as the canonical executable, it
        // deletes both rollback files and returns their paths in the same order.
        AsProcess(install.Write("SPT Mod Manager 1.1.0.exe"), () => Assert.Empty(SelfUpdateService.CleanupCompletedRollbackArtifacts()));
        Assert.All(rollbacks, f => Assert.True(File.Exists(f)));
        AsProcess(exe, () => Assert.Equal(rollbacks, SelfUpdateService.CleanupCompletedRollbackArtifacts()));
        Assert.All(rollbacks, f => Assert.False(File.Exists(f)));
    }

    [Fact]
    public void NameNormalizationHandsOffAVersionedFileNameOnly()
    {
        using var install = new TempInstall();
        var canonical = install.Write("SPT Mod Manager.exe", "build");
        var helper = Path.Combine(AppPaths.UpdaterDirectory, "EVRIVO.UpdateHelper.exe");

        // Under the canonical name there is nothing to hand off, so no helper is written.
        AsProcess(canonical, () => Assert.False(ExecutableNameNormalizationService.HandleBeforeUi()));
        Assert.False(File.Exists(helper));
        // The same build under a versioned name is handed to the helper without asking. Starting it is Windows' part:
        // here the start fails, is logged, and the message box that would report it (user32) is not there.
        AppLog.Initialize();
        AsProcess(install.Write("SPT Mod Manager 1.1.0.exe", "build"),
            () => Assert.Throws<DllNotFoundException>(() => ExecutableNameNormalizationService.HandleBeforeUi()));
        Assert.True(File.Exists(helper));
        Assert.Contains($"start process '{helper}'", File.ReadAllText(AppLog.LogPath));
    }

    [Fact]
    public void SingleInstanceSecondIsNotPrimaryWhileTheFirstHoldsTheName()
    {
        // A GUID suffix keeps the name from clashing with other test runs or a real manager.
        var name = "SPT Mod Manager " + Guid.NewGuid().ToString("N");
        using (var first = new SingleInstanceService(name))
        {
            Assert.True(first.TryBecomePrimary());
            using var second = new SingleInstanceService(name);
            Assert.False(second.TryBecomePrimary());
        }
        // Leaving the block above disposed both instances and released the name, so a new one can
        // become primary.
        using var next = new SingleInstanceService(name);
        Assert.True(next.TryBecomePrimary());
    }
}
