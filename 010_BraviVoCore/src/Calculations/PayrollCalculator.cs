namespace BraviVo.Core.Calculations;

/// <summary>One month of the payroll — every figure the payroll table shows. Money only.</summary>
public sealed record PayrollMonth(
    int Month,
    decimal Gross,
    decimal EmployeeSgk,
    decimal EmployeeUnemployment,
    decimal IncomeTax,
    decimal StampDuty,
    decimal CumulativeTaxBase,
    decimal Net,
    decimal Agi,
    decimal IncomeTaxExemption,
    decimal StampDutyExemption,
    decimal TotalNet,
    decimal EmployerSgk,
    decimal EmployerUnemployment,
    decimal TotalCost,
    PayrollNotes Notes);

/// <summary>The deterministic yearly result: twelve months plus totals.</summary>
public sealed record PayrollResult(PayrollYear Year, IReadOnlyList<PayrollMonth> Months, PayrollMonth Total)
{
    /// <summary>Union of every month's notes.</summary>
    public PayrollNotes Notes => Months.Aggregate(PayrollNotes.None, (all, m) => all | m.Notes);
}

/// <summary>
/// The monthly cost / net-pay table of an employee position over the versioned payroll config.
/// Pure and deterministic: <c>calculate(year, gross[12], options)</c>.
///
/// SGK/işsizlik from the capped base; gelir vergisi on the cumulative tax base through the bracket
/// table (months diverge); damga vergisi on the gross; net = gross − SGK − işsizlik − tax − damga.
/// </summary>
public static class PayrollCalculator
{
    /// <summary>Computes the 12-month table from a gross per month plus explicit options.</summary>
    public static PayrollResult Calculate(PayrollYear year, IReadOnlyList<decimal> gross, PayrollOptions options)
    {
        if (gross.Count != 12)
        {
            throw new ArgumentException("PAYROLL_MONTHS_INVALID", nameof(gross));
        }

        // The upper bound keeps gross times the rates, and the twelve-month sums, inside decimal
        // range.
        if (gross.Any(g => g is < 0 or > Amounts.Max))
        {
            throw new ArgumentOutOfRangeException(nameof(gross), "PAYROLL_AMOUNT_INVALID");
        }

        var chosen = options.Incentive;
        // The incentive key is checked up front because the loop indexes period.Incentives by it,
        // and that lookup would throw in the middle of the year.
        if (chosen != null && year.Incentives.All(i => i.Key != chosen))
        {
            throw new ArgumentException("PAYROLL_INCENTIVE_UNKNOWN", nameof(options));
        }

        var rates = year.Rates;
        var agiMonthly = year.Regime == PayrollRegime.MinimumLivingAllowance
            ? AgiShare(year.Agi, options.Family ?? AgiFamily.Single)
            : 0m;
        var netFloor = year.Regime == PayrollRegime.MinimumLivingAllowance && year.Agi.MinimumWageNetFloor
            ? MinimumWageJanuaryNet(year)
            : (decimal?)null;

        var months = new List<PayrollMonth>(12);
        decimal cumulativeWorker = 0m;
        decimal cumulativeOffice = 0m;
        var floorNextMonth = true;

        for (var m = 1; m <= 12; m++)
        {
            var period = year.PeriodFor(m);
            var raw = Amounts.Round(gross[m - 1]);
            var notes = PayrollNotes.None;

            // Any month with a positive gross other than the minimum wage turns the floor off for
            // that month and every later one. A zero month leaves it on.
            if (raw > 0 && raw != period.MinimumWage)
            {
                floorNextMonth = false; // the net floor carries only a pure-minimum-wage year
            }

            var basis = raw;
            // A zero month keeps a zero basis, so it owes no contributions and is not lifted to
            // the SGK floor.
            if (raw > 0)
            {
                if (basis < period.SgkFloor)
                {
                    basis = period.SgkFloor;
                    notes |= PayrollNotes.BelowSgkFloor;
                }

                if (basis > period.SgkCeiling)
                {
                    basis = period.SgkCeiling;
                    notes |= PayrollNotes.AboveSgkCeiling;
                }
            }

            var sgk = Amounts.Round(basis * rates.EmployeeSgk);
            var unemployment = Amounts.Round(basis * rates.EmployeeUnemployment);

            // The tax base is clamped at zero. When the floor raises the basis above a small
            // gross, contributions can exceed the gross, and without the clamp the running base
            // would shrink.
            var taxBase = Math.Max(0m, raw - sgk - unemployment);
            var before = cumulativeWorker;
            cumulativeWorker += taxBase;
            // Tax is the difference of two cumulative tax calculations, so a month whose running
            // base crosses a bracket edge is taxed partly at each rate. Later months therefore pay
            // more on the same gross. For example, with a 15% band up to 100 and 20% above it, a
            // running base going from 90 to 110 costs 1.5 + 2 = 3.5.
            var grossTax = Amounts.Round(Tax(cumulativeWorker, year.IncomeTax) - Tax(before, year.IncomeTax));
            var damga = Amounts.Round(raw * rates.StampDuty);
            var net = raw - sgk - unemployment - grossTax - damga;

            decimal agi = 0m, incomeTaxExemption = 0m, stampDutyExemption = 0m;
            if (year.Regime == PayrollRegime.MinimumLivingAllowance)
            {
                // AGİ is based on the minimum wage, not the gross, and is capped at the month's
                // income tax.
                agi = Math.Min(Amounts.Round(period.MinimumWage * agiMonthly * year.Agi.TaxRate), grossTax);

                // The floor applies only while every earlier non-zero month was exactly the
                // minimum wage and this month is too.
                if (netFloor is { } floor && floorNextMonth && raw == period.MinimumWage
                    && net + agi < floor)
                {
                    // The top-up is bounded by the tax left after AGİ, so AGİ never exceeds
                    // grossTax even when the floor gap is larger.
                    agi += Math.Min(floor - (net + agi), grossTax - agi);
                    notes |= PayrollNotes.NetFloorAllowance;
                }
            }
            else if (raw > 0)
            {
                // Minimum-wage exemptions: the income tax of a minimum wage on a cumulative base,
                // and the stamp duty of a minimum wage, each capped at the month's own amount.
                var mwBase = period.MinimumWage
                    - Amounts.Round(period.MinimumWage * rates.EmployeeSgk)
                    - Amounts.Round(period.MinimumWage * rates.EmployeeUnemployment);
                // The office exemption keeps its own running base of minimum-wage tax bases, so it
                // rises through the brackets the way the employee's real tax does.
                var beforeOffice = cumulativeOffice;
                cumulativeOffice += mwBase;
                // The exemption is capped at the month's own income tax and stamp duty, so
                // TotalNet never gains more than the tax actually withheld.
                incomeTaxExemption = Math.Min(
                    Amounts.Round(Tax(cumulativeOffice, year.IncomeTax) - Tax(beforeOffice, year.IncomeTax)),
                    grossTax);
                stampDutyExemption = Math.Min(Amounts.Round(period.MinimumWage * rates.StampDuty), damga);
            }

            // Employer contributions carry the selected employer reduction and the employer
            // unemployment share, both on the capped base.
            var employerRate = period.EmployerSgk
                - (options.Incentive != null ? period.Incentives[options.Incentive] : 0m);
            var employerSgk = Amounts.Round(basis * employerRate);
            var employerUnemployment = Amounts.Round(basis * rates.EmployerUnemployment);

            months.Add(new PayrollMonth(
                m, raw, sgk, unemployment, grossTax, damga, cumulativeWorker,
                net, agi, incomeTaxExemption, stampDutyExemption,
                net + agi + incomeTaxExemption + stampDutyExemption,
                employerSgk, employerUnemployment,
                raw + employerSgk + employerUnemployment, notes));
        }

        // Month 0 marks the totals row. CumulativeTaxBase holds the year-end running base rather
        // than a sum.
        var total = new PayrollMonth(
            0,
            months.Sum(m => m.Gross),
            months.Sum(m => m.EmployeeSgk),
            months.Sum(m => m.EmployeeUnemployment),
            months.Sum(m => m.IncomeTax),
            months.Sum(m => m.StampDuty),
            cumulativeWorker,
            months.Sum(m => m.Net),
            months.Sum(m => m.Agi),
            months.Sum(m => m.IncomeTaxExemption),
            months.Sum(m => m.StampDutyExemption),
            months.Sum(m => m.TotalNet),
            months.Sum(m => m.EmployerSgk),
            months.Sum(m => m.EmployerUnemployment),
            months.Sum(m => m.TotalCost),
            months.Aggregate(PayrollNotes.None, (all, m) => all | m.Notes));

        return new PayrollResult(year, months, total);
    }

    /// <summary>January net pay of a pure minimum wage — the net-pay floor basis
    /// (net = basis − çalışan SGK − işsizlik − gelir vergisi(MW) − damga + AGİ).</summary>
    public static decimal MinimumWageJanuaryNet(PayrollYear year)
    {
        var rates = year.Rates;
        var mw = year.PeriodFor(1).MinimumWage;
        var sgk = Amounts.Round(mw * rates.EmployeeSgk);
        var unemployment = Amounts.Round(mw * rates.EmployeeUnemployment);
        // January is the first month, so the cumulative base is just the month's own tax base.
        var tax = Amounts.Round(Tax(mw - sgk - unemployment, year.IncomeTax));
        var agi = Math.Min(Amounts.Round(mw * AgiShare(year.Agi, AgiFamily.Single) * year.Agi.TaxRate), tax);
        return mw - sgk - unemployment - tax - Amounts.Round(mw * rates.StampDuty) + agi;
    }

    /// <summary>Monthly AGİ share: the employee's own allowance plus a non-working spouse and
    /// each child, capped at the ceiling.</summary>
    public static decimal AgiShare(AgiRates rates, AgiFamily family)
    {
        var share = rates.Self;
        if (family.Married && !family.SpouseWorks)
        {
            share += rates.NonWorkingSpouse;
        }

        // Negative child counts are treated as zero. Children one and two, the third child, and
        // later ones each use their own rate.
        for (var child = 1; child <= Math.Max(0, family.Children); child++)
        {
            share += child <= 2 ? rates.FirstTwoChildren : child == 3 ? rates.ThirdChild : rates.FurtherChildren;
        }

        // The cap applies to the whole share, spouse included. Extra children add nothing once it
        // is reached.
        return Math.Min(share, rates.Cap);
    }

    /// <summary>
    /// Gelir vergisi on a CUMULATIVE tax base through the bracket table: each bracket taxes the
    /// slice of the base that falls inside its band. Pure.
    /// </summary>
    public static decimal Tax(decimal cumulativeBase, IReadOnlyList<TaxBracket> brackets)
    {
        var tax = 0m;
        var lower = 0m;
        foreach (var bracket in brackets)
        {
            // Stops once the base is used up. A zero or negative base returns 0.
            if (cumulativeBase <= lower)
            {
                break; // brackets are contiguous and ascending — nothing lands in a higher band
            }

            // A null UpTo marks the open top band. It should be the last bracket, since the next
            // one would start from decimal.MaxValue.
            var upper = bracket.UpTo ?? decimal.MaxValue;
            tax += (Math.Min(cumulativeBase, upper) - lower) * bracket.Rate;
            lower = upper;
        }

        return tax;
    }
}
