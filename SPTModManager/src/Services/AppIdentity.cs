/*
 * Exposes fixed product identifiers and a version string that is resolved once, when the type is
 * first used.
 */
using System.Reflection;

namespace SPTModManager.Services;

public static class AppIdentity
{
    public const string ProductName = "SPT Mod Manager";
    public const string ProgramId = "EVRIVO";
    public const string CanonicalFileName = "SPT Mod Manager.exe";
    public static bool IsPrerelease => Version.Contains('-');

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];

        var version = assembly.GetName().Version;
        return version is null
            ? "0.0.0"
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    public static string Version { get; } = ResolveVersion();
}
