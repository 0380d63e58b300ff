namespace BraviVo.Core.Calculations;

/// <summary>
/// חישובי הקנס. / Penalty formulas.
/// </summary>
public static class PenaltyCalculator
{
    /// <summary>
    /// הנחה ועיגול. / Reduction and rounding — 75% off up to the reduction limit, 50% above it.
    /// </summary>
    public static PenaltyResult WithReduction(decimal penalty, PenaltyYear year, bool capped = false)
    {
        // The limit is inclusive, so a penalty exactly at ReductionLimit still gets 75% off.
        var rate = penalty <= year.ReductionLimit ? 0.75m : 0.5m;
        return new(penalty, rate, Amounts.Round(penalty * (1 - rate)), capped);
    }

    /// <summary>
    /// קנס בשל מסמכים. / Document penalty — the amount times the statutory rate, with the minimum by
    /// detection order, capped yearly.
    /// </summary>
    public static PenaltyResult Document(decimal amount, int detection, PenaltyYear year)
    {
        if (amount is < 0 or > Amounts.Max)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "CALC_AMOUNT_INVALID");
        }

        // The amount is rounded before and after applying the rate; a computed value below the
        // minimum for this detection order is lifted to that minimum.
        var penalty = Math.Max(
            Amounts.Round(Amounts.Round(amount) * year.DocumentRate),
            year.DetectionMinimums[Index(detection, year.DetectionMinimums)]);
        // The cap is checked after the minimum, so a minimum above the cap still ends at the cap.
        var capped = penalty > year.DocumentYearlyCap;
        return WithReduction(capped ? year.DocumentYearlyCap : penalty, year, capped);
    }

    /// <summary>
    /// קנס בשל ניירות ערך. / Slip penalty — the step amount by detection order for each document,
    /// capped per detection.
    /// </summary>
    public static PenaltyResult Slips(int documents, int detection, PenaltyYear year)
    {
        if (documents is < 1 or > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(documents), "CALC_AMOUNT_INVALID");
        }

        // Each document costs the same step amount; with step 200 and 3 documents, 600 before the
        // cap.
        var penalty = year.SlipAmounts[Index(detection, year.SlipAmounts)] * documents;
        var capped = penalty > year.SlipDetectionCap;
        return WithReduction(capped ? year.SlipDetectionCap : penalty, year, capped);
    }

    /// <summary>
    /// המדרגה הנוכחית לפי סדר איתור, עד המדרגה האחרונה. / The current step by detection order,
    /// up to the last step.
    /// </summary>
    private static int Index(int detection, IReadOnlyList<decimal> amounts)
    {
        if (detection < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(detection), "CALC_DETECTION_INVALID");
        }

        // Orders past the last step reuse it: with three steps, detection 5 gives index 2.
        return Math.Min(detection, amounts.Count) - 1;
    }
}
