/*
 * Bundles register records, notice marks, thresholds, a hash key, the auto-add flag and a creation
 * time as backup content. ToString reports only the two counts.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>The deterministic, storage-free backup content wrapper.</summary>
public sealed record RegisterBackupContent(
    IReadOnlyList<RegisterRecord> Records,
    IReadOnlyList<NoticeMark> Notices,
    RegisterThresholds Thresholds,
    string HashKey,
    bool AutoAdd,
    DateTimeOffset CreatedAt)
{
    public override string ToString() => $"RegisterBackupContent {{ Records = {Records.Count}, Notices = {Notices.Count} }}";
}
