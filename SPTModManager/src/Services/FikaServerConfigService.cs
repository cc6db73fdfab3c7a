using System.Collections.Concurrent;
using System.Text.Json;

namespace SPTModManager.Services;

/// <summary>
/// Reads the SPT server's listen address from SPT/SPT_Data/configs/http.json ("ip", "port") once
/// per install root; a missing or unreadable file gives port 6969 and no address.
/// </summary>
public static class FikaServerConfigService
{
    private const int DefaultPort = 6969;
    private static readonly ConcurrentDictionary<string, (string? Ip, int Port)> Endpoints = new(StringComparer.OrdinalIgnoreCase);

    public static int GetCachedSptHttpPort(string? installRoot = null, Action<string>? log = null)
        => GetCachedSptHttpEndpoint(installRoot, log).Port;

    /// <summary>Reads the file again, replacing what an earlier session cached for the root.</summary>
    public static void InitializeSptHttpPort(string installRoot, Action<string>? log)
        => Endpoints[Key(installRoot)] = Read(Key(installRoot), log);

    internal static (string? Ip, int Port) GetCachedSptHttpEndpoint(string? installRoot, Action<string>? log = null)
        => Endpoints.GetOrAdd(Key(installRoot), root => Read(root, log));

    private static string Key(string? installRoot) => SptInstallationValidator.Normalize(installRoot ?? AppPaths.InstallRoot);

    private static (string?, int) Read(string root, Action<string>? log)
    {
        var path = Path.Combine(root, "SPT", "SPT_Data", "configs", "http.json");
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var config = json.RootElement;
            return (config.TryGetProperty("ip", out var ip) ? ip.GetString() : null, config.GetProperty("port").GetInt32());
        }
        catch (Exception ex)
        {
            log?.Invoke($"⚠️ Could not read the SPT HTTP port from {path} ({ex.Message}); using {DefaultPort}.");
            return (null, DefaultPort);
        }
    }
}
