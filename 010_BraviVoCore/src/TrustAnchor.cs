namespace BraviVo.Core;

/// <summary>
/// A pinned root/intermediate certificate, verified against <see cref="Sha256"/> at
/// load.
/// </summary>
public sealed record TrustAnchor(
    /// <summary>Stable, lowercase snake_case key (e.g. <c>"e_health_root"</c>). Contract v1.</summary>
    string                 Id,
    string                 Name,
    /// <summary>Lowercase hex of the SHA-256 of <see cref="Der"/>. Checked at load.</summary>
    string                 Sha256,
    /// <summary>DER-encoded certificate.</summary>
    byte[]                 Der,
    /// <summary>Provenance and where it was cross-checked — free prose, for a human.</summary>
    string                 Source,
    /// <summary>When someone last looked at it and believed it. Freshness, not precision.</summary>
    DateOnly               CheckedAt);
