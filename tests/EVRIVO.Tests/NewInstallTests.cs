/*
 * Checks three gates of a new installation without network access. Catalog validation gets one
 * good JSON catalog and copies that each swap exactly one field for a bad value. RunAsync gets
 * requests whose destinations don't fit the selection, with a Status handler that fails the test
 * if RunAsync reaches the catalog stage. The retail-game check runs on a temporary folder that
 * gains and loses marker files.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EVRIVO.Tests;

/// <summary>
/// The new installation from the live game as far as it runs without its fixed hosts: the catalog check, the request
/// check RunAsync makes before it reads the catalog, and the live-folder check. Nothing here makes a request.
/// </summary>
public sealed class NewInstallTests
{
    /// <summary>
    /// Every good URL in the catalog starts with this prefix. The bad rows change its scheme or
    /// host, or climb out of it with "..".
    /// </summary>
    private const string Base = "https://files.patch-host.example/downloads/eft-patches/spt/4.0.13/";
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 hex digest. The package uses it lowercase
    /// and the target manifest uses it uppercase, so the good catalog shows that both cases are
    /// accepted.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// The null row validates the untouched catalog. Every other row names one field and a
    /// replacement that must make Validate throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("schema_version", "2")]
    [InlineData("spt_version", "\"4.0.12\"")]
    [InlineData("source_build", "0")]
    [InlineData("target_build", "40086")]
    [InlineData("package.size", "0")]
    [InlineData("package.file_name", "\"../patch.7z\"")]
    [InlineData("package.file_name", "\"patch.zip\"")]
    [InlineData("package.sha256", "\"abc\"")]
    [InlineData("package.url", "\"http://files.patch-host.example/downloads/eft-patches/spt/4.0.13/patch.7z\"")]
    [InlineData("package.url", "\"https://files.patch-host.example.net/downloads/eft-patches/spt/4.0.13/patch.7z\"")]
    [InlineData("package.url", "\"https://files.patch-host.example/downloads/eft-patches/spt/4.0.13/../4.0.12/patch.7z\"")]
    [InlineData("target_manifest.sha256", "\"gggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg\"")]
    [InlineData("target_manifest.url", "\"https://elsewhere.example/downloads/eft-patches/spt/4.0.13/client.json\"")]
    public void CatalogValidateAcceptsGoodCatalogAndRefusesEachBadField(string? field, string? json)
    {
        // With $$ the single braces stay JSON, and only {{...}} interpolates.
        var catalog = JsonNode.Parse($$"""
            {"schema_version":1,"spt_version":"4.0.13","source_build":40250,"target_build":40087,
             "package":{"file_name":"patch.7z","size":1024,"sha256":"{{Hash}}","url":"{{Base}}patch.7z"},
             "target_manifest":{"url":"{{Base}}client.json","sha256":"{{Hash.ToUpperInvariant()}}"} }
            """)!.AsObject();
        if (field is null)
        {
            EftPatchCatalogClient.Validate(catalog.Deserialize<EftPatchCatalog>()!);
            return;
        }
        // "package.size" splits in two, so the value replaces size inside package. A one-part name
        // such as "target_build" replaces a top-level field.
        var parts = field.Split('.');
        (parts.Length == 2 ? catalog[parts[0]]!.AsObject() : catalog)[parts[^1]] = JsonNode.Parse(json!);
        // Deserialized after the edit, so the typed catalog carries the bad value into Validate.
        Assert.Throws<InvalidDataException>(() => EftPatchCatalogClient.Validate(catalog.Deserialize<EftPatchCatalog>()!));
    }

    /// <summary>
    /// The rows cover missing and whitespace-only destinations for the selected game, a destination
    /// given for a game not selected, and Both with either destination missing.
    /// </summary>
    [Theory]
    [InlineData(NewInstallSelection.SptFika, null, null)]
    [InlineData(NewInstallSelection.SptFika, "spt", "raid")]
    [InlineData(NewInstallSelection.RaidSeason, null, " ")]
    [InlineData(NewInstallSelection.RaidSeason, "spt", "raid")]
    [InlineData(NewInstallSelection.Both, "spt", null)]
    [InlineData(NewInstallSelection.Both, null, "raid")]
    public async Task RunAsyncRefusesDestinationsThatDoNotFitTheSelectionBeforeReadingAnything(NewInstallSelection selection, string? main, string? raid)
    {
        var coordinator = new NewInstallCoordinator();
        // The first stage reads the catalog from its fixed host: stop there should the request check let this through.
        coordinator.Status += _ => throw new Xunit.Sdk.XunitException("RunAsync went on to read the catalog.");

        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RunAsync(new NewInstallRequest(selection, "live", main, raid)));
    }

    [Fact]
    public void OnlyACleanLiveGameFolderIsValidRetailEft()
    {
        using var install = new TempInstall();
        // The executable, UnityPlayer.dll and the data folder together pass as a live game.
        install.Write("EscapeFromTarkov.exe");
        install.Write("UnityPlayer.dll");
        Directory.CreateDirectory(Path.Combine(install.Root, "EscapeFromTarkov_Data"));
        Assert.True(SptInstallationValidator.Validate(install.Root).IsValidRetailEft);

        // A BepInEx folder alone is enough to refuse the folder.
        Directory.CreateDirectory(Path.Combine(install.Root, "BepInEx"));
        Assert.False(SptInstallationValidator.Validate(install.Root).IsValidRetailEft);

        // BepInEx is removed again, so only the SPT server file is what refuses the folder this
        // time.
        Directory.Delete(Path.Combine(install.Root, "BepInEx"));
        install.Write(Path.Combine("SPT", "SPT.Server.exe"));
        Assert.False(SptInstallationValidator.Validate(install.Root).IsValidRetailEft);
    }
}
