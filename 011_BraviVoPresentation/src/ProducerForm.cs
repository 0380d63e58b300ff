/*
 * Computes the income-tax withholding on a producer receipt. The user picks a product or service
 * category, whose rate comes from the selected tax year, and enters either the gross price or the
 * net amount paid to the farmer. CreateInputs and Update both build the category list from the
 * same six keys through the year's Withholding lookup, so the choice labels carry that year's
 * rates. Calculate derives gross, withholding and net, and lists the rate of every category as
 * parameters.
 */
using System.Globalization;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// Müstahsil makbuzu (e-Müstahsil): tarıma dayalı ürün bedeli ve stopaj. GVK 94/11.
/// </summary>
public sealed class ProducerForm : TaxFormCalculator
{
    /// <summary>
    /// This order sets the order of both the category choices and the parameter rows; the default
    /// choice "mahsul" in CreateInputs must stay one of these keys.
    /// </summary>
    private static readonly string[] Products =
        ["hayvan-borsa", "hayvan", "mahsul-borsa", "mahsul", "hizmet-orman", "hizmet"];

    private static readonly IReadOnlyList<string> Method =
    [
        "Stopaj = ürün bedeli × oran; çiftçiye ödenecek = bedel − stopaj. Ödenecek tutardan brüte: brüt = net ÷ (1 − oran).",
        "Oran, ürünün hayvan ve hayvansal ürün ya da diğer zirai mahsul olmasına ve ticaret borsasında tescil ettirilip ettirilmediğine göre değişir (GVK 94/11, BKK 2009/14592).",
    ];

    public override string Key => "mustahsil";
    public override string Name => "Müstahsil makbuzu (e-Müstahsil)";
    public override string Description => "Ürün bedeli, stopaj ve ödenecek tutar";

    public override string Subtitle =>
        "Çiftçiden alınan ürün ya da hizmet için gelir vergisi stopajı (GVK 94/11). Brüt bedeli ya da ödenecek tutarı yazın.";

    public override string Scope =>
        "Makbuzda ayrıca kesilebilen SGK prim kesintisi (5510 md. 52), borsa tescil ücreti ve mera fonu bu hesaba dahil değildir. Gerçek usulde vergilendirilmeyen çiftçinin teslimi KDV'den istisnadır (KDVK 17/4-b).";

    protected override string FileStem => "Müstahsil makbuzu";

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        var year = TaxYearInput(catalog, today.Year);
        // The preselected year key is parsed with invariant culture, so the initial category
        // labels already carry that year's rates.
        var taxYear = catalog.TaxYearFor(int.Parse(year.Selected.Key, CultureInfo.InvariantCulture));

        return
        [
            year,
            new AmountInputViewModel("tutar", "Tutar", "₺"),
            new ChoiceInputViewModel("tur", "Yazılan tutar",
            [
                new FormChoice("brut", "Ürün bedeli (brüt)"),
                new FormChoice("net", "Çiftçiye ödenecek (net)"),
            ]),
            new ChoiceInputViewModel("urun", "Ürün veya hizmet", ProductChoices(taxYear), "mahsul"),
        ];
    }

    /// <summary>
    /// Each choice shows the shortened label followed by its rate, and keeps the full label as its
    /// third argument.
    /// </summary>
    private static IReadOnlyList<FormChoice> ProductChoices(TaxYear year) =>
        Products.Select(year.Withholding)
            .Select(w => new FormChoice(w.Key, $"{ShortLabel(w)} · {Rate(w.Rate)}", w.Label))
            .ToArray();

    /// <summary>
    /// Keeps only the text before the first " (GVK". For "X (GVK 94/11)" it returns "X", and a
    /// label without that marker is returned whole.
    /// </summary>
    private static string ShortLabel(WithholdingRate rate) => rate.Label.Split(" (GVK", 2)[0];

    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        // Yılı değişince seçenekler o yılın oranlarıyla yeniden kurulur.
        inputs.Choice("urun").Replace(ProductChoices(YearOf(inputs, catalog)));
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        // The rate follows the selected category, so the same amount gives a different withholding
        // for each category.
        var rate = year.Withholding(inputs.Selected("urun"));
        var notes = new List<string>();
        var rows = new List<FormLine>();

        if (AmountOrNote(inputs.Amount("tutar"), notes) is { } amount)
        {
            // gross is true when the entered figure is the net payment; the gross price is then
            // derived from it.
            var gross = inputs.Selected("tur") == "net";
            var calculated = gross
                ? TaxCalculators.FromNet(amount, rate.Rate)
                : TaxCalculators.FromGross(amount, rate.Rate);

            rows.Add(FormLine.Money("Ürün veya hizmet bedeli (brüt)", calculated.Gross));
            rows.Add(FormLine.Money($"Gelir vergisi stopajı ({Rate(rate.Rate)})", calculated.Withholding));
            rows.Add(FormLine.Money("Çiftçiye ödenecek", calculated.Net, strong: true));

            // Deriving gross from net can yield a net that differs from the rounded entered
            // amount; the note then reports the net actually produced.
            if (gross && calculated.Net != Amounts.Round(amount))
            {
                notes.Add(CalculationTexts.RoundingNote(calculated.Net));
            }
        }

        var parameters = new List<ParameterLine> { YearLine(year) };
        // All six categories of the year are listed here, not only the selected one.
        parameters.AddRange(Products.Select(year.Withholding)
            .Select(w => new ParameterLine(w.Label, Rate(w.Rate))));

        return new(rows, notes, parameters, Method, year.Sources.Withholding);
    }
}
