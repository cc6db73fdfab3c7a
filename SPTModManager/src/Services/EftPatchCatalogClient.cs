/*
 * Downloads the EFT patch catalog JSON from a fixed URL and rejects it unless it matches one
 * pinned SPT version and one target build, and both download URLs use a fixed HTTPS host and path.
 * GetAsync fetches through a NetworkService and then runs Validate. Validate is public and static,
 * so a catalog obtained some other way can be checked against the same rules. Every failed rule
 * surfaces as an InvalidDataException.
 */
using SPTModManager.Models;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SPTModManager.Services;

public sealed class EftPatchCatalogClient
{
    public const string CatalogUrl = "https://files.patch-host.example/downloads/eft-patches/spt/4.0.13/patch.json";
    public const string ExpectedSptVersion = "4.0.13";
    /// <summary>
    /// Validate requires the catalog's target build to equal this exactly, while the source build
    /// only has to be positive.
    /// </summary>
    public const int ExpectedTargetBuild = 40087;

    private const string ExpectedHost = "files.patch-host.example";
    private const string ExpectedPathPrefix = "/downloads/eft-patches/spt/4.0.13/";

    private readonly NetworkService _network = new(false);

    public async Task<EftPatchCatalog> GetAsync(CancellationToken ct = default)
    {
        var catalog = await _network.GetJsonAsync<EftPatchCatalog>(
            CatalogUrl,
            "SPT-Mod-Manager-EFT-Installer",
            ct);
        // A null deserialization result is reported as an empty catalog instead of being passed to
        // Validate, which dereferences the catalog.
        if (catalog == null)
            throw new InvalidDataException("The EFT patch catalog was empty.");
        Validate(catalog);
        return catalog;
    }

    public static void Validate(EftPatchCatalog catalog)
    {
        // Checks run in order and the first failure throws, so the message names only the first
        // broken rule.
        if (catalog.SchemaVersion != 1)
            throw new InvalidDataException($"Unsupported EFT patch catalog schema {catalog.SchemaVersion}.");
        if (!string.Equals(catalog.SptVersion, ExpectedSptVersion, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The EFT patch catalog targets SPT {catalog.SptVersion}, not {ExpectedSptVersion}.");
        if (catalog.SourceBuild <= 0)
            throw new InvalidDataException("The EFT patch catalog contains an invalid source build.");
        if (catalog.TargetBuild != ExpectedTargetBuild)
            throw new InvalidDataException($"The EFT patch catalog targets build {catalog.TargetBuild}, not required build {ExpectedTargetBuild}.");
        if (catalog.Package.Size <= 0)
            throw new InvalidDataException("The EFT patch package size is invalid.");
        // The filename must be a bare name. Path.GetFileName strips any directory part, so
        // sub/x.7z comes back as x.7z, no longer equals the original, and is rejected. The name
        // must also end in .7z.
        if (string.IsNullOrWhiteSpace(catalog.Package.FileName) ||
            !string.Equals(Path.GetFileName(catalog.Package.FileName), catalog.Package.FileName, StringComparison.Ordinal) ||
            !catalog.Package.FileName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The EFT patch package filename is invalid.");
        }
        if (!IsSha256(catalog.Package.Sha256))
            throw new InvalidDataException("The EFT patch package SHA-256 is invalid.");
        if (!IsSha256(catalog.TargetManifest.Sha256))
            throw new InvalidDataException("The target-manifest SHA-256 is invalid.");
        ValidatePublicUrl(catalog.Package.Url, "patch package");
        ValidatePublicUrl(catalog.TargetManifest.Url, "target manifest");
    }

    /// <summary>
    /// Accepts 64 hex digits in either case; null or whitespace values fail before the regex runs.
    /// </summary>
    private static bool IsSha256(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        Regex.IsMatch(value, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each URL must parse as absolute, use https, name ExpectedHost and have a path under
    /// ExpectedPathPrefix, with host and path compared case-insensitively; any miss produces one
    /// combined message naming the label.
    /// </summary>
    private static void ValidatePublicUrl(string value, string label)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, ExpectedHost, StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.StartsWith(ExpectedPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The EFT {label} URL failed the expected HTTPS host/path policy.");
        }
    }
}
