
namespace BraviVo.Core.Calculations;

/// <summary>
/// VAT result. Withheld is the part of the VAT the client retains, VatCollected is the VAT left to collect and
/// Payable is the total less the withheld amount.
/// </summary>
public sealed record VatResult(decimal Base, decimal Vat, decimal Total, decimal Withheld, decimal VatCollected, decimal Payable, bool BelowLimit);

/// <summary>Withholding result: the gross amount, the tax withheld from it and the net amount.</summary>
public sealed record WithholdingResult(decimal Gross, decimal Withholding, decimal Net);

public sealed record FreelanceResult(decimal Gross, decimal IncomeTax, decimal NetFee, decimal Vat, decimal VatWithheld, decimal VatCollected, decimal Collected, decimal ReceiptTotal, bool BelowLimit);

public sealed record PosResult(decimal Charged, decimal Commission, decimal BankTax, decimal Deposited);

/// <summary>
/// Tax calculations, kept apart from the UI. Amounts are rounded first and the rounded values are used wherever
/// further calculations follow.
/// </summary>
public static class TaxCalculators
{
    public static VatResult Vat(decimal amount, bool includesVat, decimal rate, VatWithholdingRule? withholding, decimal invoiceLimit)
    {
        Check(amount);
        if (rate is < decimal.Zero or >= 1m)
            throw new ArgumentOutOfRangeException(nameof(rate), "CALC_RATE_INVALID");

        var total = Amounts.Round(amount);
        // The base is rounded first and the VAT is taken as the difference, so base + VAT always
        // equals the rounded total. For 118.00 at 20%: base 98.33, VAT 19.67.
        var @base = includesVat ? Amounts.Round(total / (1m + rate)) : total;
        var vat = includesVat ? total - @base : Amounts.Round(total * rate);

        var totalWithVat = @base + vat;
        var withheld = WithheldVat(vat, totalWithVat, withholding, invoiceLimit, out var below);

        return new VatResult(@base, vat, totalWithVat, withheld, vat - withheld, totalWithVat - withheld, below);
    }

    /// <summary>Calculates income tax from the gross amount (amount from which tax is withheld: GVK 25/1-c-d, 30/1-d).</summary>
    public static WithholdingResult FromGross(decimal gross, decimal rate)
    {
        Check(gross);
        CheckRate(rate);
        var g = Amounts.Round(gross);
        var withheld = Amounts.Round(g * rate);
        return new(g, withheld, g - withheld);
    }

    /// <summary>Calculates income tax from the net amount by backtracking, first the rounded gross and then the tax from the rounded gross.</summary>
    public static WithholdingResult FromNet(decimal net, decimal rate)
    {
        Check(net);
        CheckRate(rate);
        // The gross is rounded before FromGross takes the tax from it, so net + tax matches the
        // returned gross, though the net may differ by a cent from the input.
        var gross = Amounts.Round(Amounts.Round(net) / (1m - rate));
        return FromGross(gross, rate);
    }

    /// <summary>
    /// Income tax and VAT withholding are independent of each other and both are calculated from the gross amount.
    /// Income tax in full, VAT at the client's withholding rule.
    /// </summary>
    public static FreelanceResult Freelance(decimal gross, decimal incomeTaxRate, decimal vatRate, VatWithholdingRule? withholding, decimal invoiceLimit)
    {
        Check(gross);
        // A zero income tax rate is allowed here, unlike in the withholding calculations.
        CheckRate(incomeTaxRate, allowZero: true);
        if (vatRate is < decimal.Zero or >= 1m)
            throw new ArgumentOutOfRangeException(nameof(vatRate), "CALC_RATE_INVALID");

        var g = Amounts.Round(gross);
        var incomeTax = Amounts.Round(g * incomeTaxRate);
        var vat = Amounts.Round(g * vatRate);
        var total = g + vat;
        var withheld = WithheldVat(vat, total, withholding, invoiceLimit, out var below);

        return new(g, incomeTax, g - incomeTax, vat, withheld, vat - withheld, g - incomeTax + vat - withheld, total, below);
    }

    /// <summary>
    /// Calculates the gross amount back from the Collected amount. Works both with and without VAT withholding.
    /// With a withholding rule it first solves with withholding; if that total lies above the limit the result is used,
    /// otherwise withholding does not apply and it is solved again without withholding.
    /// </summary>
    public static FreelanceResult FreelanceFromCollected(decimal collected, decimal incomeTaxRate, decimal vatRate, VatWithholdingRule? withholding, decimal invoiceLimit)
    {
        FreelanceResult Solve(bool withWithholding)
        {
            var wa = withWithholding && withholding is not null
                ? (decimal)withholding.Numerator / withholding.Denominator
                : decimal.Zero;
            // Collected per unit of gross: gross less income tax plus VAT less the withheld share.
            // With 20% income tax, 20% VAT and 2/10 withheld, r = 1 - 0.2 + 0.2 * 0.8 = 0.96.
            var r = 1m - incomeTaxRate + vatRate * (1m - wa);
            // A zero or negative factor would divide by zero or give a negative gross.
            if (r <= decimal.Zero)
                throw new ArgumentOutOfRangeException(nameof(incomeTaxRate), "CALC_RATE_INVALID");
            // The gross is solved from the collected amount and then run forward through
            // Freelance, so the returned Collected can differ from the input by rounding cents.
            return Freelance(Amounts.Round(Amounts.Round(collected) / r), incomeTaxRate, vatRate, withholding, invoiceLimit);
        }

        Check(collected);
        if (withholding is null)
            return Solve(false);

        var result = Solve(true);
        // A withheld solve whose total lands at or below the limit is inconsistent, because
        // withholding would not apply there, so the amount is solved again without it.
        return !result.BelowLimit ? result : Solve(false);
    }

    /// <summary>
    /// Stamp duty: the rate is multiplied by the amount and rounded to 2 decimals; if it exceeds the cap, the cap is applied instead.
    /// </summary>
    public static decimal StampDuty(decimal amount, decimal rate, decimal cap, out bool capped)
    {
        Check(amount);
        if (rate is <= 0m or >= 0.1m)
            throw new ArgumentOutOfRangeException(nameof(rate), "CALC_RATE_INVALID");
        // The cap is compared with the rounded duty and is returned as given.
        var computed = Amounts.Round(Amounts.Round(amount) * rate);
        capped = computed > cap;
        return capped ? cap : computed;
    }

    /// <summary>POS/Virtual POS from the charged amount, proceeding forward to the deposited amount.</summary>
    public static PosResult PosFromCharged(decimal charged, decimal commissionRate, decimal bankTaxRate)
    {
        Check(charged);
        CheckCommission(commissionRate, bankTaxRate);
        var gross = Amounts.Round(charged);
        var commission = Amounts.Round(gross * commissionRate);
        var bankTax = Amounts.Round(commission * bankTaxRate);
        return new(gross, commission, bankTax, gross - commission - bankTax);
    }

    /// <summary>POS/Virtual POS from the deposited amount, working backwards to the charged amount.</summary>
    public static PosResult PosFromDeposited(decimal deposited, decimal commissionRate, decimal bankTaxRate)
    {
        Check(deposited);
        CheckCommission(commissionRate, bankTaxRate);
        var d = Amounts.Round(deposited);
        // Each unit charged loses the commission plus the bank tax on that commission. At 2%
        // commission and 5% bank tax, 100.00 deposited gives 100 / 0.979 = 102.15 charged.
        var charged = Amounts.Round(d / (1m - commissionRate * (1m + bankTaxRate)));
        // The charged amount is run forward again, so Deposited may be a cent off the requested
        // figure.
        return PosFromCharged(charged, commissionRate, bankTaxRate);
    }

    // -- Shared -----------------------------------------------------------------------------------

    /// <summary>Nothing is withheld if no withholding rule is set or if the total is at or below the limit.</summary>
    private static decimal WithheldVat(decimal vat, decimal total, VatWithholdingRule? withholding, decimal invoiceLimit, out bool belowLimit)
    {
        // BelowLimit is only true when a rule exists; without a rule it stays false even for small
        // totals.
        belowLimit = withholding is not null && total <= invoiceLimit;
        // The VAT is multiplied by the numerator before the division, so the fraction is not
        // rounded before it is applied.
        return withholding is null || belowLimit ? decimal.Zero : Amounts.Round(vat * withholding.Numerator / withholding.Denominator);
    }

    private static void Check(decimal amount)
    {
        if (amount is < 0 or > Amounts.Max)
            throw new ArgumentOutOfRangeException(nameof(amount), "CALC_AMOUNT_INVALID");
    }

    private static void CheckRate(decimal rate, bool allowZero = false)
    {
        if (rate >= 1m || rate < 0 || (!allowZero && rate == 0))
            throw new ArgumentOutOfRangeException(nameof(rate), "CALC_RATE_INVALID");
    }

    private static void CheckCommission(decimal commissionRate, decimal bankTaxRate)
    {
        // Keeping the commission below 0.5 and the bank tax below 1 keeps the divisor in
        // PosFromDeposited above zero.
        if (commissionRate is < 0m or >= 0.5m || bankTaxRate is < 0 or >= 1m)
            throw new ArgumentOutOfRangeException(nameof(commissionRate), "CALC_RATE_INVALID");
    }
}
