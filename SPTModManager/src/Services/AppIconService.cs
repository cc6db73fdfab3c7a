/*
 * Returns a filesystem path to the application icon by copying the embedded icon resource into an
 * Assets folder under the local app directory, rewriting it only when its bytes differ. If the
 * resource is absent or any step fails, it returns the icon file beside the executable, or null
 * when that file is missing too.
 */
using System.IO;

namespace SPTModManager.Services;

public static class AppIconService
{
    private const string ResourceName = "AppIcon.ico";

    public static string? GetIconPath()
    {
        try
        {
            var assetsDirectory = Path.Combine(AppPaths.LocalAppDirectory, "Assets");
            Directory.CreateDirectory(assetsDirectory);
            var iconPath = Path.Combine(assetsDirectory, ResourceName);

            using var resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (resource is null)
                return ExistingBundledPath();

            using var bufferedStream = new MemoryStream();
            resource.CopyTo(bufferedStream);
            var bytes = bufferedStream.ToArray();
            if (File.Exists(iconPath))
            {
                try
                {
                    // An existing file that cannot be read is ignored by the empty catch, so the
                    // code falls through and overwrites it.
                    if (File.ReadAllBytes(iconPath).AsSpan().SequenceEqual(bytes))
                        return iconPath;
                }
                catch
                {
                }
            }

            File.WriteAllBytes(iconPath, bytes);
            return iconPath;
        }
        catch
        {
            return ExistingBundledPath();
        }
    }

    private static string? ExistingBundledPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", ResourceName);
        return File.Exists(path) ? path : null;
    }
}
