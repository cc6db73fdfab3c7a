namespace SPTModManager.Services;

public sealed class ModSyncStats
{
    /// <summary>
    /// These are public fields rather than properties, so counters can be passed by ref or
    /// incremented in place.
    /// </summary>
    public int Downloaded, UpToDate, Scanned, FastSkipped, Deleted, WouldDownload, WouldDelete;
}

public sealed record ModSyncResult(bool Success, bool FullVerify, bool Simulation, ModSyncStats Stats);
