namespace BraviVo.Core.Calculations;

/// <summary>
/// Calendar distance between two dates as full years, months and days.
/// </summary>
public readonly record struct ServicePeriod(int Years, int Months, int Days)
{
    /// <summary>Whole years between, stepping back to the last anniversary date not after last.</summary>
    public static ServicePeriod Between(DateOnly first, DateOnly lastDay)
    {
        // A reversed range gives a zero period rather than negative parts.
        if (lastDay < first)
        {
            return default;
        }
        // The last day counts as served. For example, 01.01.2020 to 31.12.2020 gives 1 year, 0
        // months, 0 days.
        DateOnly last = lastDay.AddDays(1);          // day after the last day
        var years = last.Year - first.Year;
        if (first.AddYears(years) > last)            // anniversary not yet reached
        {
            years--;
        }
        DateOnly anniversary = first.AddYears(years);
        var months = 0;
        // AddMonths clamps to the month end, so an anniversary on the 31st steps to 28/29.02.
        while (months < 12 && anniversary.AddMonths(months + 1) <= last)
        {
            months++;
        }
        // The remainder of days after the last whole month.
        var days = last.DayNumber - anniversary.AddMonths(months).DayNumber;
        return new ServicePeriod(years, months, days);
    }

    /// <summary>Months only view: years counted as twelve months each, plus the months.</summary>
    public int TotalMonths => Years * 12 + Months;
}
