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
    /// <summary>Still running, but no longer answering.</summary>
    Unresponsive,
}
