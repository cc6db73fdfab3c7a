using System.Text.Json.Serialization;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// Small online /data file that lets any EVRIVO install discover the remote server currently
/// owned by an environment. Keeping this outside the normal database branch prevents an EVRIVO
/// update from copying server-owned routing data into the tester/raid client install.
/// </summary>
public sealed class LauncherRoutingManifest
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("main")]
    public LauncherRoutingEndpoint? Main { get; set; }

    [JsonPropertyName("raid_season")]
    public LauncherRoutingEndpoint? RaidSeason { get; set; }
}

public sealed class LauncherRoutingEndpoint
{
    [JsonPropertyName("server_url")]
    public string ServerUrl { get; set; } = "";
}

public sealed record LauncherRoutingResolution(bool HasRemoteRoute, string? ServerUrl, string Reason);

public sealed record LauncherRoutingRefreshResult(
    bool RemoteRouteAvailable,
    bool Changed,
    string Reason);

public sealed class LauncherRoutingService
{
    public const string RoutingFileName = "evrivo-environments.json";
    private readonly NetworkService _network = new(storeAccessToken: false);

    /// <summary>
    /// Each source gets its own 4-second timeout linked to ct. A slow database moves on to the next
    /// source, while caller cancellation ends the whole lookup.
    /// </summary>
    public async Task<LauncherRoutingResolution> ResolveAsync(
        EvrivoEnvironmentKind targetKind,
        CancellationToken ct = default)
    {
        // Prefer the requested branch's routing file. If an empty branch is unavailable, fall back to
        // the other official SPT Team database so a valid Main/Raid route seeds both shared settings.
        var sourceKinds = targetKind == EvrivoEnvironmentKind.Main
            ? new[] { EvrivoEnvironmentKind.Main, EvrivoEnvironmentKind.RaidSeason }
            : new[] { targetKind, EvrivoEnvironmentKind.Main };

        foreach (var sourceKind in sourceKinds)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                var url = EnvironmentService.DatabaseRoot(sourceKind) + RoutingFileName;
                var manifest = await _network.GetJsonAsync<LauncherRoutingManifest>(
                    url,
                    "EVRIVO-Launcher-Routing/" + AppIdentity.Version,
                    timeout.Token);

                // Only schema version 1 is accepted. A null or other manifest moves on to the next
                // source.
                if (manifest?.SchemaVersion != 1) continue;

                // The field is chosen by targetKind, not by sourceKind. A fallback source supplies
                // its entry for the requested environment.
                var selected = targetKind == EvrivoEnvironmentKind.RaidSeason
                    ? manifest.RaidSeason?.ServerUrl
                    : manifest.Main?.ServerUrl;
                if (!TryNormalizeServerUrl(selected, out var normalized)) continue;

                AppLog.Write(
                    $"Launcher routing table resolved for {EnvironmentService.DisplayName(targetKind)} " +
                    $"from the {EnvironmentService.DisplayName(sourceKind)} database.");
                return new LauncherRoutingResolution(true, normalized, "remote");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Per-source timeout. Try the next official database before falling back.
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Offline means no Internet, the file has not been published yet, or the CDN path is unreachable.
            }
        }

        AppLog.Write(
            "Remote launcher routing was unavailable for " +
            $"{EnvironmentService.DisplayName(targetKind)}; preserving the saved launcher configuration.");
        return new LauncherRoutingResolution(false, null, "saved-launcher-config");
    }

    public static bool TryNormalizeServerUrl(string? value, out string normalized)
    {
        normalized = "";
        var candidate = (value ?? "").Trim();
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrWhiteSpace(uri.Host)) return false;
        if (!string.IsNullOrWhiteSpace(uri.UserInfo)) return false;
        normalized = candidate.TrimEnd('/');
        return normalized.Length > 0;
    }
}
