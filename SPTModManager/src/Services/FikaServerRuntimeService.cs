/*
 * Finds, starts, stops and restarts the SPT server and the Fika headless manager as local
 * processes, and rebuilds the list of connected players from the newest SPT log. A process counts
 * as running only if its main module path matches the configured executable path, so a same-named
 * executable in another folder does not count. Starting launches the server first and polls its
 * HTTP port on loopback until a TCP connection succeeds, and only then launches the manager.
 * Stopping goes in the reverse order and can refuse while players are connected. The
 * post-operation and failure-restore methods take a GetState snapshot from before a file operation
 * and use it to decide what to start afterwards. Each status message goes both to the optional
 * callback and to AppLog through Emit.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SPTModManager.Models;
using SPTModManager.Services;

namespace SPTModManager.Services;

public static class FikaServerRuntimeService
{
    /// <summary>
    /// The port comes from cached config. Building the player list reads a log file, so it is
    /// skipped unless includePlayers is true, and an empty array is used instead.
    /// </summary>
    public static FikaServerRuntimeState GetState(bool includePlayers = false)
    {
        var port = FikaServerConfigService.GetCachedSptHttpPort(null, null);
        var serverRunning = IsExecutableRunning(AppPaths.SptServerExecutable);
        var managerRunning = IsExecutableRunning(AppPaths.FikaHeadlessManagerExecutable);
        return new FikaServerRuntimeState(
            serverRunning,
            managerRunning,
            port,
            includePlayers ? GetConnectedPlayers() : Array.Empty<string>());
    }

    public static bool IsExecutableRunning(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        string normalized;
        // A blank path or one that cannot be resolved counts as not running rather than throwing.
        try { normalized = Path.GetFullPath(fullPath); }
        catch { return false; }

        // Processes are first matched by file name without extension, then narrowed by full path
        // inside the loop.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(normalized));
        foreach (var process in processes)
        {
            try
            {
                // Reading MainModule can throw, for example for processes owned by another user.
                // The empty catch treats such a process as not matching.
                var module = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(module) && string.Equals(Path.GetFullPath(module), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    // On a match the loop stops early, so every process from the lookup is
                    // disposed here. Without a match, each one is disposed by the finally as the
                    // loop passes it.
                    Array.ForEach(processes, p => p.Dispose());
                    return true;
                }
            }
            catch
            {
            }
            finally { process.Dispose(); }
        }
        return false;
    }

    public static IReadOnlyCollection<string> GetConnectedPlayers()
    {
        var logDir = Path.Combine(AppPaths.InstallRoot, "SPT", "user", "logs", "spt");
        if (!Directory.Exists(logDir)) return Array.Empty<string>();
        string? latest = null;
        try
        {
            // Picks the log with the newest last-write time. An IO error leaves latest null, so
            // the result is empty.
            latest = Directory.GetFiles(logDir, "spt*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch { }
        if (latest is null) return Array.Empty<string>();

        // Replays the log in order so the last event for each name wins. For example, connected,
        // then disconnected, then connected ends as connected. Keys ignore case, so "Bob" and
        // "bob" share one entry.
        var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in File.ReadLines(latest))
            {
                var m = ConnectedRegex.Match(line);
                if (m.Success)
                {
                    var name = m.Groups["name"].Value.Trim();
                    // Names like headless_ab12 are never marked connected, so the headless client
                    // does not count as a player. A disconnect line for such a name only records
                    // "disconnected", which the final filter drops.
                    if (!HeadlessProfileRegex.IsMatch(name)) state[name] = "connected";
                    continue;
                }
                m = DisconnectedRegex.Match(line);
                if (m.Success)
                {
                    var name = m.Groups["name"].Value.Trim();
                    state[name] = "disconnected";
                }
            }
        }
        catch { }
        return state.Where(x => x.Value == "connected").Select(x => x.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Refuses unless the environment is in server mode and both executables exist. Each start is
    /// skipped if that executable is already running.
    /// </summary>
    public static async Task<bool> StartStackAsync(Action<string>? log = null, CancellationToken ct = default)
    {
        if (!AppPaths.IsServerMode)
        {
            Emit(log, "⛔ Fika server start blocked — the active environment is not verified as a headless server.");
            return false;
        }

        if (!File.Exists(AppPaths.SptServerExecutable))
        {
            Emit(log, "❌ Cannot start SPT.Server.exe — file not found: " + AppPaths.SptServerExecutable);
            return false;
        }

        if (!File.Exists(AppPaths.FikaHeadlessManagerExecutable))
        {
            Emit(log, "❌ Cannot start FikaHeadlessManager.exe — file not found: " + AppPaths.FikaHeadlessManagerExecutable);
            return false;
        }

        // Stays null when the server was already running. It is set only when this call launches
        // the server, and the port wait disposes it.
        Process? serverProcess = null;
        if (!IsExecutableRunning(AppPaths.SptServerExecutable))
        {
            if (!TryStartExecutable(AppPaths.SptServerExecutable, "SPT.Server.exe", log, out serverProcess)) return false;
        }
        else
        {
            Emit(log, "ℹ️ SPT.Server.exe is already running for the selected environment.");
        }

        var port = FikaServerConfigService.GetCachedSptHttpPort(null, log);
        Emit(log, $"⏳ Waiting for SPT HTTP port {port} before starting FikaHeadlessManager. No fixed startup timeout; EVRIVO will continue while SPT.Server.exe is running.");
        // There is no timeout. Only cancellation or the server exiting ends the wait early, so the
        // manager never starts before the server's port accepts connections.
        if (!await WaitForPortWhileProcessRunningAsync("127.0.0.1", port, AppPaths.SptServerExecutable, serverProcess, log, ct))
        {
            Emit(log, $"❌ SPT.Server.exe exited before HTTP port {port} opened — FikaHeadlessManager.exe was not started.");
            return false;
        }

        if (!IsExecutableRunning(AppPaths.FikaHeadlessManagerExecutable))
        {
            if (!StartExecutable(AppPaths.FikaHeadlessManagerExecutable, "FikaHeadlessManager.exe", log)) return false;
        }
        else
        {
            Emit(log, "ℹ️ FikaHeadlessManager.exe is already running for the selected environment.");
        }
        return true;
    }

    /// <summary>
    /// Has no upfront file check; TryStartExecutable checks the path itself. The result is the
    /// port-wait result, so true means the HTTP port opened.
    /// </summary>
    public static async Task<bool> StartSptOnlyAsync(Action<string>? log = null, CancellationToken ct = default)
    {
        if (!AppPaths.IsServerMode)
        {
            Emit(log, "⛔ SPT server start blocked — the active environment is not verified as a headless server.");
            return false;
        }

        Process? serverProcess = null;
        if (!IsExecutableRunning(AppPaths.SptServerExecutable))
        {
            if (!TryStartExecutable(AppPaths.SptServerExecutable, "SPT.Server.exe", log, out serverProcess)) return false;
        }
        else
        {
            Emit(log, "ℹ️ SPT.Server.exe is already running for the selected environment.");
        }

        var port = FikaServerConfigService.GetCachedSptHttpPort(null, log);
        Emit(log, $"⏳ Waiting for SPT HTTP port {port}. No fixed startup timeout; EVRIVO will continue while SPT.Server.exe is running.");
        return await WaitForPortWhileProcessRunningAsync("127.0.0.1", port, AppPaths.SptServerExecutable, serverProcess, log, ct);
    }

    public static async Task<bool> StopStackAsync(Action<string>? log = null, bool blockWhenPlayersConnected = true, CancellationToken ct = default)
    {
        if (!AppPaths.IsServerMode)
        {
            Emit(log, "⛔ Fika server stop blocked — the active environment is not verified as a headless server.");
            return false;
        }

        // Players are checked only while the server runs, so a stale log from a stopped server
        // cannot block the stop.
        if (blockWhenPlayersConnected && IsExecutableRunning(AppPaths.SptServerExecutable))
        {
            var players = GetConnectedPlayers();
            if (players.Count > 0)
            {
                Emit(log, "⛔ Server stop blocked — players connected: " + string.Join(", ", players));
                return false;
            }
        }

        ct.ThrowIfCancellationRequested();

        // Always stop Headless Manager first. A manager can keep restarting/recycling the server
        // process; killing the server first can leave the launcher restarting it.
        if (IsExecutableRunning(AppPaths.FikaHeadlessManagerExecutable))
        {
            Emit(log, "🛑 Stopping FikaHeadlessManager.exe: " + AppPaths.FikaHeadlessManagerExecutable);
            // The close runs on the thread pool so the caller is not blocked. The method returns
            // true without re-checking that either process actually exited.
            await Task.Run(() => WindowsIntegrationService.GracefulCloseExecutable(AppPaths.FikaHeadlessManagerExecutable, 2_000), ct);
        }
        else
        {
            Emit(log, "ℹ️ FikaHeadlessManager.exe is already stopped.");
        }

        ct.ThrowIfCancellationRequested();

        if (IsExecutableRunning(AppPaths.SptServerExecutable))
        {
            Emit(log, "🛑 Stopping SPT.Server.exe: " + AppPaths.SptServerExecutable);
            await Task.Run(() => WindowsIntegrationService.GracefulCloseExecutable(AppPaths.SptServerExecutable, 2_000), ct);
        }
        else
        {
            Emit(log, "ℹ️ SPT.Server.exe is already stopped.");
        }

        return true;
    }

    public static async Task<bool> RestartStackAsync(Action<string>? log = null, bool blockWhenPlayersConnected = true, CancellationToken ct = default)
    {
        // If the stop is refused, for example because players are connected, no start is
        // attempted.
        if (!await StopStackAsync(log, blockWhenPlayersConnected, ct)) return false;
        return await StartStackAsync(log, ct);
    }

    /// <summary>
    /// Runs after a file operation. "always-start" starts the stack even if EVRIVO did not stop it.
    /// "leave-stopped" and the default only act on state EVRIVO itself changed.
    /// </summary>
    public static async Task ApplyPostOperationPolicyAsync(string? policy, FikaServerRuntimeState before, bool serverWasTakenOfflineForOperation, Action<string>? log = null, CancellationToken ct = default)
    {
        // The policy is normalized first, so case labels compare against canonical values.
        policy = ServerPostUpdatePolicies.Normalize(policy);
        switch (policy)
        {
            case ServerPostUpdatePolicies.AlwaysStart:
                Emit(log, "▶️ Server post-update policy: Always start server.");
                await StartStackAsync(log, ct);
                break;
            // This guarded case must come before the unguarded LeaveStopped case. Otherwise the
            // unguarded case would catch both.
            case ServerPostUpdatePolicies.LeaveStopped when serverWasTakenOfflineForOperation:
                Emit(log, "⏹️ Server post-update policy: Leave server stopped after file changes.");
                break;
            case ServerPostUpdatePolicies.LeaveStopped:
                Emit(log, "ℹ️ Server post-update policy: Leave stopped; EVRIVO did not stop a running server for this operation, so current state is unchanged.");
                break;
            default:
                Emit(log, "↩️ Server post-update policy: Restore previous state.");
                if (!serverWasTakenOfflineForOperation)
                {
                    Emit(log, "ℹ️ EVRIVO did not take the server offline, so there is no runtime state to restore.");
                    return;
                }
                // Both running restarts the full stack, and server only restarts SPT alone.
                // Manager only also restarts the full stack, because the manager waits on the
                // server's port.
                if (before.SptServerRunning && before.HeadlessManagerRunning)
                    await StartStackAsync(log, ct);
                else if (before.SptServerRunning)
                    await StartSptOnlyAsync(log, ct);
                else if (before.HeadlessManagerRunning)
                {
                    Emit(log, "⚠️ Previous state had Headless Manager running without SPT.Server; restoring the full server stack.");
                    await StartStackAsync(log, ct);
                }
                else
                    Emit(log, "⏹️ Server was stopped before the operation; leaving it stopped.");
                break;
        }
    }

    /// <summary>
    /// Does nothing unless EVRIVO took the server offline and something was running before. Restores
    /// with the same mapping as the default post-update policy, without logging.
    /// </summary>
    public static async Task RestorePreviousStateAfterFailureAsync(FikaServerRuntimeState before, bool serverWasTakenOfflineForOperation, Action<string>? log = null, CancellationToken ct = default)
    {
        // Nothing is started when EVRIVO did not stop the server, or when nothing was running
        // before the operation.
        if (!serverWasTakenOfflineForOperation || !before.AnyRunning) return;
        Emit(log, "⚠️ Server operation did not complete successfully — restoring the runtime state that existed before the operation.");
        if (before.SptServerRunning && before.HeadlessManagerRunning)
            await StartStackAsync(log, ct);
        else if (before.SptServerRunning)
            await StartSptOnlyAsync(log, ct);
        else if (before.HeadlessManagerRunning)
            await StartStackAsync(log, ct);
    }

    /// <summary>
    /// Polls every 250 ms until no matching process remains. Returns false once the deadline
    /// passes, and cancellation throws.
    /// </summary>
    private static async Task<bool> WaitForExecutableExitAsync(string path, string displayName, TimeSpan timeout, Action<string>? log, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (IsExecutableRunning(path))
        {
            ct.ThrowIfCancellationRequested();
            if (DateTime.UtcNow >= deadline)
            {
                Emit(log, "❌ Timed out waiting for " + displayName + " to exit.");
                return false;
            }
            await Task.Delay(250, ct);
        }
        return true;
    }

    /// <summary>
    /// Used when the caller has no further use for the process handle, so the handle is disposed
    /// immediately.
    /// </summary>
    private static bool StartExecutable(string path, string displayName, Action<string>? log)
    {
        if (!TryStartExecutable(path, displayName, log, out var process)) return false;
        process?.Dispose();
        return true;
    }

    private static bool TryStartExecutable(string path, string displayName, Action<string>? log, out Process? process)
    {
        process = null;
        try
        {
            if (!File.Exists(path))
            {
                Emit(log, "❌ Cannot start " + displayName + " — file not found: " + path);
                return false;
            }
            Emit(log, "▶️ Starting " + displayName + ": " + path);
            // The working directory is the executable's own folder, so the program resolves
            // relative paths from there. Process.Start can return null when launching through the
            // shell.
            process = Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path)!,
                UseShellExecute = true
            });
            if (process is null)
            {
                Emit(log, "❌ Windows did not return a process for " + displayName + ".");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // On failure the out value is always null, so callers never receive a half-started
            // handle.
            process?.Dispose();
            process = null;
            Emit(log, "❌ Failed to start " + displayName + ": " + ex.Message);
            AppLog.Write($"Failed to start '{path}': {ex}");
            return false;
        }
    }

    /// <summary>
    /// Each pass tries one TCP connect. If that fails, it checks that the server is still alive and
    /// then waits one second. The result is true once the port accepts a connection and false once
    /// the server is gone.
    /// </summary>
    private static async Task<bool> WaitForPortWhileProcessRunningAsync(
        string host,
        int port,
        string processPath,
        Process? startedProcess,
        Action<string>? log,
        CancellationToken ct)
    {
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(host, port, ct);
                    Emit(log, $"✅ SPT HTTP port {port} is open.");
                    return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // Port is not open yet.
                }

                bool running;
                // The launched process's handle is preferred. If reading HasExited throws, or this
                // call did not launch the server, the path-based scan decides instead.
                if (startedProcess is not null)
                {
                    try { running = !startedProcess.HasExited; }
                    catch { running = IsExecutableRunning(processPath); }
                }
                else
                {
                    running = IsExecutableRunning(processPath);
                }
                if (!running) return false;

                await Task.Delay(1_000, ct);
            }
        }
        finally
        {
            // The handle is disposed on every exit path, whether the method returns true, returns
            // false or is cancelled.
            startedProcess?.Dispose();
        }
    }

    /// <summary>
    /// The name is the first run of characters after "player:" up to a space or "(". For example,
    /// "[ws] player: Alice (x) has connected" gives Alice.
    /// </summary>
    private static readonly Regex ConnectedRegex = new(@"\[\s*ws\s*\]\s*player:\s*(?<name>[^\s(]+).*has connected", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DisconnectedRegex = new(@"\[\s*ws\s*\]\s*player:\s*(?<name>[^\s(]+).*has disconnected", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the whole name, so a name like headless_01 is excluded but a name like xheadless_01
    /// is not.
    /// </summary>
    private static readonly Regex HeadlessProfileRegex = new(@"^headless_[a-z0-9]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The message is always written to AppLog, even when no callback is given.
    /// </summary>
    private static void Emit(Action<string>? log, string message)
    {
        log?.Invoke(message);
        AppLog.Write(message);
    }
}
