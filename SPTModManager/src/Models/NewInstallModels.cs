/*
 * Carries the inputs and outputs of a new-install run. A null destination root means that target
 * is not requested. The result reports each created root and the source and target build numbers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed record NewInstallRequest(
    NewInstallSelection Selection,
    string LiveEftRoot,
    string? MainDestinationRoot,
    string? RaidSeasonDestinationRoot);

public sealed record NewInstallResult(
    string? MainInstallRoot,
    string? RaidSeasonInstallRoot,
    int SourceBuild,
    int TargetBuild);
