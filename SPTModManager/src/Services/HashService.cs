/*
 * Hashes a file by streaming it with async reads and a 1 MiB buffer, opened with FileShare.Read so
 * other readers can still open it. SHA-1 is returned as lowercase hex and SHA-256 as uppercase
 * hex, so string comparisons must match that case.
 */
using System.Security.Cryptography;

namespace SPTModManager.Services;

public static class HashService
{
    public static async Task<string> Sha1Async(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using var sha = SHA1.Create();
        var bytes = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(bytes).ToUpperInvariant();
    }
}
