using BraviVo.Core;

/// <summary>Onarım yürütücüsünün yanıtı; Code istemciye dönen koddur.</summary>
internal sealed record ExecutionResult(bool Ok, string Code);

internal interface IRepairExecutor
{
    Task<ExecutionResult> ExecuteAsync(string planId, CancellationToken cancellationToken);
    Task<ExecutionResult> ExecuteAsync(RepairPlan plan, Consent consent, DateTimeOffset now, CancellationToken cancellationToken);
}

/// <summary>
/// Planları yalnız doğrulanmış paket kataloğundan verir. The package catalog carries no plans, so a
/// trusted catalog still yields no plan for an id.
/// </summary>
internal sealed class VerifiedCatalogPlanSource(Func<(CatalogVerification, PackageCatalog?)> load)
{
    public (string Code, RepairPlan? Plan) Find(string planId)
    {
        var (verification, catalog) = load();
        return catalog is null || !verification.Trusted ? (verification.Code, null) : ("BROKER_PLAN_UNKNOWN", null);
    }
}

/// <summary>
/// Onarım bu sürümde kapalıdır: onay plana bağlı, süresi içinde ve nonce'u harcanmamışsa nonce
/// deftere yazılır, yine de hiçbir şey yürütülmez.
/// </summary>
internal sealed class DisabledRepairExecutor(ISet<string> ledger) : IRepairExecutor
{
    public const string DisabledCode = "BROKER_REPAIR_DISABLED";

    public Task<ExecutionResult> ExecuteAsync(string planId, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult(false, DisabledCode));

    public Task<ExecutionResult> ExecuteAsync(RepairPlan plan, Consent consent, DateTimeOffset now, CancellationToken cancellationToken)
    {
        string code = consent.PlanId != plan.PlanId || consent.PlanHash != plan.Hash ? "CONSENT_PLAN_MISMATCH"
            : now >= plan.ExpiresAt ? "PLAN_EXPIRED"
            : now < consent.GrantedAt || now >= consent.ExpiresAt
                || consent.ExpiresAt - consent.GrantedAt > RepairPlans.Lifetime ? "CONSENT_EXPIRED"
            // The nonce is spent before the refusal, so a consent is honoured at most once.
            : !ledger.Add(consent.Nonce) ? "CONSENT_NONCE_REUSED"
            : DisabledCode;
        return Task.FromResult(new ExecutionResult(false, code));
    }
}

/// <summary>Tek bir broker isteğini denetler ve planı yürütücüye verir.</summary>
internal sealed class BrokerService(VerifiedCatalogPlanSource plans, IRepairExecutor executor, Func<DateTimeOffset> clock)
{
    public const int ProtocolVersion = 1;

    public async Task<ExecutionResult> HandleAsync(BrokerRequest request, CancellationToken cancellationToken)
    {
        var now = clock();
        if (request.ProtocolVersion != ProtocolVersion) return new(false, "BROKER_PROTOCOL_UNSUPPORTED");
        if (request.Operation != "execute") return new(false, "BROKER_OPERATION_UNKNOWN");
        if (now >= request.ExpiresAt) return new(false, "BROKER_REQUEST_EXPIRED");
        var (code, plan) = plans.Find(request.PlanId);
        if (plan is null) return new(false, code);
        if (plan.Hash != request.PlanHash) return new(false, "BROKER_PLAN_CHANGED");
        return await executor.ExecuteAsync(plan, request.Consent, now, cancellationToken).ConfigureAwait(false);
    }
}
