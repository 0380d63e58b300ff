/*
 * Tests for the calculation engine, all driven by the catalog JSON the presentation project ships,
 * so a change to that file can change these results. The catalog is read once per test class,
 * loaded, and then handed year by year to the payroll, tax, late-fee, penalty, labor, calendar and
 * e-document calculators. Each test puts in fixed inputs and checks figures rounded to the cent,
 * and the comments in the tests show how each figure is worked out. The first test also edits the
 * catalog text in memory to prove that the loader refuses each kind of broken rule.
 */
using BraviVo.Core;
using BraviVo.Core.Calculations;
using Xunit;

namespace BraviVo.Tests.Core;

public class CalculationsTests
{
    /// <summary>
    /// Walks up from the test output folder until it reaches the one holding Directory.Build.props,
    /// so the tests must run inside the repository tree; if no ancestor has that file, Parent
    /// becomes null and the loop fails.
    /// </summary>
    private static byte[] CatalogBytes()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Directory.Build.props"))) dir = dir.Parent!;
        return File.ReadAllBytes(Path.Combine(dir.FullName, "011_BraviVoPresentation", "Resources", "BraviVo.Catalog.calculations.json"));
    }

    /// <summary>
    /// Loaded once for the whole class; a catalog that fails to load fails every test here at type
    /// initialization.
    /// </summary>
    private static readonly CalculationCatalog Catalog = CalculationCatalogLoader.Load(CatalogBytes());

    [Fact]
    public void Shipped_catalog_loads_and_broken_payroll_or_sources_are_refused()
    {
        Assert.NotNull(Catalog.PayrollFor(2025));
        Assert.NotNull(Catalog.TaxYearFor(2025));
        Assert.NotNull(Catalog.Labor);
        Assert.NotNull(Catalog.Calendar);
        Assert.NotNull(Catalog.EDocuments);
        var json = System.Text.Encoding.UTF8.GetString(CatalogBytes());

        // Checks that the fragment really occurs before replacing it, so a replace that matched
        // nothing cannot pass by accident. It returns the exception message, which carries the
        // loader's error code.
        string Code(string from, string to)
        {
            Assert.Contains(from, json);
            return Assert.Throws<CatalogFormatException>(() =>
                CalculationCatalogLoader.Load(System.Text.Encoding.UTF8.GetBytes(json.Replace(from, to)))).Message;
        }

        // Months 1-12 must be covered, the regime must be a declared name and the top bracket open.
        Assert.Equal("CALC_PAYROLL_INVALID", Code("\"toMonth\": 12", "\"toMonth\": 11"));
        Assert.Equal("CALC_PAYROLL_INVALID", Code("\"MinimumWageExemption\"", "\"Worker\""));
        Assert.Equal("CALC_PAYROLL_INVALID", Code("\"upTo\": null", "\"upTo\": 9000000"));
        // An incentive the periods do not price would make the calculator throw mid-year.
        Assert.Equal("CALC_PAYROLL_INVALID", Code("{ \"bes-puan\": 0.05 }", "{ }"));
        // Swapping an official source address for another host is refused as a source error, not
        // as a payroll error.
        Assert.Equal("CALC_SOURCE_INVALID", Code("https://www.sgk.gov.tr/", "https://www.sgk.example/"));
        // A property the schema does not declare is refused at the JSON level, before any rule
        // checks run.
        Assert.Equal("CATALOG_JSON_INVALID", Code("\"sequence\": 1,", "\"sequence\": 1, \"extra\": 1,"));
    }

    [Fact]
    public void Payroll_of_a_2025_minimum_wage_nets_the_published_figure()
    {
        var year = Catalog.PayrollFor(2025)!;
        // Twelve equal months at the gross minimum wage, with the incentive the periods price.
        var result = PayrollCalculator.Calculate(year, Enumerable.Repeat(26_005.50m, 12).ToArray(), new PayrollOptions("bes-puan"));
        var jan = result.Months[0];
        // 14 % SGK, 1 % unemployment, 15 % of 22,104.67, 7.59 per mille stamp duty.
        Assert.Equal(3_640.77m, jan.EmployeeSgk);
        Assert.Equal(260.06m, jan.EmployeeUnemployment);
        Assert.Equal(3_315.70m, jan.IncomeTax);
        Assert.Equal(197.38m, jan.StampDuty);
        Assert.Equal(18_591.59m, jan.Net);
        // Both taxes are exempt on a minimum wage, which gives the official net of 22,104.67.
        Assert.Equal(3_315.70m, jan.IncomeTaxExemption);
        // 18,591.59 + 3,315.70 + 197.38 gives back exactly 22,104.67.
        Assert.Equal(22_104.67m, jan.TotalNet);
        // Employer: (20.75 % - 5 points) + 2 % on the gross.
        Assert.Equal(4_095.87m, jan.EmployerSgk);
        Assert.Equal(30_621.48m, jan.TotalCost);
        Assert.Equal(12 * 22_104.67m, result.Total.TotalNet);
        Assert.Equal(PayrollNotes.None, result.Notes);
    }

    [Fact]
    public void Payroll_tax_is_cumulative_and_contributions_stop_at_the_ceiling()
    {
        var year = Catalog.PayrollFor(2025)!;
        // Gross 100,000 minus 14,000 SGK and 1,000 unemployment gives the 85,000 base; no
        // incentive is passed.
        var result = PayrollCalculator.Calculate(year, Enumerable.Repeat(100_000m, 12).ToArray(), new PayrollOptions(null!));
        // Base 85,000 a month: January 15 %; February crosses 158,000 (23,700 + 12,000 x 20 % - 12,750).
        Assert.Equal(12_750m, result.Months[0].IncomeTax);
        Assert.Equal(13_350m, result.Months[1].IncomeTax);
        // By March the cumulative base of 255,000 lies wholly above 158,000, so the full month is
        // taxed at 20 %: 17,000.
        Assert.Equal(17_000m, result.Months[2].IncomeTax);
        // The minimum-wage exemption still applies in full on a higher wage.
        Assert.Equal(3_315.70m, result.Months[1].IncomeTaxExemption);

        var high = PayrollCalculator.Calculate(year, Enumerable.Repeat(200_000m, 12).ToArray(), new PayrollOptions(null!));
        // Gross 200,000 is above the monthly ceiling, so contributions are worked on 195,041.25
        // and the note flag is set.
        Assert.Equal(27_305.78m, high.Months[0].EmployeeSgk); // 195,041.25 x 14 %
        Assert.True(high.Notes.HasFlag(PayrollNotes.AboveSgkCeiling));
        // An incentive name that the year's periods do not price is rejected before any month is
        // worked.
        Assert.Throws<ArgumentException>(() => PayrollCalculator.Calculate(year, new decimal[12], new PayrollOptions("yok")));
    }

    [Fact]
    public void Vat_withholding_applies_only_above_the_invoice_limit()
    {
        var tax = Catalog.TaxYearFor(2025)!;
        var consulting = tax.VatWithholding.Single(w => w.Code == "2.1.3.2.2"); // 9/10
        // 12,000 including 20 % VAT splits into 10,000 + 2,000; 9/10 of 2,000 (1,800) is withheld,
        // leaving 200 collected and 10,200 payable.
        var vat = TaxCalculators.Vat(12_000m, includesVat: true, 0.20m, consulting, tax.InvoiceLimit);
        Assert.Equal((10_000m, 2_000m, 1_800m, 200m, 10_200m, false),
            (vat.Base, vat.Vat, vat.Withheld, vat.VatCollected, vat.Payable, vat.BelowLimit));
        var small = TaxCalculators.Vat(6_000m, includesVat: true, 0.20m, consulting, tax.InvoiceLimit);
        // The 6,000 invoice falls under the limit, so no withholding applies even though the code
        // carries a rate.
        Assert.Equal((1_000m, 0m, true), (small.Vat, small.Withheld, small.BelowLimit));

        var rent = TaxCalculators.FromNet(8_000m, tax.Withholding("kira").Rate);
        // Grossing up 8,000 at the 20 % rent rate: 8,000 / 0.8 = 10,000.
        Assert.Equal((10_000m, 2_000m, 8_000m), (rent.Gross, rent.Withholding, rent.Net));
        var receipt = TaxCalculators.FreelanceFromCollected(10_200m, 0.20m, 0.20m, consulting, tax.InvoiceLimit);
        // 10,200 / (1 - 0.20 + 0.20 x 0.1) = 12,439.02 gross.
        Assert.Equal((12_439.02m, 2_487.80m, 2_239.02m), (receipt.Gross, receipt.IncomeTax, receipt.VatWithheld));
    }

    [Fact]
    public void Stamp_duty_is_capped_and_pos_is_solved_back_from_the_deposit()
    {
        var tax = Catalog.TaxYearFor(2025)!;
        var contract = tax.StampPapers.Single(p => p.Key == "sozlesme").Rate;
        // 100,000 x 9.48 per mille = 948, under the cap.
        Assert.Equal(948m, TaxCalculators.StampDuty(100_000m, contract, tax.StampDutyCap, out var capped));
        Assert.False(capped);
        // A huge amount returns the cap itself and sets the out flag.
        Assert.Equal(tax.StampDutyCap, TaxCalculators.StampDuty(5_000_000_000m, contract, tax.StampDutyCap, out capped));
        Assert.True(capped);

        // 100 / (1 - 0.02 x 1.05) = 102.15 charged; run forward it deposits a cent more.
        var pos = TaxCalculators.PosFromDeposited(100m, 0.02m, tax.BankTransactionTax);
        // Commission 102.15 x 2 % = 2.04, bank tax 5 % of that = 0.10, so 102.15 - 2.04 - 0.10 =
        // 100.01; the rounding leaves the cent.
        Assert.Equal((102.15m, 2.04m, 0.10m, 100.01m), (pos.Charged, pos.Commission, pos.BankTax, pos.Deposited));
    }

    [Fact]
    public void Late_fee_charges_each_month_at_the_rate_in_force_when_it_starts()
    {
        var rules = Catalog.LateFee!;
        // 15.04 -> 20.06.2024: two months starting 16.04 and 16.05 (3.5 %, the 4.5 % rate starts
        // 17.05), then five days at 4.5 % / 30 = 0.15 %.
        var fee = LateFeeCalculator.Calculate(10_000m, new DateOnly(2024, 4, 15), new DateOnly(2024, 6, 20), rules);
        Assert.Equal((2, 5, 775m), (fee.Months, fee.Days, fee.Total));
        // 10,000 x 3.5 % x 2 = 700 for the months, and 10,000 x 0.15 % x 5 = 75 for the days.
        Assert.Equal([700m, 75m], fee.Lines.Select(l => l.Amount));
        Assert.Equal(0.0015m, LateFeeCalculator.DailyRate(0.045m));

        var tiny = LateFeeCalculator.Calculate(10m, new DateOnly(2024, 6, 1), new DateOnly(2024, 6, 2), rules);
        // One day on 10 gives a fee under the minimum, so the minimum is charged and flagged.
        Assert.True(tiny.MinimumApplied);
        Assert.Equal(LateFeeCalculator.Minimum, tiny.Total);
        // A zero-length period gives no fee, and the minimum is not applied.
        Assert.Equal(0m, LateFeeCalculator.Calculate(10m, new DateOnly(2024, 6, 1), new DateOnly(2024, 6, 1), rules).Total);
        // A start date before the earliest rate in the rules is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            LateFeeCalculator.Calculate(10m, new DateOnly(2020, 1, 1), new DateOnly(2024, 6, 1), rules));
    }

    [Fact]
    public void Penalties_take_the_detection_minimum_the_caps_and_the_reduction()
    {
        // Built inline, so these figures do not depend on the catalog; the comments below read the
        // fields through the expected results.
        var year = new PenaltyYear(2025, [], 0.10m, [1_000m, 2_000m], 500_000m, [100m, 200m], 10_000m, 200_000m, [],
            ReductionLimit: 1_500m, Sources: []);
        // 10 % of 5,000 is below the first minimum of 1,000; up to the limit 75 % comes off.
        Assert.Equal(new PenaltyResult(1_000m, 0.75m, 250m, false), PenaltyCalculator.Document(5_000m, 1, year));
        // Third detection reuses the last step (2,000); above the limit only 50 % comes off.
        Assert.Equal(new PenaltyResult(2_000m, 0.5m, 1_000m, false), PenaltyCalculator.Document(5_000m, 3, year));
        // 10 % of 9,000,000 is 900,000, capped at 500,000; the amount is above the reduction
        // limit, so half comes off.
        Assert.Equal(new PenaltyResult(500_000m, 0.5m, 250_000m, true), PenaltyCalculator.Document(9_000_000m, 1, year));
        // At 200 a slip on the second detection, 60 slips would be 12,000, so the 10,000 cap
        // applies.
        Assert.Equal(new PenaltyResult(10_000m, 0.5m, 5_000m, true), PenaltyCalculator.Slips(60, 2, year));
        // A detection count of zero is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PenaltyCalculator.Slips(1, 0, year));
    }

    [Fact]
    public void Severance_uses_the_ceiling_and_notice_pay_is_taxed_on_top_of_the_year()
    {
        var labor = Catalog.Labor!;
        var exit = new DateOnly(2025, 8, 31);
        var ceiling = labor.CeilingOn(exit).Amount;
        // The ceiling is picked by the exit date, so this figure ties the test to the period that
        // holds 31.08.2025.
        Assert.Equal(53_919.68m, ceiling);
        var s = LaborCalculators.Severance(new DateOnly(2020, 3, 1), exit, 60_000m, ceiling, 400_000m,
            Catalog.PayrollFor(2025)!.IncomeTax, 0.00759m);
        // From 01.03.2020 to 31.08.2025 is 5 years, 6 months, 0 days.
        Assert.Equal(new ServicePeriod(5, 6, 0), s.Service);
        // 5.5 x 53,919.68; stamp duty 7.59 per mille.
        Assert.Equal((true, true, 296_558.24m, 2_250.88m, 294_307.36m), (s.Eligible, s.Capped, s.Gross, s.StampDuty, s.Net));
        // 8 weeks at 2,000 a day, all in the 27 % band above 400,000.
        Assert.Equal((8, 112_000m, 30_240m, 850.08m, 80_909.92m),
            (s.NoticeWeeks, s.NoticeGross, s.NoticeIncomeTax, s.NoticeStampDuty, s.NoticeNet));

        // Under a year of service: no severance, four weeks' notice, 28 days x 1,000.
        var shortJob = LaborCalculators.Severance(new DateOnly(2025, 1, 1), new DateOnly(2025, 6, 30), 30_000m, ceiling, 0m, [], 0.00759m);
        Assert.Equal((false, 0m, 4, 28_000m), (shortJob.Eligible, shortJob.Gross, shortJob.NoticeWeeks, shortJob.NoticeGross));
    }

    [Fact]
    public void Annual_leave_follows_the_service_tiers_age_and_underground_work()
    {
        var rules = Catalog.Labor!.Leave;
        var leave = LaborCalculators.AnnualLeave(new DateOnly(2019, 9, 1), new DateOnly(2025, 9, 1), false, false, rules);
        // Six completed years give 20 days, and the next entitlement falls on the next
        // anniversary.
        Assert.Equal((6, 20, new DateOnly(2026, 9, 1)), (leave.CompletedYears, leave.Days, leave.NextEntitlement));
        Assert.Equal(14, LaborCalculators.LeaveDays(5, false, false, rules));
        Assert.Equal(24, LaborCalculators.LeaveDays(2, youngOrOld: true, underground: true, rules));
        Assert.Equal(26, LaborCalculators.LeaveDays(15, false, false, rules));
        // Less than a full year of service gives no leave.
        Assert.Equal(0, LaborCalculators.LeaveDays(0, false, false, rules));
    }

    [Fact]
    public void Deadlines_move_past_weekends_and_holidays()
    {
        var calendar = Catalog.Calendar!;
        // Saturday 29.03.2025, then the three days of Ramazan Bayramı.
        var shifted = TaxCalendar.Shift(new DateOnly(2025, 3, 29), calendar);
        // Four days are skipped: the Saturday, the Sunday and two more holiday days, so the
        // deadline lands on 02.04.
        Assert.Equal((new DateOnly(2025, 4, 2), 4, true), (shifted.Last, shifted.Skipped.Count, shifted.Covered));
        // A year the calendar does not list reports Covered false rather than guessing.
        Assert.False(TaxCalendar.Shift(new DateOnly(2027, 1, 1), calendar).Covered);
        // The Cumhuriyet Bayramı eve is a half day and stays a working day.
        Assert.True(calendar.IsWorkingDay(new DateOnly(2025, 10, 28)));
        Assert.Equal(new DateOnly(2025, 5, 17), TaxCalendar.Provisional(2025, 1));
        Assert.Equal(new DateOnly(2026, 5, 14), TaxCalendar.Ledger(2025, 12, incomeTaxpayer: false));
        Assert.Equal(new DateOnly(2025, 7, 10), TaxCalendar.Ledger(2025, 3, incomeTaxpayer: true));
        Assert.Equal(new DateOnly(2026, 3, 31), TaxCalendar.AnnualReturn(2025, corporate: false));
        // The 31st is clamped to the last day of February.
        Assert.Equal(new DateOnly(2025, 2, 28), TaxCalendar.NextMonthDay(2025, 1, 31));
    }

    [Fact]
    public void E_document_duties_follow_revenue_and_bookkeeping()
    {
        var rules = Catalog.EDocuments!;
        // Revenue for 2023 is fixed and every flag is false, so only the bookkeeping type and the
        // 2024 revenue change the duties.
        EDocumentProfile Profile(Bookkeeping books, decimal revenue2024) =>
            new(new Dictionary<int, decimal> { [2023] = 1_000_000m, [2024] = revenue2024 }, books,
                false, false, false, false, false, false, false, false, false, false);

        var big = EDocumentCheck.Evaluate(Profile(Bookkeeping.Balance, 3_500_000m), rules);
        // Results come back in a fixed document order, which the index checks below rely on.
        Assert.Equal(["e-Fatura", "e-Arşiv Fatura", "e-Defter", "e-İrsaliye", "e-Serbest Meslek Makbuzu", "e-Müstahsil Makbuzu"],
            big.Select(d => d.Document));
        Assert.Equal((DutyStatus.Required, new DateOnly(2025, 7, 1)), (big[0].Status, big[0].From));
        // A duty caused by 2024 revenue starts on 01.07.2025.
        Assert.Equal(new DutyCause(DutyReason.Revenue, 2024), big[0].Causes.Single());
        Assert.Equal(big[0].From, big[1].From);
        Assert.Equal(rules.BalanceLedgerFrom, big[2].From);
        // e-Defter is required both by the balance-sheet books and by the e-Fatura duty, and the
        // causes come in that order.
        Assert.Equal([DutyReason.BalanceSheet, DutyReason.InvoiceDuty], big[2].Causes.Select(c => c.Reason));
        Assert.Equal(DutyStatus.NotRequired, big[3].Status);

        // Below the threshold a small (business-book) taxpayer still issues e-Arşiv, undated.
        var small = EDocumentCheck.Evaluate(Profile(Bookkeeping.Business, 900_000m), rules);
        // The e-Fatura duty is not required, and its single cause says why.
        Assert.Equal(DutyReason.BelowThreshold, small[0].Causes.Single().Reason);
        Assert.Equal((DutyStatus.Required, (DateOnly?)null, DutyReason.SmallBusinessArchive),
            (small[1].Status, small[1].From, small[1].Causes.Single().Reason));
        var freelance = EDocumentCheck.Evaluate(Profile(Bookkeeping.Freelance, 900_000m), rules);
        // For freelance books e-Arşiv gets the catalog's dated start, and the freelance receipt
        // (index 4) is required.
        Assert.Equal((rules.ArchiveAllFrom, DutyStatus.Required), (freelance[1].From!.Value, freelance[4].Status));
    }
}
