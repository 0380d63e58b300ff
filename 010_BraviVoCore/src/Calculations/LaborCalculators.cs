using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BraviVo.Core.Calculations;

public sealed record LateFeeRate([property: JsonConverter(typeof(IsoDateConverter))] DateOnly From, decimal MonthlyRate, string Decision);

public sealed record LaborRules(
    LeaveRules Leave,
    IReadOnlyList<SeveranceCeiling> SeveranceCeilings,
    IReadOnlyList<string> LeaveSources,
    IReadOnlyList<string> SeveranceSources)
{
    public SeveranceCeiling CeilingOn(DateOnly exit)
        => SeveranceCeilings.FirstOrDefault(c => exit >= c.From && exit <= c.To);
}

public sealed record AnnualLeaveResult(
    ServicePeriod Service,
    int CompletedYears,
    int Days,
    DateOnly NextEntitlement, int NextDays);

public sealed record SeveranceResult(
    ServicePeriod Service,
    bool Eligible,
    decimal Base,
    bool Capped,   // the monthly wage exceeds the ceiling, so the ceiling is the base
    decimal Gross, decimal StampDuty, decimal Net,
    int NoticeWeeks, decimal NoticeGross, decimal NoticeIncomeTax,
    decimal NoticeStampDuty, decimal NoticeNet);

public static class LaborCalculators
{
    /// <summary>Leave days by completed years of service, now and at the next entitlement date.</summary>
    public static AnnualLeaveResult AnnualLeave(
        DateOnly start, DateOnly asOf, bool youngOrOld, bool underground, LeaveRules rules)
    {
        if (asOf < start)
            throw new ArgumentOutOfRangeException(nameof(asOf), "CALC_DATE_ORDER");
        // Service runs to the day before asOf, so asOf itself is not counted as a day served.
        var svc = ServicePeriod.Between(start, asOf.AddDays(-1));
        int years = svc.Years;
        return new AnnualLeaveResult(svc, years, LeaveDays(years, youngOrOld, underground, rules),
            start.AddYears(years + 1), LeaveDays(years + 1, youngOrOld, underground, rules));
    }

    public static int LeaveDays(int completedYears, bool youngOrOld, bool underground, LeaveRules rules)
    {
        var tier = rules.Tiers
            .Where(t => completedYears >= t.FromYears)
            .OrderByDescending(t => t.FromYears).FirstOrDefault();
        // When no tier starts at or below the given years, the result is 0 days and no extras are
        // added.
        if (tier is null) return 0;
        // The age minimum can only raise the tier's days. The underground extra is added after it.
        int days = youngOrOld ? Math.Max(tier.Days, rules.AgeMinimum) : tier.Days;
        return underground ? days + rules.UndergroundExtra : days;
    }

    /// <summary>2 weeks under 6 months; 4 weeks up to 18 months; 6 weeks up to 3 years;
    /// 8 weeks beyond.</summary>
    public static int NoticeWeeks(ServicePeriod service)
    {
        int m = service.TotalMonths;
        if (m < 6) return 2;
        // Exactly 18 months with no extra days still gives 4 weeks; one more day moves it to 6.
        // The same applies at 36 months.
        if (m < 18 || m == 18 && service.Days == 0) return 4;
        if (m < 36 || m == 36 && service.Days == 0) return 6;
        return 8;
    }

    /// <summary>
    /// One monthly wage per full year, proportional for the remainder, capped at the
    /// ceiling; due only after at least one full year. The notice pay is a separate figure.
    /// </summary>
    public static SeveranceResult Severance(
        DateOnly start, DateOnly exit, decimal monthlyWage, decimal ceiling, decimal cumulativeTaxBase,
        IReadOnlyList<TaxBracket> tariff, decimal stampRate)
    {
        if (exit < start) throw new ArgumentOutOfRangeException(nameof(exit), "CALC_DATE_ORDER");
        if (monthlyWage <= 0m || monthlyWage > Amounts.Max
            || cumulativeTaxBase < 0m || cumulativeTaxBase > Amounts.Max
            || ceiling <= 0m)
            throw new ArgumentOutOfRangeException(nameof(monthlyWage), "CALC_AMOUNT_INVALID");
        var svc = ServicePeriod.Between(start, exit);
        var wage = Amounts.Round(monthlyWage);
        // Under one full year the severance and its stamp duty are 0, but the notice pay is still
        // computed.
        bool eligible = svc.Years >= 1;
        var basis = Math.Min(wage, ceiling);
        // For example, a basis of 30,000 over 2 years, 6 months and 0 days gives 60,000 + 15,000 =
        // 75,000.
        var gross = eligible
            ? Amounts.Round(basis * svc.Years + basis * svc.Months / 12m + basis * svc.Days / 365m)
            : 0m;
        var stampDuty = Amounts.Round(gross * stampRate);

        int weeks = NoticeWeeks(svc);
        // The daily wage is the monthly wage over 30. For example, 30,000 a month with 4 weeks
        // notice gives 1,000 × 28 = 28,000.
        var noticeGross = Amounts.Round(wage / 30m * weeks * 7);
        // Incremental taxation: the notice pay is taxed on top of the cumulative tax base.
        var cumBase = Amounts.Round(cumulativeTaxBase);
        // The notice tax is the tax on the base plus the notice pay minus the tax on the base
        // alone, so the notice pay is taxed at whatever brackets it reaches on top of the year's
        // income.
        var noticeIncomeTax = Amounts.Round(
            PayrollCalculator.Tax(cumBase + noticeGross, tariff)
            - PayrollCalculator.Tax(cumBase, tariff));
        var noticeStampDuty = Amounts.Round(noticeGross * stampRate);
        // The net is not rounded again because each of its parts is already rounded.
        var noticeNet = noticeGross - noticeIncomeTax - noticeStampDuty;

        return new SeveranceResult(
            svc, eligible, basis, wage > ceiling, gross, stampDuty, gross - stampDuty,
            weeks, noticeGross, noticeIncomeTax, noticeStampDuty, noticeNet);
    }
}
