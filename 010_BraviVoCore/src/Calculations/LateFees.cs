namespace BraviVo.Core.Calculations;

/// <summary>All rate periods for one Turkish statute — never mix these.</summary>
public sealed record LateFeeRules(IReadOnlyList<LateFeeRate> Rates, IReadOnlyList<string> Sources)
{
    /// <summary>Rate in force on a day — the last period whose From is on or before it.</summary>
    public LateFeeRate RateOn(DateOnly day) => Rates.Last(r => r.From <= day);
    /// <summary>
    /// Rates must be ordered by From and non-empty.
    /// </summary>
    public DateOnly FirstDay => Rates[0].From;
}

/// <summary>One accrual segment, either a run of whole months at their rate or of stray days at the derived daily rate.</summary>
public sealed record LateFeeLine(
    DateOnly From, DateOnly To, int Months, int Days, decimal Rate, LateFeeRate Source, decimal Amount);

public sealed record LateFeeResult(
    int Months, int Days, IReadOnlyList<LateFeeLine> Lines, decimal Total, bool MinimumApplied);

/// <summary>
/// Accrual as a real month-by-month loop, so each month is charged at the rate in force when it starts.
/// </summary>
public static class LateFeeCalculator
{
    /// <summary>Minimum charge.</summary>
    public const decimal Minimum = 1m;

    public static LateFeeResult Calculate(decimal amount, DateOnly due, DateOnly paid, LateFeeRules rules)
    {
        if (amount <= 0 || amount > Amounts.Max) throw new ArgumentOutOfRangeException(nameof(amount), "CALC_AMOUNT_INVALID");
        if (due < rules.FirstDay) throw new ArgumentOutOfRangeException(nameof(due), "CALC_DATE_UNSUPPORTED");
        // A payment on or before the due date accrues nothing, and the minimum charge is not
        // applied to it.
        if (paid <= due) return new LateFeeResult(0, 0, Array.Empty<LateFeeLine>(), 0m, false);

        amount = Amounts.Round(amount);

        // walk whole months forward until one goes past the payment date
        int whole = 0;
        while (Add(due, whole + 1) <= paid) whole++;

        int days = paid.DayNumber - Add(due, whole).DayNumber;

        // a whole extra month behaves exactly like the next whole month, so fold it
        bool carryOver = days >= 30;
        // With a month-end due date, stray days can reach 30 or more; they become one extra month
        // ending on the payment date.
        if (carryOver) { whole++; days = 0; }

        var parts = new List<(DateOnly From, DateOnly To, bool Monthly, LateFeeRate Source)>();

        for (int i = 1; i <= whole; i++)
        {
            var from = Add(due, i - 1).AddDays(1);
            // Only a carried-over month ends on the payment date instead of its anniversary.
            var to = carryOver && i == whole ? paid : Add(due, i);
            parts.Add((from, to, true, rules.RateOn(from)));
        }
        // The days > 0 test keeps this loop empty after a carry-over.
        for (var d = Add(due, whole).AddDays(1); d <= paid && days > 0; d = d.AddDays(1))
            parts.Add((d, d, false, rules.RateOn(d)));

        var lines = new List<LateFeeLine>();
        foreach (var group in Group(parts))
        {
            int n = group.Count;
            bool monthly = group[0].Monthly;
            // Each group takes the rate of its first part; grouping guarantees every part shares
            // it.
            decimal rate = monthly ? group[0].Source.MonthlyRate : DailyRate(group[0].Source.MonthlyRate);
            lines.Add(new LateFeeLine(
                group[0].From, group[^1].To,
                Months: monthly ? n : 0, Days: monthly ? 0 : n,
                rate, group[0].Source, Amounts.Round(amount * rate * n)));
        }

        decimal total = lines.Sum(l => l.Amount);
        // When the minimum applies, Total no longer equals the sum of the lines.
        return total < Minimum
            ? new LateFeeResult(whole, days, lines, Minimum, true)
            : new LateFeeResult(whole, days, lines, total, false);
    }

    /// <summary>Derived daily rate, rounded up to six decimals.</summary>
    public static decimal DailyRate(decimal monthlyRate) =>
        Math.Ceiling(monthlyRate / 30m * 1_000_000m) / 1_000_000m;

    // Consecutive same-type, same-rate runs collapse into one line, months before days.
    private static IEnumerable<List<(DateOnly From, DateOnly To, bool Monthly, LateFeeRate Source)>> Group(
        List<(DateOnly, DateOnly, bool, LateFeeRate)> parts)
    {
        var current = new List<(DateOnly, DateOnly, bool, LateFeeRate)>();
        foreach (var p in parts)
        {
            // Rates are compared by record equality, so two periods with identical values would
            // merge.
            if (current.Count > 0 && (current[0].Item3 != p.Item3 || current[0].Item4 != p.Item4))
            {
                yield return current;
                current = [];
            }
            current.Add(p);
        }
        if (current.Count > 0) yield return current;
    }

    // Month-end anchored so a due date on a month's last day stays on the last day of later months.
    private static DateOnly Add(DateOnly original, int n) =>
        Dates.IsMonthEnd(original) ? Dates.MonthEnd(original.AddMonths(n)) : original.AddMonths(n);
}
