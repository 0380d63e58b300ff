namespace BraviVo.Core;

/// <summary>
/// ATR patterns for one smartcard / EID family — the *stable* half of card
/// recognition (<see cref="CardAtrMatcher"/>), distinct from the churny halves (auid
/// readers, PKCS#11 modules).
/// </summary>
public sealed record CardFamilyAtrs(
    /// <summary>
    /// Family key, lowercase snake_case (e.g. <c>"eid_mut"</c>). Contract v1 — a
    /// catalog's <see cref="ProviderProfile.CardFamily"/> names one of these.
    /// </summary>
    string                   Family,
    /// <summary>
    /// ATR patterns, each a hex string where <c>"??"</c> matches any byte.
    /// </summary>
    IReadOnlyList<string>    AtrPatterns,
    /// <summary>Provenance, as free prose, for a human reading the audit.</summary>
    string                   Source,
    /// <summary>Null until a real card has answered with this family.</summary>
    DateOnly?                LabVerifiedAt);
