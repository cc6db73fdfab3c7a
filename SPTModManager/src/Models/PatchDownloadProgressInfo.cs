/*
 * Holds a download progress snapshot. Fraction is 0 while the total is unknown; otherwise 512 of
 * 2048 bytes gives 0.25.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SPTModManager.Models;

public sealed record PatchDownloadProgressInfo(
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond,
    bool IsComplete)
{
    public double Fraction => TotalBytes <= 0
        ? 0
        : Math.Clamp((double)BytesReceived / TotalBytes, 0, 1);
}
