using System.Net.Http.Json;
using SPTModManager.Models;

namespace SPTModManager.Services;

public sealed class RuntimeStatusClientService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly SptLauncherService _launcher = new();

    /// <summary>
    /// Asks the server of the active environment's launcher config, the URL launcher routing keeps
    /// current, at its port + 1 (see RuntimeStatusHost); null when it cannot be reached.
    /// </summary>
    public async Task<RuntimeStatusEnvelope?> GetSnapshotAsync()
    {
        try
        {
            _launcher.LoadConfig();
            var server = new Uri(_launcher.ServerUrl);
            return await _http.GetFromJsonAsync<RuntimeStatusEnvelope>(new UriBuilder("http", server.Host, server.Port + 1, RuntimeStatusHost.Route).Uri);
        }
        catch
        {
            return null;
        }
    }
}
