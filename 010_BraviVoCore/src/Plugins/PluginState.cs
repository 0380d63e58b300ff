namespace BraviVo.Core.Plugins;

/// <summary>
/// Restarting is distinct from Starting, so a planned restart can be told apart from a first
/// launch.
/// </summary>
public enum PluginState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Restarting,
    Failed,
}
