/*
 * Runs the built EVRIVO.UpdateHelper as a separate process per case and checks the files and the
 * restarted program afterwards. The programs to replace or restart are shell scripts that write
 * their label and pid to a marker file, then either sleep or exit with code 3. WaitForMarker reads
 * that file and records the pid, so Dispose can kill each restarted script with its children
 * before the TempInstall is deleted. RunHelper passes as the pid to wait for a process that has
 * already exited.
 */
using System.Diagnostics;

namespace EVRIVO.Tests;

/// <summary>
/// Runs the built update helper as its own process with the arguments SelfUpdateService passes it.
/// </summary>
public sealed class UpdateHelperTests : IDisposable
{
    private readonly TempInstall _install = new();
    /// <summary>
    /// Pids of restarted scripts, added by WaitForMarker.
    /// </summary>
    private readonly List<int> _started = new();

    public void Dispose()
    {
        // The scripts run from inside the install folder, so they are killed before it is deleted.
        TempInstall.Kill(_started);
        _install.Dispose();
    }

    [Fact]
    public async Task ReplaceMovesStagedBuildInKeepsRollbackAndRestarts()
    {
        var target = Script("SPT Mod Manager.exe", "old", stays: true);
        var staged = Script("staged.exe", "new", stays: true);
        // Read before the helper runs because the staged file is moved away.
        var stagedBytes = File.ReadAllBytes(staged);

        // The hash is of the staged file, so the check passes.
        var code = RunHelper("replace", staged, target, await HashService.Sha256Async(staged));

        Assert.Equal(0, code);
        Assert.False(File.Exists(staged));
        Assert.Equal(stagedBytes, File.ReadAllBytes(target));
        // The previous program is kept beside the target with a .rollback suffix.
        Assert.Contains("old", File.ReadAllText(target + ".rollback"));
        Assert.Equal("new", WaitForMarker());
    }

    [Fact]
    public async Task NormalizeRemovesIdenticalVersionedCopyAndRefusesDifferentOne()
    {
        var canonical = Script("SPT Mod Manager.exe", "canonical", stays: true);
        var versioned = Path.Combine(_install.Root, "SPT Mod Manager 1.2.0.exe");
        // An identical copy under a versioned name, which normalize is expected to delete.
        File.Copy(canonical, versioned);

        Assert.Equal(0, RunHelper("normalize", versioned, canonical, await HashService.Sha256Async(versioned)));
        Assert.False(File.Exists(versioned));
        Assert.Equal("canonical", WaitForMarker());

        var different = Script("SPT Mod Manager 1.3.0.exe", "different", stays: true);
        var canonicalBytes = File.ReadAllBytes(canonical);
        // The hash matches the source, but its content differs from the canonical file, so the
        // helper exits 1, leaves the source in place and does not touch the canonical file.
        Assert.Equal(1, RunHelper("normalize", different, canonical, await HashService.Sha256Async(different)));
        Assert.True(File.Exists(different));
        Assert.Equal(canonicalBytes, File.ReadAllBytes(canonical));
    }

    [Fact]
    public async Task ReplacementThatExitsAtOnceIsRolledBack()
    {
        var target = Script("SPT Mod Manager.exe", "previous", stays: true);
        var previousBytes = File.ReadAllBytes(target);
        // This script exits with code 3 right away; the helper then exits 1, restores the target
        // and restarts the previous program.
        var staged = Script("staged.exe", "broken", stays: false);

        Assert.Equal(1, RunHelper("replace", staged, target, await HashService.Sha256Async(staged)));
        Assert.Equal(previousBytes, File.ReadAllBytes(target));
        Assert.Equal("previous", WaitForMarker());
    }

    [Fact]
    public void WrongSha256LeavesTargetUntouched()
    {
        var target = Script("SPT Mod Manager.exe", "old", stays: true);
        var targetBytes = File.ReadAllBytes(target);
        var staged = Script("staged.exe", "new", stays: true);

        // A hash that does not match the staged file: exit code 1, nothing moved and no rollback
        // copy made.
        Assert.Equal(1, RunHelper("replace", staged, target, new string('0', 64)));
        Assert.Equal(targetBytes, File.ReadAllBytes(target));
        Assert.True(File.Exists(staged));
        Assert.False(File.Exists(target + ".rollback"));
    }

    private string Marker => Path.Combine(_install.Root, "restarted.txt");

    /// <summary>A program to restart: it records its name and pid, then stays alive or exits at once.</summary>
    private string Script(string name, string label, bool stays)
        => _install.Script(name, $"echo \"{label} $$\" > '{Marker}'\n" + (stays ? "exec sleep 60" : "exit 3"));

    private string WaitForMarker()
    {
        // Polls up to 100 times at 50 ms, about five seconds; if the marker never appears,
        // ReadAllText throws and the test fails.
        for (var i = 0; i < 100 && !File.Exists(Marker); i++) Thread.Sleep(50);
        var parts = File.ReadAllText(Marker).Trim().Split(' ');
        // The second word is the script's pid, recorded so Dispose can kill it.
        _started.Add(int.Parse(parts[1]));
        return parts[0];
    }

    private int RunHelper(string mode, string source, string target, string sha256)
    {
        // true exits immediately, so by the time its pid is passed as --wait-pid there is nothing
        // left to wait for.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        // --restart is the target path, so whatever ends up there is the program restarted.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EVRIVO.UpdateHelper"))
        {
            ArgumentList =
            {
                "--mode", mode, "--wait-pid", exited.Id.ToString(), "--source", source, "--target", target,
                "--restart", target, "--sha256", sha256, "--replace-existing", "false",
                "--log", Path.Combine(_install.Root, "logs", "update.log")
            },
        };
        using var helper = Process.Start(info)!;
        // Waits at most 30 seconds for the helper to exit.
        Assert.True(helper.WaitForExit(30000));
        return helper.ExitCode;
    }
}
