/*
 * SetOperation and ClearOperation write a process-wide table of running operations, keyed by
 * environment id and compared case-insensitively. BuildLocalSnapshotAsync reads that table for
 * both environments and falls back to checking whether their executables are running.
 */
using System.Collections.Concurrent;
using SPTModManager.Models;

namespace SPTModManager.Services;

/// <summary>
/// A running EVRIVO operation on an environment shows instead of its process states; without one,
/// SPT.Server.exe and FikaHeadlessManager.exe of the environment's root show online or offline.
/// </summary>
public static class RuntimeStatusService
{
    private static readonly ConcurrentDictionary<string, RuntimeOperationKind> Operations = new(StringComparer.OrdinalIgnoreCase);

    public static TimeSpan RemoteStaleAfter { get; } = TimeSpan.FromSeconds(15);

    public static void SetOperation(string environmentId, RuntimeOperationKind kind) => Operations[environmentId] = kind;

    public static void ClearOperation(string environmentId) => Operations.TryRemove(environmentId, out _);

    public static Task<RuntimeStatusEnvelope> BuildLocalSnapshotAsync(SettingsService settings) => Task.FromResult(new RuntimeStatusEnvelope
    {
        Main = Build(EnvironmentService.MainId, settings.Settings.MainEnvironment),
        RaidSeason = Build(EnvironmentService.RaidSeasonId, settings.Settings.RaidSeasonEnvironment)
    });

    private static EnvironmentRuntimeStatus Build(string environmentId, EnvironmentProfileSettings profile)
    {
        // An unconfigured environment gives a default status without any process checks.
        if (!profile.Configured) return new();
        // An operation kind with no display state maps to null, so the process states show as if
        // no operation were running.
        var operation = Operations.TryGetValue(environmentId, out var kind) ? kind switch
        {
            RuntimeOperationKind.Starting => RuntimeDisplayStates.Starting,
            RuntimeOperationKind.Restarting => RuntimeDisplayStates.Restarting,
            RuntimeOperationKind.Stopping => RuntimeDisplayStates.Stopping,
            RuntimeOperationKind.InstallingMods => RuntimeDisplayStates.InstallingMods,
            _ => null
        } : null;
        string State(string file) => FikaServerRuntimeService.IsExecutableRunning(Path.Combine(profile.InstallPath, file))
            ? RuntimeDisplayStates.Online
            : RuntimeDisplayStates.Offline;
        // A single operation overrides both Server and Headless. The server executable is looked
        // for at SPT\SPT.Server.exe under the install path.
        return new() { Server = operation ?? State(Path.Combine("SPT", "SPT.Server.exe")), Headless = operation ?? State("FikaHeadlessManager.exe") };
    }
}
