namespace SPTModManager.Services;

public sealed record FikaServerRuntimeState(
    bool SptServerRunning,
    bool HeadlessManagerRunning,
    int HttpPort,
    IReadOnlyCollection<string> ConnectedPlayers)
{
    /// <summary>
    /// AnyRunning needs one process running, while FullStackRunning needs both.
    /// </summary>
    public bool AnyRunning => SptServerRunning || HeadlessManagerRunning;
    public bool FullStackRunning => SptServerRunning && HeadlessManagerRunning;
}
