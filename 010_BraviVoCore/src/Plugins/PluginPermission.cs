/*
 * Enums for permission decisions and their source, import verdicts, and the stages of preparing a
 * plugin.
 */
namespace BraviVo.Core.Plugins;

public enum PluginPermissionDecision
{
    Granted,
    Denied,
    Revoked,
}

public enum PluginPermissionSource
{
    Install,
    Update,
    Settings,
}

public enum PluginImportVerdict
{
    None,
    Confirmed,
    Rejected,
}

public enum PluginPrepareStage
{
    Downloading,
    Verifying,
    Unpacking,
}
