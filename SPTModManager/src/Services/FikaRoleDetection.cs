namespace SPTModManager.Services;

/// <summary>
/// Result of detecting whether an SPT installation is a normal FIKA player client or a
/// headless/server installation.
/// </summary>
public sealed record FikaRoleDetection(
    FikaInstallationRole Role,
    bool CoreDetected,
    bool HeadlessDetected,
    string ProfileFile,
    string ProfileId,
    string Message);
