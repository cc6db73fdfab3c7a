namespace SPTModManager.Services;

/// <summary>
/// Installs the Profile Bridge plugin embedded in the manager into a client, or replaces a copy
/// whose bytes differ from it.
/// </summary>
public static class ProfileBridgeCompanionService
{
    private const string ResourceName = "EVRIVO.ProfileBridge.dll";

    public sealed record EnsureResult(bool Success, ProfileBridgeEnsureAction Action, string Message, string DestinationPath, Exception? Exception = null);

    public static async Task<EnsureResult> EnsureAsync(string installRoot)
    {
        // The destination is <root>/BepInEx/plugins/EVRIVOProfileBridge/EVRIVO.ProfileBridge.dll.
        var destination = Path.Combine(installRoot, "BepInEx", "plugins", "EVRIVOProfileBridge", ResourceName);
        try
        {
            if (!Directory.Exists(installRoot))
                throw new DirectoryNotFoundException("The installation folder does not exist: " + installRoot);
            // The resource is read whole into memory so it can be compared with, and written as,
            // one byte array.
            using var buffer = new MemoryStream();
            await using (var stream = typeof(ProfileBridgeCompanionService).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("The embedded Profile Bridge is missing: " + ResourceName))
                await stream.CopyToAsync(buffer);
            var payload = buffer.ToArray();
            var existed = File.Exists(destination);
            // A byte-for-byte match returns Unchanged without writing. Any difference, older or
            // newer, is overwritten.
            if (existed && (await File.ReadAllBytesAsync(destination)).AsSpan().SequenceEqual(payload))
                return new(true, ProfileBridgeEnsureAction.Unchanged, "The Profile Bridge is already current.", destination);

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await File.WriteAllBytesAsync(destination, payload);
            return existed
                ? new(true, ProfileBridgeEnsureAction.Updated, "The Profile Bridge was updated.", destination)
                : new(true, ProfileBridgeEnsureAction.Installed, "The Profile Bridge was installed.", destination);
        }
        catch (Exception ex)
        {
            // Every failure, including a missing install folder or missing resource, comes back as
            // Failed with its exception rather than thrown.
            return new(false, ProfileBridgeEnsureAction.Failed, "The Profile Bridge could not be installed: " + ex.Message, destination, ex);
        }
    }
}
