/*
 * Immutable record of an installation plus a session id, secret bytes and mode string.
 */
namespace BraviVo.Core.Plugins;

public sealed record PluginLaunchRequest(PluginInstallation Installation, string SessionId,
    byte[] Secret, string Mode);
