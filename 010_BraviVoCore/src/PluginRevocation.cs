/*
 * Holds one parsed revocation: plugin id, highest affected version, action and code.
 */
namespace BraviVo.Core;

public sealed record PluginRevocation(string Id, string UpToVersion, string Action, string Code);
