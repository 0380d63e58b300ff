/*
 * Immutable records hold one year's payroll parameters: month-ranged periods with wage limits and
 * incentives, fixed contribution rates, tax brackets and allowance rates, grouped by PayrollYear.
 */
namespace BraviVo.Core.Calculations;

public sealed record PayrollPeriod(
    int FromMonth,
    int ToMonth,
    decimal MinimumWage,
    decimal SgkFloor,
    decimal SgkCeiling,
    decimal EmployerSgk,
    IReadOnlyDictionary<string, decimal> Incentives);

public sealed record PayrollRates(
    decimal EmployeeSgk,
    decimal EmployeeUnemployment,
    decimal EmployerUnemployment,
    decimal StampDuty);

public sealed record AgiRates(
    decimal Self,
    decimal NonWorkingSpouse,
    decimal FirstTwoChildren,
    decimal ThirdChild,
    decimal FurtherChildren,
    decimal Cap,
    decimal TaxRate,
    bool MinimumWageNetFloor = false);

/// <summary>
/// PeriodFor returns the first listed period whose inclusive month range holds the month, so
/// overlapping ranges resolve by list order; an uncovered month makes First throw
/// InvalidOperationException.
/// </summary>
public sealed record PayrollYear(
    int Year,
    PayrollRegime Regime,
    IReadOnlyList<PayrollPeriod> Periods,
    PayrollRates Rates,
    IReadOnlyList<TaxBracket> IncomeTax,
    AgiRates Agi,
    IReadOnlyList<IncentiveOption> Incentives,
    IReadOnlyList<string> Sources)
{
    /// <summary>
    /// The period that governs a given 1-12 month number.
    /// </summary>
    public PayrollPeriod PeriodFor(int month)
        => Periods.First(p => month >= p.FromMonth && month <= p.ToMonth);
}
