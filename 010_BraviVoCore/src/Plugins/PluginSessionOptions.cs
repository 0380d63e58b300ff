using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>Configuration for one plugin session. <see cref="Secret"/> is the
/// channel credential and <see cref="Log"/> is a Core diagnostic sink; neither is
/// meant for the plugin itself.</summary>
public sealed record PluginSessionOptions(
    string PluginId, string Version, string ManifestSha256, string SessionId,
    byte[] Secret, int ExpectedPid, CapabilityBroker Broker, PluginDbAccess? Db,
    string OfficeId, string? UserId, string Theme, IReadOnlyList<string> Permissions,
    IDiagnosticLog Log)
{
    /// <summary>
    /// Defaults come from PluginChannelLimits; init lets a single session override a timeout
    /// without changing the shared limits.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = PluginChannelLimits.HandshakeTimeout;
    public TimeSpan HeartbeatInterval { get; init; } = PluginChannelLimits.HeartbeatInterval;
    /// <summary>
    /// Deadline is separate from HeartbeatInterval, so the two can be tuned independently.
    /// </summary>
    public TimeSpan HeartbeatDeadline { get; init; } = PluginChannelLimits.HeartbeatDeadline;
    /// <summary>
    /// Up to this many strikes are tolerated within StrikeWindow; the window is measured with Now,
    /// so tests can advance time without sleeping.
    /// </summary>
    public int MaxStrikes { get; init; } = 3;
    public TimeSpan StrikeWindow { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>UTC clock source, injectable so the strike window is testable
    /// without sleeping.</summary>
    public Func<DateTimeOffset> Now { get; init; } = static () => DateTimeOffset.UtcNow;
}

/// <summary>A normalized plugin response. <see cref="Headers"/> is the JSON
/// object as received.</summary>
public sealed record PluginResponse(
    int Status, JsonElement Headers, byte[] Body);
