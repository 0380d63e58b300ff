/*
 * Immutable per-session certificate observation: validity window, chain and revocation trust
 * states, a presence flag, and observation and expiry timestamps.
 */
namespace BraviVo.Core;

public sealed record CertificateEvidence(
    string SessionId,
    CertificateKind Kind,
    bool HardwareBound,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    TrustState Chain,
    TrustState Revocation,
    bool Present,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt);
