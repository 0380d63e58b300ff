namespace BraviVo.Core.Calculations;

/// <summary>
/// A public holiday on a given date; <c>HalfDay</c> marks a half-day holiday.
/// </summary>
public sealed record Holiday(DateOnly Date, string Name, bool HalfDay);

/// <summary>
/// The holidays of the calendar, the years it covers and the sources it was built from.
/// <c>Holidays</c> may hold half-days; only full holidays make a day non-working.
/// </summary>
public sealed record HolidayCalendar(
    IReadOnlyList<Holiday> Holidays, IReadOnlyList<int> Years, IReadOnlyList<string> Sources)
{
    /// <summary>True when the calendar covers the year <c>day</c> falls in.</summary>
    public bool Covers(DateOnly day) => Years.Contains(day.Year);

    /// <summary>The full holiday that falls on this date, if any.</summary>
    public Holiday? FullHolidayOn(DateOnly day) =>
        Holidays.FirstOrDefault(h => h.Date == day && !h.HalfDay);

    /// <summary>A working day is a day that is neither a Saturday, a Sunday nor a full holiday.</summary>
    public bool IsWorkingDay(DateOnly day)
    {
        var weekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
        return !weekend && FullHolidayOn(day) is null;
    }
}

/// <summary>
/// A deadline before and after its holiday shift.
/// <c>Covered</c> is false when any date the shift crossed fell outside the calendar's
/// years — the caller must say so rather than show a confident wrong answer.
/// </summary>
public sealed record Deadline(
    DateOnly Legal, DateOnly Last, IReadOnlyList<DateOnly> Skipped, bool Covered);

/// <summary>
/// Statutory due dates and the shift of a due date onto a working day.
/// </summary>
public static class TaxCalendar
{
    /// <summary>The deadline <c>legal</c> shifted onto the first working day on or after it.</summary>
    public static Deadline Shift(DateOnly legal, HolidayCalendar calendar)
    {
        var skipped = new List<DateOnly>();
        var last = legal;
        var covered = calendar.Covers(last);

        // The cap of 20 skipped days stops the loop on a calendar whose holidays run on without a
        // break; if it is hit, Last may still be a non-working day.
        while (!calendar.IsWorkingDay(last) && skipped.Count < 20)
        {
            skipped.Add(last);
            last = last.AddDays(1);
            // Coverage is checked on every day the shift reaches, so a shift that runs from late
            // December into a year the calendar lacks clears Covered even though Legal itself was
            // covered.
            covered &= calendar.Covers(last);
        }

        return new Deadline(legal, last, skipped, covered);
    }

    /// <summary>A date a fixed number of days after <c>start</c>.</summary>
    public static DateOnly AfterDays(DateOnly start, int days) => start.AddDays(days);

    /// <summary>The <c>day</c> of the month after <c>year</c>/<c>month</c>, day clamped to that month.</summary>
    public static DateOnly NextMonthDay(int year, int month, int day) =>
        DayOf(new DateOnly(year, month, 1).AddMonths(1), day);

    /// <summary>The 17th of the second month after the end of a calendar quarter (quarter 1–4).</summary>
    public static DateOnly Provisional(int year, int quarter) =>
        DayOf(new DateOnly(year, quarter * 3, 1).AddMonths(2), 17);

    /// <summary>The due day of a monthly ledger period.</summary>
    public static DateOnly Ledger(int year, int month, bool incomeTaxpayer)
    {
        if (month == 12)
        {
            // These fixed dates match what the general rule would give, four months after
            // December.
            return incomeTaxpayer ? new DateOnly(year + 1, 4, 10) : new DateOnly(year + 1, 5, 14);
        }

        // Four months on, clamped to that month's length: ledger month 3 of a year gives 10 or 14
        // July. December is handled apart because its day falls in the next year, in April or May.
        return DayOf(new DateOnly(year, month, 1).AddMonths(4), incomeTaxpayer ? 10 : 14);
    }

    /// <summary>The year-end return day for the income earned in <c>incomeYear</c>.</summary>
    public static DateOnly AnnualReturn(int incomeYear, bool corporate) =>
        Dates.MonthEnd(new DateOnly(incomeYear + 1, corporate ? 4 : 3, 1));

    /// <summary>
    /// Clamping keeps a day past the month's end from throwing; day 31 in a 30-day month gives the
    /// 30th, and day 17 is never clamped.
    /// </summary>
    static DateOnly DayOf(DateOnly month, int day) =>
        new DateOnly(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
}
