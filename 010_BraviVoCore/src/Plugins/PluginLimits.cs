/*
 * Fixed numeric caps for plugins, plus a check on whether a manifest uses PostgreSQL.
 */
namespace BraviVo.Core.Plugins;

public static class PluginLimits
{
    public const int MaxRunning = 4;
    public const int MaxLivePages = 4;
    public const int AppConnections = 3;

    public static bool UsesDatabaseSlot(PluginManifest manifest)
        => manifest.Data.Engine == AppDataEngine.Postgresql;
}
