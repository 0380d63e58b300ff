/*
 * Holds the rates, limits and stamp figures for one tax year as records, along with the source
 * pages behind each group of figures. Withholding rates are looked up by key, and
 * RequiredWithholdings names nine such keys.
 */
namespace BraviVo.Core.Calculations;

public sealed record TaxYear(
   int Year, decimal InvoiceLimit, IReadOnlyList<decimal> VatRates,
   IReadOnlyList<VatWithholdingRule> VatWithholding, IReadOnlyList<WithholdingRate> IncomeWithholding,
   decimal StampDutyCap, IReadOnlyList<StampPaper> StampPapers, IReadOnlyList<FixedStamp> StampFixed,
   decimal BankTransactionTax, TaxSources Sources)
{
   public static readonly IReadOnlyList<string> RequiredWithholdings =
      ["kira", "serbest-meslek", "telif", "hayvan-borsa", "hayvan", "mahsul-borsa", "mahsul", "hizmet-orman", "hizmet"];

   /// <summary>
   /// Compares keys with ordinal, case-sensitive equality and returns the first match; First throws
   /// InvalidOperationException when no rate has the key, so an unknown key never yields null.
   /// </summary>
   public WithholdingRate Withholding(string key) => IncomeWithholding.First(w => w.Key == key);
}

public sealed record TaxSources(IReadOnlyList<string> Vat, IReadOnlyList<string> Withholding,
                                IReadOnlyList<string> Stamp, IReadOnlyList<string> Pos)
{
   /// <summary>Every page named as a source, each once.</summary>
   public IEnumerable<string> All => Vat.Concat(Withholding).Concat(Stamp).Concat(Pos).Distinct(StringComparer.Ordinal);
}
