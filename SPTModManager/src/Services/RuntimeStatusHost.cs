/*
 * Opens one TCP listener for each distinct SPT HTTP endpoint of the configured main and
 * raid-season environments. It accepts connections in a background loop and answers each one with
 * a hand-written HTTP/1.1 reply carrying the JSON snapshot built by RuntimeStatusService. Nothing
 * is served until Start runs. Dispose stops the listeners, which ends each accept loop. A port
 * that cannot be bound is logged, and the remaining endpoints still get their listeners.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SPTModManager.Services;

/// <summary>
/// Serves the local runtime snapshot as JSON on GET <see cref="Route"/> beside each configured
/// environment's SPT server: on the "ip" of its http.json, at its HTTP port + 1, where
/// RuntimeStatusClientService asks. A port that another environment's SPT server uses is skipped.
/// </summary>
public sealed class RuntimeStatusHost : IDisposable
{
    public const string Route = "/evrivo/runtime-status";
    private readonly SettingsService _settings;
    private readonly Action<string> _log;
    private readonly List<TcpListener> _listeners = [];

    public RuntimeStatusHost(SettingsService settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public void Start()
    {
        // Environments whose SPT servers share a port collapse to one entry, so the same status
        // port is never bound twice.
        var endpoints = new[] { _settings.Settings.MainEnvironment, _settings.Settings.RaidSeasonEnvironment }
            .Where(p => p.Configured)
            .Select(p => FikaServerConfigService.GetCachedSptHttpEndpoint(p.InstallPath))
            .DistinctBy(e => e.Port).ToList();
        foreach (var (ip, sptPort) in endpoints)
        {
            var port = sptPort + 1;
            try
            {
                // Example: SPT servers on 6969 and 6970 give status port 6970 for the first, which
                // is the second's SPT port, so that one is skipped and logged.
                if (endpoints.Any(e => e.Port == port)) throw new InvalidOperationException("an SPT server uses this port");
                // An "ip" that does not parse as an address, such as a host name, makes the
                // listener bind on all interfaces.
                var listener = new TcpListener(IPAddress.TryParse(ip, out var address) ? address : IPAddress.Any, port);
                listener.Start();
                _listeners.Add(listener);
                _ = ServeAsync(listener);
            }
            catch (Exception ex)
            {
                _log($"⚠️ Runtime status is not published on port {port}: {ex.Message}");
            }
        }
    }

    private async Task ServeAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            // Stop on the listener makes the pending accept throw, and that ends this loop.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = RespondAsync(client);
        }
    }

    private async Task RespondAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, leaveOpen: true);
                var request = await reader.ReadLineAsync() ?? "";
                // The headers are read to their end so closing the socket does not reset the reply.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // The request line must be exactly GET, this path and a space, so a query string
                // or any other method gets a 404 with an empty body.
                var found = request.StartsWith("GET " + Route + " ", StringComparison.Ordinal);
                var body = found ? JsonSerializer.SerializeToUtf8Bytes(await RuntimeStatusService.BuildLocalSnapshotAsync(_settings)) : [];
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                AppLog.Write("Runtime status request failed: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        foreach (var listener in _listeners) listener.Stop();
        _listeners.Clear();
    }
}
