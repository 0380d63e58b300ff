/*
 * Builds three invoice-tab calculators on a shared base. Each one creates its inputs from a tax
 * year in the catalog and rebuilds the year-dependent choice lists when that year changes. It then
 * turns the entered amount into result lines, notes, parameter lines, method text and sources. The
 * base class supplies year lookup, amount validation, VAT rate choices and the string form of
 * withholding rules used as choice keys, so the keys written by CreateInputs and Update are the
 * same ones read back in Calculate. All arithmetic goes to TaxCalculators; the forms only choose
 * which function to call and which of its outputs to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// Shared base for the invoice forms (VAT, rent, freelance). They all
/// belong to one tab, work against the selected tax year and only differ
/// in their inputs and in how they calculate.
/// </summary>
public abstract class TaxFormCalculator : FormCalculator
{
    /// <summary>
    /// All three forms return the same tab key, so they are grouped together under one tab.
    /// </summary>
    public override string Tab => "fatura";

    /// <summary>
    /// A form is offered only when the catalog has at least one tax year, since the year input and
    /// every lookup below depend on one.
    /// </summary>
    public override bool IsAvailable(CalculationCatalog catalog) =>
        catalog.TaxYears.Count > 0;

    /// <summary>
    /// Resolves the year selected in the inputs to its TaxYear; Calculate and Update both start
    /// here so rates, limits and withholding rules all come from the same year.
    /// </summary>
    protected static TaxYear YearOf(FormInputs inputs, CalculationCatalog catalog) =>
        catalog.TaxYearFor(SelectedYear(inputs));

    /// <summary>
    /// The year choice lists every catalog year, and today's year is passed along to YearInput as
    /// the current one.
    /// </summary>
    protected static ChoiceInputViewModel TaxYearInput(CalculationCatalog catalog, int currentYear) =>
        YearInput(catalog.TaxYears.Select(t => t.Year), currentYear);

    /// <summary>
    /// Returns the amount to calculate with, or null to skip the calculation. An invalid field adds
    /// a note naming its label; an empty field or an entered 0 returns null without a note, so
    /// Calculate then yields no result lines at all.
    /// </summary>
    protected static decimal? AmountOrNote(AmountInputViewModel input, List<string> notes)
    {
        if (!input.IsValid)
        {
            notes.Add(CalculationTexts.InvalidField(input.Label));
            return null;
        }
        return input.IsEmpty || input.Value == 0m ? null : input.Value;
    }

    /// <summary>
    /// Prefixes the percent sign to the text CalculationTexts.Percent produces for the fraction.
    /// </summary>
    protected static string Rate(decimal fraction) =>
        "%" + CalculationTexts.Percent(fraction);

    // ── KDV oranları ─────────────────────────────────────────────────────────

    protected static IReadOnlyList<FormChoice> VatRateChoices(TaxYear year, bool withNone = false)
    {
        // Rates are listed highest first, and each key is the rate written with the invariant
        // culture, so VatRateOf can parse it back whatever the user's decimal separator is.
        var choices = year.VatRates
            .OrderByDescending(r => r)
            .Select(r => new FormChoice(r.ToString(System.Globalization.CultureInfo.InvariantCulture), Rate(r)))
            .ToList();
        // The extra choice has key "0", which VatRateOf parses as a zero rate; FreelanceForm
        // treats that as a receipt without VAT.
        if (withNone)
        {
            choices.Add(new FormChoice("0", "KDV yok (istisna)"));
        }
        return choices;
    }

    /// <summary>
    /// Parses the selected "kdv" key with the invariant culture, mirroring how VatRateChoices wrote
    /// it; a key in any other form makes decimal.Parse throw a FormatException.
    /// </summary>
    protected static decimal VatRateOf(FormInputs inputs) =>
        decimal.Parse(inputs.Selected("kdv"), System.Globalization.CultureInfo.InvariantCulture);

    // ── KDV tevkifatı ────────────────────────────────────────────────────────

    protected static FormChoice WithholdingChoice(VatWithholdingRule rule) => new(
        Key: rule.Code + "|" + rule.Label,
        Label: rule.Label + " · " + rule.Ratio,
        Detail: "KDV GUT I/C-" + rule.Code + " · Kim uygular: " + rule.Buyers);

    /// <summary>
    /// Matches the selected key against code and label joined with "|", the same form
    /// WithholdingChoice builds. The "yok" choice matches no rule and gives null, meaning no
    /// withholding; if two rules share code and label, the first one wins.
    /// </summary>
    protected static VatWithholdingRule? WithholdingOf(FormInputs inputs, TaxYear year) =>
        year.VatWithholding.FirstOrDefault(rule =>
            rule.Code + "|" + rule.Label == inputs.Selected("tevkifat"));

    protected static ParameterLine YearLine(TaxYear year) =>
        new("Yıl", year.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Shows the same InvoiceLimit that Calculate passes to TaxCalculators to decide whether the
    /// invoice falls below the limit.
    /// </summary>
    protected static ParameterLine LimitLine(TaxYear year) => new(
        $"Fatura sınırı ve kısmi tevkifat sınırı ({year.Year})",
        Amounts.Money(year.InvoiceLimit) + " (VUK 232, KDV GUT I/C-2.1.3.1)");
}

/// <summary>
/// VAT, and VAT withholding where the buyer is liable for the withheld part.
/// </summary>
public sealed class VatForm : TaxFormCalculator
{
    public override string Key => "kdv";
    public override string Name => "KDV ve tevkifat";
    public override string Description => "Matrah, KDV ve kısmi tevkifat";

    public override string Subtitle =>
        "Tutarı KDV hariç ya da KDV dahil yazın; tevkifatlı işlemde alıcının beyan edeceği KDV ayrıca gösterilir.";

    public override string Scope =>
        "KDV Genel Uygulama Tebliği'ndeki kısmi tevkifat işlemleri içindir. Tam tevkifat (yurt dışından alınan hizmet, kiralama vb.), istisnalar ve özel matrah hesapları bu hesaba dahil değildir.";

    protected override string FileStem => "KDV tevkifatı";

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        var year = TaxYearInput(catalog, today.Year);
        // The initial rate and withholding lists come from whichever year the year input starts
        // on, its key parsed back to an int; later year changes are handled by Update.
        var taxYear = catalog.TaxYearFor(int.Parse(year.Selected.Key, System.Globalization.CultureInfo.InvariantCulture));

        return
        [
            year,
            new AmountInputViewModel("tutar", "Tutar", "₺"),
            new ChoiceInputViewModel("tur", "Yazılan tutar", new[]
            {
                new FormChoice("haric", "KDV hariç"),
                new FormChoice("dahil", "KDV dahil"),
            }),
            new ChoiceInputViewModel("kdv", "KDV oranı", VatRateChoices(taxYear)),
            new ChoiceInputViewModel("tevkifat", "Tevkifat", Withholdings(taxYear)),
        ];
    }

    /// <summary>
    /// The leading "yok" choice matches no rule in WithholdingOf, so choosing it calculates with no
    /// withholding.
    /// </summary>
    private static IReadOnlyList<FormChoice> Withholdings(TaxYear year)
    {
        var choices = new List<FormChoice> { new("yok", "Tevkifat yok") };
        choices.AddRange(year.VatWithholding.Select(WithholdingChoice));
        return choices;
    }

    /// <summary>
    /// Replaces only the two lists that depend on the year; the amount and the inclusive/exclusive
    /// choice do not depend on it and are left as they are.
    /// </summary>
    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        inputs.Choice("kdv").Replace(VatRateChoices(year));
        inputs.Choice("tevkifat").Replace(Withholdings(year));
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        // The rate and rule are resolved before the amount is checked, so the parameter lines
        // below can show them even when no amount is given.
        var rate = VatRateOf(inputs);
        var rule = WithholdingOf(inputs, year);
        var notes = new List<string>();
        var lines = new List<FormLine>();

        var amount = AmountOrNote(inputs.Amount("tutar"), notes);
        // Without a valid non-zero amount the result still carries parameters, method and sources,
        // only with no lines.
        if (amount is { } value)
        {
            // The second argument is true when the typed amount already includes VAT, so
            // TaxCalculators splits it into base and VAT instead of adding VAT on top.
            var result = TaxCalculators.Vat(value, inputs.Selected("tur") == "dahil", rate, rule, year.InvoiceLimit);

            lines.Add(FormLine.Money("Matrah (KDV hariç)", result.Base));
            lines.Add(FormLine.Money($"Hesaplanan KDV ({Rate(rate)})", result.Vat));
            // The total is emphasised only when nothing is withheld, meaning no rule or an invoice
            // below the limit; otherwise the payable line further down takes the emphasis.
            lines.Add(FormLine.Money("Fatura toplamı (KDV dahil)", result.Total, strong: rule is null || result.BelowLimit));

            // Withholding lines appear only when a rule is chosen and the calculator reports the
            // amount at or above the year's limit.
            if (rule is not null && !result.BelowLimit)
            {
                lines.Add(FormLine.Money($"Tevkif edilen KDV ({rule.Ratio}) · alıcı 2 No.lu KDV beyannamesiyle öder", result.Withheld));
                lines.Add(FormLine.Money("Satıcının tahsil edeceği KDV", result.VatCollected));
                lines.Add(FormLine.Money("Alıcının satıcıya ödeyeceği", result.Payable, strong: true));
            }
            // This note depends only on BelowLimit as TaxCalculators reports it and cites the
            // year's limit.
            if (result.BelowLimit)
            {
                notes.Add(CalculationTexts.BelowWithholdingLimit(year.InvoiceLimit, year.Year));
            }
        }

        return new FormResult(lines, notes, Parameters(year, rate, rule), Method, year.Sources.Vat);
    }

    /// <summary>
    /// The rule's label, ratio, code and buyers are added only when a withholding rule is chosen.
    /// </summary>
    private static IReadOnlyList<ParameterLine> Parameters(TaxYear year, decimal rate, VatWithholdingRule? rule)
    {
        var lines = new List<ParameterLine>
        {
            YearLine(year),
            new("KDV oranı", Rate(rate)),
            LimitLine(year),
        };
        if (rule is not null)
        {
            lines.Add(new("Tevkifat", $"{rule.Label}: {rule.Ratio} (KDV GUT I/C-{rule.Code})"));
            lines.Add(new("Kim uygular", rule.Buyers));
        }
        return lines;
    }

    /// <summary>
    /// Returned unchanged with every result. As the text states, 1000 excluding VAT at a rate of
    /// 0.2 gives VAT 200 and a total of 1200, and 1200 including VAT splits back into 1000 + 200.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "KDV hariç tutarda KDV = matrah × oran. KDV dahil tutarda matrah = tutar ÷ (1 + oran), KDV = tutar − matrah. Tutarlar kuruşa yuvarlanır.",
        "Kısmi tevkifatta alıcı, hesaplanan KDV'nin tevkifat oranındaki kısmını sorumlu sıfatıyla 2 No.lu KDV beyannamesiyle beyan edip öder; kalan KDV'yi satıcıya öder (KDV GUT I/C-2.1.3).",
        "KDV dahil bedeli yılın fatura sınırını aşmayan işlemde tevkifat yapılmaz; aşan işlemde bütün KDV'ye uygulanır. Bu sınırdan kaçınmak için bedel bölünemez (KDV GUT I/C-2.1.3.1).",
    ];
}

/// <summary>Rent withholding (GVK 94/5-a).</summary>
public sealed class RentForm : TaxFormCalculator
{
    public override string Key => "kira";
    public override string Name => "Kira stopajı";
    public override string Description => "Brüt ve net kira, stopaj";

    public override string Subtitle =>
        "İşyeri kirasında kiracının kestiği gelir vergisi stopajı (GVK 94/5-a). Brüt ya da net kirayı yazın.";

    public override string Scope =>
        "Kiracının vergi kesintisi yapmakla sorumlu olduğu kiralar içindir (işletme, serbest meslek erbabı, kamu idaresi …). Kiracı sorumlu değilse (örneğin konutunu kiralayan gerçek kişi) stopaj yapılmaz. Kiraya veren KDV mükellefiyse fatura ve KDV hesabı ayrıdır.";

    protected override string FileStem => "Kira stopajı";

    /// <summary>
    /// No input here depends on the year's lists, so the form does not override Update; the rent
    /// rate is looked up only at calculation time.
    /// </summary>
    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today) =>
    [
        TaxYearInput(catalog, today.Year),
        new AmountInputViewModel("tutar", "Aylık kira", "₺"),
        new ChoiceInputViewModel("tur", "Yazılan tutar", new[]
        {
            new FormChoice("brut", "Brüt kira (stopaj dahil)"),
            new FormChoice("net", "Net kira (kiraya verene ödenen)"),
        }),
    ];

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        // The rate comes from the selected year's withholding entry named "kira", so changing the
        // year changes the rate without touching the inputs.
        var rate = year.Withholding("kira").Rate;
        var notes = new List<string>();
        var lines = new List<FormLine>();

        var amount = AmountOrNote(inputs.Amount("tutar"), notes);
        if (amount is { } value)
        {
            var net = inputs.Selected("tur") == "net";
            // "net" makes FromNet gross the amount up to a gross rent; any other choice treats the
            // amount as gross.
            var result = net
                ? TaxCalculators.FromNet(value, rate)
                : TaxCalculators.FromGross(value, rate);

            lines.Add(FormLine.Money("Brüt kira", result.Gross));
            lines.Add(FormLine.Money($"Gelir vergisi stopajı ({Rate(rate)})", result.Withholding));
            lines.Add(FormLine.Money("Kiraya verene ödenecek net kira", result.Net, strong: true));
            // The annual figures are the rounded monthly amounts multiplied by 12, not values
            // recomputed from an annual gross.
            lines.Add(FormLine.Money("Yıllık brüt kira (12 ay)", result.Gross * 12m));
            lines.Add(FormLine.Money("Yıllık stopaj (12 ay)", result.Withholding * 12m));
            // When grossing up from net, rounding the gross and withholding can make the
            // recomputed net differ from the rounded input; the note then reports the net actually
            // reached.
            if (net && result.Net != Amounts.Round(value))
            {
                notes.Add(CalculationTexts.RoundingNote(result.Net));
            }
        }

        return new FormResult(lines, notes,
            [YearLine(year), new("Stopaj oranı", Rate(rate) + " (GVK 94/5-a)")],
            Method, year.Sources.Withholding);
    }

    private static readonly IReadOnlyList<string> Method =
    [
        "Stopaj = brüt kira × stopaj oranı; net kira = brüt kira − stopaj. Net kiradan brüte: brüt = net ÷ (1 − oran) (GVK 96).",
        "Stopajı kiracı keser, muhtasar beyannameyle beyan edip öder; kiraya veren gerçek kişi yıllık beyannamesinde bu vergiyi mahsup eder.",
    ];
}

/// <summary>
/// A freelancer's receipt (e-SMM ücret makbuzu): gelir vergisi stopajı, and
/// KDV with its withholding where part of it falls to the buyer.
/// </summary>
public sealed class FreelanceForm : TaxFormCalculator
{
    public override string Key => "smm";
    public override string Name => "Serbest meslek makbuzu (e-SMM)";
    public override string Description => "Brüt ücret, stopaj, KDV ve tahsilat";

    public override string Subtitle =>
        "Brüt ücreti ya da tahsil edilecek tutarı yazın; stopaj, KDV ve tevkifat makbuzdaki gibi hesaplanır.";

    public override string Scope =>
        "Serbest meslek erbabının makbuzu içindir. Müşteri vergi kesintisi yapmakla sorumlu değilse (nihai tüketici) stopaj yapılmaz. Avukatlığın yargı ve icra vekâleti tevkifat kapsamında değildir; danışmanlık hizmeti ise kapsamdadır.";

    protected override string FileStem => "Serbest meslek makbuzu";

    /// <summary>KDV tevkifatına giren serbest meslek işleri.</summary>
    private static readonly string[] WithholdingCodes = ["2.1.3.2.2", "2.1.3.2.1", "2.1.3.2.13"];

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        var year = TaxYearInput(catalog, today.Year);
        var taxYear = catalog.TaxYearFor(int.Parse(year.Selected.Key, System.Globalization.CultureInfo.InvariantCulture));

        return
        [
            year,
            new AmountInputViewModel("tutar", "Tutar", "₺"),
            new ChoiceInputViewModel("tur", "Yazılan tutar", new[]
            {
                new FormChoice("brut", "Brüt ücret"),
                new FormChoice("tahsilat", "Tahsil edilecek tutar"),
            }),
            new ChoiceInputViewModel("stopaj", "Gelir vergisi stopajı", IncomeTaxChoices(taxYear)),
            new ChoiceInputViewModel("kdv", "KDV oranı", VatRateChoices(taxYear, withNone: true)),
            new ChoiceInputViewModel("tevkifat", "KDV tevkifatı", Withholdings(taxYear)),
        ];
    }

    /// <summary>
    /// The "serbest-meslek" and "telif" keys are also the names of withholding entries that
    /// Calculate looks up with the selected key, and "yok" is handled separately there; each label
    /// shows the selected year's rate.
    /// </summary>
    private static IReadOnlyList<FormChoice> IncomeTaxChoices(TaxYear year) =>
    [
        new FormChoice("serbest-meslek", "Stopaj yapılır (" + Rate(year.Withholding("serbest-meslek").Rate) + ")",
            "Müşteri işletme, serbest meslek erbabı ya da kamu idaresi (GVK 94/2-b)."),
        new FormChoice("telif", "Telif, patent (" + Rate(year.Withholding("telif").Rate) + ")",
            "GVK 18 kapsamındaki işler (GVK 94/2-a)."),
        new FormChoice("yok", "Stopaj yapılmaz", "Müşteri vergi kesintisi yapmakla sorumlu değil (nihai tüketici)."),
    ];

    private static IReadOnlyList<FormChoice> Withholdings(TaxYear year)
    {
        var choices = new List<FormChoice> { new("yok", "Tevkifat yok") };
        choices.AddRange(year.VatWithholding
            .Where(r => WithholdingCodes.Contains(r.Code))
            .Select(WithholdingChoice));
        return choices;
    }

    /// <summary>
    /// All three lists depend on the year, so all three are rebuilt; the rates in the income tax
    /// labels change with it.
    /// </summary>
    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        inputs.Choice("stopaj").Replace(IncomeTaxChoices(year));
        inputs.Choice("kdv").Replace(VatRateChoices(year, withNone: true));
        inputs.Choice("tevkifat").Replace(Withholdings(year));
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        var none = inputs.Selected("stopaj") == "yok";
        // "yok" means no income tax withholding at a zero rate; any other key is used directly as
        // the name of the year's withholding entry.
        var incomeTax = none ? 0m : year.Withholding(inputs.Selected("stopaj")).Rate;
        var vatRate = VatRateOf(inputs);
        // A zero VAT rate discards any selected withholding rule, since there is no VAT to
        // withhold from.
        var rule = vatRate == 0m ? null : WithholdingOf(inputs, year);
        var notes = new List<string>();
        var lines = new List<FormLine>();

        var amount = AmountOrNote(inputs.Amount("tutar"), notes);
        if (amount is { } value)
        {
            var collected = inputs.Selected("tur") == "tahsilat";
            // "tahsilat" means the amount is what the freelancer collects, so the calculator works
            // back to the gross fee; otherwise the amount is the gross fee.
            var result = collected
                ? TaxCalculators.FreelanceFromCollected(value, incomeTax, vatRate, rule, year.InvoiceLimit)
                : TaxCalculators.Freelance(value, incomeTax, vatRate, rule, year.InvoiceLimit);

            lines.Add(FormLine.Money("Brüt ücret", result.Gross));
            // The income tax line is omitted entirely when no withholding applies, rather than
            // being shown as zero.
            if (incomeTax > 0m) lines.Add(FormLine.Money($"Gelir vergisi stopajı ({Rate(incomeTax)})", result.IncomeTax));
            lines.Add(FormLine.Money("Net ücret", result.NetFee));

            // With the "0" VAT choice no VAT or withholding lines are shown, while the collected
            // and receipt total lines still are.
            if (vatRate > 0m)
            {
                lines.Add(FormLine.Money($"KDV ({Rate(vatRate)})", result.Vat));
                if (rule is not null && !result.BelowLimit)
                {
                    lines.Add(FormLine.Money($"Tevkif edilen KDV ({rule.Ratio}) · müşteri beyan eder", result.VatWithheld));
                    lines.Add(FormLine.Money("Tahsil edilen KDV", result.VatCollected));
                }
            }
            lines.Add(FormLine.Money("Tahsil edilecek tutar", result.Collected, strong: true));
            lines.Add(FormLine.Money("Makbuz toplamı (KDV dahil)", result.ReceiptTotal));

            if (result.BelowLimit)
            {
                notes.Add(CalculationTexts.BelowWithholdingLimit(year.InvoiceLimit, year.Year));
            }
            // Working back from the amount to be collected and then rounding can give a slightly
            // different collected amount; the note reports the one actually reached.
            if (collected && result.Collected != Amounts.Round(value))
            {
                notes.Add(CalculationTexts.RoundingNote(result.Collected));
            }
        }
        // Placed outside the amount block, so this note appears even without an amount whenever a
        // withholding was chosen alongside a zero VAT rate.
        if (vatRate == 0m && inputs.Selected("tevkifat") != "yok")
        {
            notes.Add("KDV'siz makbuzda KDV tevkifatı yoktur.");
        }

        var parameters = new List<ParameterLine>
        {
            YearLine(year),
            new("Gelir vergisi stopajı", incomeTax > 0m ? Rate(incomeTax) + " (GVK 94/2)" : "yapılmaz"),
            new("KDV oranı", vatRate > 0m ? Rate(vatRate) : "KDV yok (istisna)"),
            LimitLine(year),
        };
        if (rule is not null)
        {
            parameters.Add(new("KDV tevkifatı", $"{rule.Label}: {rule.Ratio} (KDV GUT I/C-{rule.Code}) · {rule.Buyers}"));
        }

        var sources = new List<string>();
        sources.AddRange(year.Sources.Withholding);
        // Withholding sources come first, then VAT sources not already listed; Except is
        // set-based, so duplicates within the VAT sources are dropped as well.
        sources.AddRange(year.Sources.Vat.Except(year.Sources.Withholding));

        return new FormResult(lines, notes, parameters, Method, sources);
    }

    /// <summary>
    /// Returned unchanged with every result. Per the formulas here, with gross 1000, a withholding
    /// rate of 0.2, a VAT rate of 0.2 and no VAT withholding, the amount collected is 1000 − 200 +
    /// 200 = 1000, and dividing 1000 by (1 − 0.2 + 0.2) gives back the gross of 1000.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "Stopaj = brüt ücret × stopaj oranı; KDV = brüt ücret × KDV oranı. KDV dahil bedel fatura sınırını aşıyorsa tevkif edilen KDV = KDV × tevkifat oranı.",
        "Tahsil edilecek tutar = brüt ücret − stopaj + KDV − tevkif edilen KDV. Tahsil edilecek tutardan brüte: brüt = tahsilat ÷ (1 − stopaj oranı + KDV oranı × (1 − tevkifat oranı)).",
        "Stopajı ve tevkif edilen KDV'yi müşteri beyan edip öder; serbest meslek erbabı bunları beyannamesinde mahsup eder.",
    ];
}
