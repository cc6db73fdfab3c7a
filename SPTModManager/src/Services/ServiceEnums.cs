/*
 * Enums that label the Fika role of an installation, the outcome of a bridge check, and which
 * environment is targeted.
 */
namespace SPTModManager.Services;

/// <summary>Fika installation role.</summary>
public enum FikaInstallationRole
{
    /// <summary>
    /// Client is zero, so an unset role reads as Client.
    /// </summary>
    Client = 0,
    HeadlessUnverified = 1,
    HeadlessVerified = 2,
    HeadlessConfigurationError = 3,
}

/// <summary>Bridge ensure action.</summary>
public enum ProfileBridgeEnsureAction
{
    Unchanged = 0,
    Installed = 1,
    Updated = 2,
    Skipped = 3,
    Failed = 4,
}

/// <summary>Environment kind.</summary>
public enum EvrivoEnvironmentKind
{
    Main = 0,
    RaidSeason = 1,
}
