/*
 * Byte-sized frame tags numbered from 1, so a zeroed byte matches none.
 */
namespace BraviVo.Core.Plugins;

public enum PluginFrameKind : byte
{
    Json = 1,
    JsonWithBody = 2,
    Heartbeat = 3,
}
