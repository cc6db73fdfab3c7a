using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;

namespace EVRIVO.Tests;

/// <summary>
/// Runs the profile bridge plugin in its host example, as its own process, with a temporary folder as game folder and
/// the steps the stand-in game goes through.
/// </summary>
public sealed class ProfileBridgeTests : IDisposable
{
    private readonly TempInstall _install = new();

    public void Dispose() => _install.Dispose();

    [Fact]
    public void StatusWaitsForProfileThenSnapshotCarriesIt()
    {
        RunHost("quit");
        Assert.Equal("waiting-for-profile", Read("bridge-status.json").GetProperty("state").GetString());
        Assert.False(File.Exists(Output("profile-snapshot.json")));

        RunHost("profile");
        Assert.Equal("ready", Read("bridge-status.json").GetProperty("state").GetString());
        Assert.Equal(
            """{"profileId":"664f0c2a9e1b4d0012a3b4c5","accountId":"1000042","nickname":"Raven","level":27,"experience":612345,"side":"Usec","gameVersion":"standard","memberCategory":"Default","selectedMemberCategory":"Default","roubles":523456,"customization":{"Body":"usec_body_1","Head":"usec_head_2"}}""",
            JsonSerializer.Serialize(Read("profile-snapshot.json").GetProperty("profile")));
    }

    [Fact]
    public void MainMenuWithBodyInViewGivesSquarePortrait()
    {
        RunHost("profile", "menu");

        var png = File.ReadAllBytes(Output("pmc-portrait.png"));
        Assert.Equal("\x89PNG\r\n\x1a\n\0\0\0\rIHDR", System.Text.Encoding.Latin1.GetString(png, 0, 16));
        Assert.Equal(512, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(512, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void RaidWritesNothingUntilWorldGoes()
    {
        // The profile gains experience in the raid: it is written only once the raid world is gone.
        RunHost("profile", "raid");
        Assert.Equal(612345, Experience());

        RunHost("profile", "raid", "leave");
        Assert.Equal(620845, Experience());
    }

    [Fact]
    public void HeadlessFikaInstallationDisablesBridge()
    {
        _install.Write("BepInEx/plugins/Fika/Fika.Headless.dll", "");

        RunHost();

        Assert.False(Directory.Exists(Path.Combine(_install.Root, ".evrivo")));
    }

    private string Output(string name) => Path.Combine(_install.Root, ".evrivo", "profile-bridge", name);

    private JsonElement Read(string name) => JsonDocument.Parse(File.ReadAllText(Output(name))).RootElement;

    private long Experience() => Read("profile-snapshot.json").GetProperty("profile").GetProperty("experience").GetInt64();

    private void RunHost(params string[] steps) => Host(_install.Root, steps);

    /// <summary>Runs the host example with <paramref name="game"/> as game folder through the given steps.</summary>
    internal static void Host(string game, params string[] steps)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ProfileBridgeHost"), steps.Prepend(game))
        {
            RedirectStandardOutput = true,
        };
        using var host = Process.Start(info)!;
        host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60000));
        Assert.Equal(0, host.ExitCode);
    }
}
