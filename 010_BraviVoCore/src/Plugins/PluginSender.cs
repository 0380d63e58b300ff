/*
 * Marks which side of the host-plugin link something came from.
 */
namespace BraviVo.Core.Plugins;

public enum PluginSender { Host, Plugin }
