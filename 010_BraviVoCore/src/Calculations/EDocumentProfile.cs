namespace BraviVo.Core.Calculations;

/// <summary>The e-document profile of a client: revenue by year, bookkeeping type and activity flags.</summary>
public sealed record EDocumentProfile(
    IReadOnlyDictionary<int, decimal> Revenue,
    Bookkeeping Books,
    bool OnlineSales,
    bool RealEstateOrVehicles,
    bool FuelOrExcise,
    bool Produce,
    bool Hotel,
    bool HealthSgk,
    bool Charging,
    bool IronSteel,
    bool Audited,
    bool ProducerReceipts)
{
    /// <summary>
    /// This explicit property is initialised from the positional parameter. It replaces the
    /// generated one and keeps an init accessor, so with-expressions can still set it.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> Revenue { get; init; } = Revenue;
}

/// <summary>The reason for an e-document duty, with the year it applies to where known.</summary>
public sealed record DutyCause(DutyReason Reason, int? Year = null);
