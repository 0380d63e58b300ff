namespace BraviVo.Core.Calculations;

/// <summary>
/// סעיף אי-סדירות. / Irregularity item with its first- and second-degree amounts.
/// </summary>
public sealed record IrregularityGroup(string Key, string Label, decimal FirstDegree, decimal SecondDegree);

/// <summary>
/// כותרת בהודעה על ניהול חשבונות מתוקן. / Heading in a corrected-bookkeeping notice.
/// </summary>
public sealed record InformationGroup(string Key, string Label, decimal Amount);

/// <summary>
/// ערכי לוח (ה) שנה אחת. / All (ה) sheet values of one assessment year.
/// </summary>
public sealed record PenaltyYear(
    int Year,
    IReadOnlyList<IrregularityGroup> Irregularity,
    decimal DocumentRate,
    IReadOnlyList<decimal> DetectionMinimums,
    decimal DocumentYearlyCap,
    IReadOnlyList<decimal> SlipAmounts,
    decimal SlipDetectionCap,
    decimal SlipYearlyCap,
    IReadOnlyList<InformationGroup> Information,
    decimal ReductionLimit,
    IReadOnlyList<string> Sources);

/// <summary>
/// Outcome of one calculation: Penalty is the amount after any cap, ReductionRate the share taken
/// off, Reduced the rounded amount due, and Capped whether a yearly or per-detection cap replaced
/// the raw penalty.
/// </summary>
public sealed record PenaltyResult(decimal Penalty, decimal ReductionRate, decimal Reduced, bool Capped);
