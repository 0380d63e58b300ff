/*
 * Computes proportional stamp duty for a single paper. The user picks a paper type from the
 * selected year's list and enters its amount, plus the length in months for a lease. Update
 * rebuilds the paper choices for the chosen year and shows the months field only for the lease key
 * "kira". Calculate multiplies a lease's monthly rent by its months, then applies the paper's rate
 * together with the year's per-paper cap, adding a note when the cap was used. Fixed-amount papers
 * appear only as parameter lines.
 */
using System.Globalization;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// Damga vergisi: nispi kâğıt türü (sözleşme, kira, ücret, makbuz, muhtıra) ve tutar.
/// DVK 1 sayılı tablo.
/// </summary>
public sealed class StampDutyForm : TaxFormCalculator
{
    private static readonly IReadOnlyList<string> Method =
    [
        "Damga vergisi = kâğıttaki tutar × oran; bir kâğıt için alınacak vergi yılın üst sınırını geçemez (DVK 14).",
        "Kira sözleşmesinde vergi, sözleşme süresine göre kira bedeli (aylık kira × ay) üzerinden hesaplanır (DVK 1 sayılı tablo I/A-2).",
    ];

    public override string Key => "damga";
    public override string Name => "Damga vergisi";
    public override string Description => "Sözleşme, kira, ücret ve makbuz";
    public override string Subtitle => "Kâğıdın türünü seçip tutarı yazın; bir kâğıt için yılın üst sınırı uygulanır.";

    public override string Scope =>
        "Tek nüsha, nispi vergiye tabi kâğıt içindir. İstisnalar (DVK 2 sayılı tablo), birden fazla nüsha ve maktu vergili kâğıtlar hesaba dahil değildir; maktu tutarlar “Nasıl hesaplandı?” altında listelenir.";

    protected override string FileStem => "Damga vergisi";

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        var year = TaxYearInput(catalog, today.Year);
        var taxYear = catalog.TaxYearFor(int.Parse(year.Selected.Key, CultureInfo.InvariantCulture));

        return
        [
            year,
            new ChoiceInputViewModel("kagit", "Kâğıt", Papers(taxYear)),
            new AmountInputViewModel("tutar", "Tutar", "₺") { Hint = "Kira sözleşmesinde aylık kirayı yazın." },
            new AmountInputViewModel("sure", "Kira süresi", "ay") { Hint = "Sözleşmedeki süre, ay olarak." },
        ];
    }

    /// <summary>
    /// Labels show each paper's rate in per mille, in the same form the result row uses.
    /// </summary>
    private static IReadOnlyList<FormChoice> Papers(TaxYear year) =>
        year.StampPapers.Select(p =>
            new FormChoice(p.Key, $"{p.Label} · binde {CalculationTexts.PerMille(p.Rate)}"))
            .ToArray();

    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        inputs.Choice("kagit").Replace(Papers(year));

        // Süre alanı yalnız kira sözleşmesinde anlamlı; diğerlerinde gizlenir ve hesaba katılmaz.
        inputs.Amount("sure").IsVisible = inputs.Selected("kagit") == "kira";
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        // First requires the selected key to exist in the year's paper list; otherwise it throws.
        var paper = year.StampPapers.First(p => p.Key == inputs.Selected("kagit"));
        var notes = new List<string>();
        var rows = new List<FormLine>();

        if (AmountOrNote(inputs.Amount("tutar"), notes) is { } amount)
        {
            var taxable = amount;
            var calculable = true;

            // Kira'da vergiye esas tutar, kira süresiyle çarpılmış kira bedeli (DVK tablo, Kira notu).
            if (paper.Key == "kira")
            {
                var months = inputs.Amount("sure");
                // Months must be a whole number from 1 to 1200. Fractional, zero, negative, empty
                // or larger values add the prompt and skip the calculation.
                if (!months.IsValid || months.IsEmpty || months.Value <= 0 || months.Value != decimal.Truncate(months.Value) || months.Value > 1200)
                {
                    notes.Add("Kira süresini ay olarak yazın (örneğin 12).");
                    calculable = false;
                }
                else
                {
                    // Example: a monthly rent of 15.000 ₺ over 12 months gives a taxable amount of
                    // 180.000 ₺.
                    taxable = Amounts.Round(amount * months.Value);
                }
            }

            if (calculable && taxable <= 999_999_999_999.99m)
            {
                var capped = false;
                // The calculator sets capped when the yearly cap replaced the computed tax,
                // which is what triggers the cap note below.
                var tax = TaxCalculators.StampDuty(taxable, paper.Rate, year.StampDutyCap, out capped);

                // Only a lease labels the base as monthly rent times months.
                rows.Add(FormLine.Money(paper.Key == "kira" ? "Vergiye esas tutar (aylık kira × süre)" : "Vergiye esas tutar", Amounts.Round(taxable)));
                rows.Add(FormLine.Money($"Damga vergisi (binde {CalculationTexts.PerMille(paper.Rate)})", tax, strong: true));

                if (capped)
                {
                    notes.Add($"Hesaplanan vergi, bir kâğıt için {year.Year} üst sınırını ({Amounts.Money(year.StampDutyCap)}) aştığından sınır uygulandı (DVK 14).");
                }
            }
        }

        // Only the selected paper's rate is listed here, together with the year's per-paper cap.
        var parameters = new List<ParameterLine>
        {
            YearLine(year),
            new($"Oran", $"{paper.Label}: binde {CalculationTexts.PerMille(paper.Rate)} (DVK 1 sayılı tablo)"),
            new($"Bir kâğıt için üst sınır ({year.Year})", $"{Amounts.Money(year.StampDutyCap)} (DVK 14)"),
        };
        // Fixed-amount papers are outside the calculation and are listed only for reference.
        parameters.AddRange(year.StampFixed.Select(f => new ParameterLine($"Maktu: {f.Label}", Amounts.Money(f.Amount))));

        return new(rows, notes, parameters, Method, year.Sources.Stamp);
    }
}
