namespace BraviVo.Core.Calculations;

/// <summary>
/// E-document thresholds and deadlines for one year, with the sources they were taken from.
/// </summary>
public sealed record EDocumentRules(
    int FromYear,
    decimal InvoiceThreshold,
    decimal OnlineThreshold,
    decimal DispatchThreshold,
    DateOnly ArchiveAllFrom,
    DateOnly SmallArchiveUntil,
    decimal SmallArchiveLimit,
    DateOnly BalanceLedgerFrom,
    IReadOnlyList<string> Sources);
