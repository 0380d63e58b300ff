namespace BraviVo.Core;

/// <summary>
/// The data side of trust: an enrollment table, the root certificates, the ATR
/// patterns, and the policy-OID crosswalk.
///
/// <para>
/// This is the signed, versioned, countersigned artifact.
/// </para>
/// </summary>
public sealed record ProviderCatalog(
    long                      Sequence,
    IReadOnlyList<ProviderProfile> Providers,
    IReadOnlyList<PolicyMapping>   CertificatePolicies)
{
    /// <summary>The default: nothing registered yet.</summary>
    public static ProviderCatalog Empty { get; } = new(0, [], []);

    /// <summary>
    /// Pinned roots and intermediates. Carried on the catalog the way every other
    /// piece flows — from the orchestrator, signed, under the catalog signature.
    ///
    /// <para>
    /// Empty until an orchestrator issues anchors.
    /// </para>
    /// </summary>
    public IReadOnlyList<TrustAnchor> TrustAnchors { get; init; } = [];

    /// <summary>
    /// ATR families recognized when the auid database doesn't. Internally coherent,
    /// never cryptographically verified, and therefore the most forgeable of the
    /// three pieces.
    /// </summary>
    public IReadOnlyList<CardFamilyAtrs> CardFamilies { get; init; } = [];
}
