namespace BraviVo.Core;

/// <summary>
/// One timestamped readiness answer (U-05 F-07). Constructed only by the owning
/// repository/adapter and read-only elsewhere. Silence is never <see cref="CheckState.Pass"/>.
/// Persistence layout: SDD §19.7.
/// </summary>
public sealed record CheckEvidence(
    string Id,
    CheckState State,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt,
    string Source,
    string MessageCode)
{
    /// <summary>Fresh iff <c>ObservedAt &lt;= now &lt; ExpiresAt</c> (SDD §19.7).</summary>
    public bool IsFresh(DateTimeOffset now) => ObservedAt <= now && now < ExpiresAt;
}
