namespace BraviVo.Core.Calculations;

public static partial class CalculationCatalogLoader
{
    /// <summary>
    /// One payroll year. The regime is the enum name as written; the periods cover months 1 to 12
    /// in order, since PeriodFor takes the first period that holds a month; every period prices
    /// every incentive, since the calculator looks the chosen one up in each month; the bracket
    /// bounds rise and only the last bracket is open. The AGİ rates are required for the
    /// minimum living allowance regime and read as zero where another regime leaves them out.
    /// </summary>
    private static PayrollYear ToPayrollYear(PayrollYearDto dto, IReadOnlySet<string> knownSources)
    {
        var periods = dto.Periods;
        var bounds = dto.IncomeTax.Take(dto.IncomeTax.Count - 1).Select(b => b.UpTo ?? 0m).ToArray();
        if (dto.Year is < 2000 or > 2100 || !Enum.IsDefined(typeof(PayrollRegime), dto.Regime) ||
            periods is not { Count: > 0 and <= 12 } || periods[0].FromMonth != 1 || periods[^1].ToMonth != 12 ||
            periods.Any(p => p.ToMonth < p.FromMonth) ||
            periods.Zip(periods.Skip(1)).Any(p => p.Second.FromMonth != p.First.ToMonth + 1) ||
            dto.Incentives.Count > 20 || !dto.Incentives.All(i => IncentiveKey.IsMatch(i.Key) && Text(i.Label, 120)) ||
            dto.Incentives.Select(i => i.Key).Distinct(StringComparer.Ordinal).Count() != dto.Incentives.Count ||
            !periods.All(p => new[] { p.MinimumWage, p.SgkFloor, p.SgkCeiling }.All(a => a > 0m && Money(a)) &&
                p.SgkFloor <= p.SgkCeiling && Fraction(p.EmployerSgk) && p.Incentives.Count == dto.Incentives.Count &&
                dto.Incentives.All(i => p.Incentives.TryGetValue(i.Key, out var r) && Fraction(r) && r <= p.EmployerSgk)) ||
            !new[] { dto.Rates.EmployeeSgk, dto.Rates.EmployeeUnemployment, dto.Rates.EmployerUnemployment, dto.Rates.StampDuty }.All(Fraction) ||
            dto.IncomeTax is not { Count: > 0 and <= 10 } || !dto.IncomeTax.All(b => b.Rate is > 0m and < 1m) ||
            dto.IncomeTax[^1].UpTo is not null || !bounds.All(b => b > 0m && Money(b)) ||
            bounds.Zip(bounds.Skip(1)).Any(p => p.Second <= p.First) ||
            (dto.Agi is null
                ? dto.Regime == nameof(PayrollRegime.MinimumLivingAllowance)
                : !new[] { dto.Agi.Self, dto.Agi.NonWorkingSpouse, dto.Agi.FirstTwoChildren, dto.Agi.ThirdChild, dto.Agi.FurtherChildren, dto.Agi.Cap, dto.Agi.TaxRate }.All(Fraction)) ||
            !SourceList(dto.Sources, knownSources) || dto.Note is not null && !Text(dto.Note, 600))
        {
            throw new CatalogFormatException("CALC_PAYROLL_INVALID");
        }
        var agi = dto.Agi is { } a
            ? new AgiRates(a.Self, a.NonWorkingSpouse, a.FirstTwoChildren, a.ThirdChild, a.FurtherChildren, a.Cap, a.TaxRate, a.MinimumWageNetFloor)
            : new AgiRates(0m, 0m, 0m, 0m, 0m, 0m, 0m);
        return new(
            dto.Year,
            Enum.Parse<PayrollRegime>(dto.Regime),
            periods.Select(p => new PayrollPeriod(p.FromMonth, p.ToMonth, p.MinimumWage, p.SgkFloor, p.SgkCeiling, p.EmployerSgk,
                new Dictionary<string, decimal>(p.Incentives, StringComparer.Ordinal))).ToArray(),
            new PayrollRates(dto.Rates.EmployeeSgk, dto.Rates.EmployeeUnemployment, dto.Rates.EmployerUnemployment, dto.Rates.StampDuty),
            dto.IncomeTax.Select(b => new TaxBracket(b.UpTo, b.Rate)).ToArray(),
            agi,
            dto.Incentives.Select(i => new IncentiveOption(i.Key, i.Label)).ToArray(),
            dto.Sources.ToArray());
    }
}
