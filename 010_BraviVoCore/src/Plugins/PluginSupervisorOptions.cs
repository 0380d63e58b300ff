/*
 * Init-only supervisor settings with defaults for restart limits, backoff, timeouts, clock and
 * identity strings; the three channel timings start from PluginChannelLimits values.
 */
namespace BraviVo.Core.Plugins;

public sealed class PluginSupervisorOptions
{
    public int MaxRestarts { get; init; } = 3;
    public TimeSpan RestartWindow { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Waits 2^(n-1) seconds with n capped at 4: attempt 1 waits 1s, 2 waits 2s, 3 waits 4s, and 4
    /// or more waits 8s.
    /// </summary>
    public Func<int, TimeSpan> Backoff { get; init; } = attempt =>
        TimeSpan.FromSeconds(Math.Pow(2, Math.Min(attempt, 4) - 1));
    public TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Replaceable clock function; the default returns the current UTC time.
    /// </summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    public TimeSpan HandshakeTimeout { get; init; } = PluginChannelLimits.HandshakeTimeout;
    public TimeSpan HeartbeatInterval { get; init; } = PluginChannelLimits.HeartbeatInterval;
    public TimeSpan HeartbeatDeadline { get; init; } = PluginChannelLimits.HeartbeatDeadline;
    public string OfficeId { get; init; } = Guid.Empty.ToString();
    public string UserId { get; init; } = Guid.Empty.ToString();
    public string Theme { get; init; } = "acik";
    public TimeSpan HealthSilence { get; init; } = TimeSpan.FromSeconds(60);
}
