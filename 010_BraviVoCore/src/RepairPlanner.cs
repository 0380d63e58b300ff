/*
 * Builds repair plans of ordered actions, plus consent records that point at a plan by id and
 * hash, and computes a SHA-256 hex fingerprint of a plan from a canonical text form. The text
 * covers the plan id, both timestamps and every action field in list order, so changing any of
 * them, or reordering actions, changes the hash.
 */
using System.Text;

namespace BraviVo.Core;

public sealed record PlannedAction(
    int Sequence,
    string PackageId,
    string Action,
    RiskLevel Risk,
    string Version,
    string Sha256,
    string Publisher,
    bool RequiresElevation,
    bool MayRequireReboot,
    RollbackSupport Rollback,
    IReadOnlyList<string> AffectedProfiles,
    IReadOnlyList<string> ProcessesToClose);

public sealed record RepairPlan(
    string PlanId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<PlannedAction> Actions)
{
    /// <summary>
    /// Recomputed on every read rather than stored.
    /// </summary>
    public string Hash => RepairPlans.Hash(this);
}

public sealed record Consent(
    string PlanId,
    string PlanHash,
    string Nonce,
    DateTimeOffset GrantedAt,
    DateTimeOffset ExpiresAt);

public static class RepairPlans
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    public static string Hash(RepairPlan plan)
    {
        // The version line is part of the hashed text, so a new format label yields different
        // hashes for the same plan.
        StringBuilder canonical = new("BRAVIVO-REPAIR-PLAN-V1\n");
        canonical.Append("planId:").Append(plan.PlanId).Append('\n');
        canonical.Append("createdAt:").Append(Iso(plan.CreatedAt)).Append('\n');
        canonical.Append("expiresAt:").Append(Iso(plan.ExpiresAt)).Append('\n');
        foreach (PlannedAction action in plan.Actions)
        {
            // Fields are split by '|' and list items by ','. Escape encodes both in values, so
            // "a|b" becomes "a%7Cb" and cannot shift field boundaries.
            canonical.Append("action:")
                .Append(string.Join('|',
                    action.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Escape(action.PackageId),
                    Escape(action.Action),
                    action.Risk,
                    Escape(action.Version),
                    Escape(action.Sha256),
                    Escape(action.Publisher),
                    action.RequiresElevation ? "1" : "0",
                    action.MayRequireReboot ? "1" : "0",
                    action.Rollback,
                    string.Join(',', action.AffectedProfiles.Select(Escape)),
                    string.Join(',', action.ProcessesToClose.Select(Escape))))
                .Append('\n');
        }
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes(canonical.ToString())));
    }

    /// <summary>
    /// '%' is replaced first so the escapes added afterwards are not encoded again. Null becomes a
    /// marker rather than an empty string.
    /// </summary>
    private static string Escape(string? value) => value?
        .Replace("%", "%25").Replace("|", "%7C").Replace(",", "%2C").Replace("\n", "%0A") ?? "␀";
    /// <summary>
    /// Converts to UTC and drops fractions of a second, so 10:00:00.7+02:00 hashes as 08:00:00Z.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}
