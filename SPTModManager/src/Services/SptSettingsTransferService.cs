/*
 * Inspect resolves both settings folders and reports on them without touching any files. Copy runs
 * Inspect again, refuses when both roots are the same path, and then mirrors the source tree file
 * by file. A missing folder counts as empty rather than as an error.
 */
namespace SPTModManager.Services;

public sealed record SptSettingsTransferInspection(string? Error, bool SourceAvailable, string SourcePath, string DestinationPath, int DestinationFileCount);

public sealed record SptSettingsTransferResult(int FilesCopied, int FilesOverwritten);

/// <summary>
/// Copies only SPT\user\sptSettings from one installation to another; files of the same name are
/// overwritten, others are left in place.
/// </summary>
public static class SptSettingsTransferService
{
    public static SptSettingsTransferInspection Inspect(string sourceRoot, string destinationRoot)
    {
        var source = SettingsFolder(sourceRoot);
        var destination = SettingsFolder(destinationRoot);
        var error = SptInstallationValidator.SamePath(sourceRoot, destinationRoot) ? "SPT FIKA and Raid Season use the same installation folder." : null;
        // SourceAvailable is true only when the source holds at least one file, in any subfolder.
        return new(error, Files(source).Any(), source, destination, Files(destination).Count());
    }

    public static SptSettingsTransferResult Copy(string sourceRoot, string destinationRoot)
    {
        var inspection = Inspect(sourceRoot, destinationRoot);
        if (inspection.Error is not null) throw new InvalidOperationException(inspection.Error);
        int copied = 0, overwritten = 0;
        foreach (var file in Files(inspection.SourcePath))
        {
            // Relative paths keep subfolders: source\a\b.json lands at destination\a\b.json.
            var target = Path.Combine(inspection.DestinationPath, Path.GetRelativePath(inspection.SourcePath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // This check runs before the copy, so FilesOverwritten counts only files that already
            // existed, while FilesCopied counts every source file.
            if (File.Exists(target)) overwritten++;
            File.Copy(file, target, true);
            copied++;
        }
        return new(copied, overwritten);
    }

    private static string SettingsFolder(string root) => Path.Combine(SptInstallationValidator.Normalize(root), "SPT", "user", "sptSettings");

    private static IEnumerable<string> Files(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories) : [];
}
