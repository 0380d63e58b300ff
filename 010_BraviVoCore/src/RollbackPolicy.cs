namespace BraviVo.Core;

/// <summary>
/// R3 rollback policy. SDD §17.2 names the runtime target state <c>RollbackUnsupported</c>;
/// we surface it as decision/failure codes
/// (<c>ROLLBACK_NOT_SUPPORTED</c>, <c>ROLLBACK_MANUAL_ONLY</c>, <c>DOWNGRADE_BLOCKED</c>).
/// </summary>
public static class RollbackPolicy
{
    /// <returns>
    /// <c>(decision-allowed, failure-code-when-not)</c>. v1 never allows a rollback; the
    /// failure code names the first check that stopped it.
    /// </returns>
    public static (bool Allowed, string FailureCode) Evaluate(
        RollbackSupport support,
        string installedVersion,
        string targetVersion,
        IReadOnlyCollection<string> blockedVersions,
        bool targetApprovedInVerifiedCatalog)
    {
        // Checks run in fixed order; the first failing one supplies the code.
        if (support == RollbackSupport.NotSupported)
        {
            return (false, "ROLLBACK_NOT_SUPPORTED");
        }

        if (targetVersion is null)
        {
            return (false, "ROLLBACK_TARGET_UNKNOWN");
        }

        // A blocked version is refused before catalog approval is consulted, so a target that is
        // both blocked and unapproved reports DOWNGRADE_BLOCKED.
        if (blockedVersions.Contains(targetVersion))
        {
            return (false, "DOWNGRADE_BLOCKED");
        }

        if (!targetApprovedInVerifiedCatalog)
        {
            return (false, "ROLLBACK_TARGET_UNVERIFIED");
        }

        // A version string the comparer cannot parse becomes a refusal code instead of an
        // exception.
        int comparison;
        try
        {
            comparison = NumericVersionComparer.Compare(targetVersion, installedVersion);
        }
        catch (FormatException)
        {
            return (false, "ROLLBACK_VERSION_UNKNOWN");
        }

        // Only a target strictly older than the installed version counts as a rollback; an equal
        // or newer target is refused here whatever the other checks said.
        if (comparison >= 0)
        {
            return (false, "NOT_A_ROLLBACK");
        }

        // The decision-shaped surface remains so a future release can move "is allowed"
        // from "false" without rewriting callers.
        return support == RollbackSupport.ManualOnly
            ? (false, "ROLLBACK_MANUAL_ONLY")
            : (false, "ROLLBACK_R3_GUIDED_ONLY_IN_V1");
    }
}
