/*
 * Builds a form for the fixed amounts of tax procedure irregularity penalties and computes the
 * penalty for one case. CreateInputs sets up the inputs, keyed "tur", "grup", "tespit", "tutar"
 * and "adet". Update refills the group and detection lists from the selected year and kind and
 * shows only the inputs that kind uses. Calculate reads the same keys, switches on the kind string
 * and calls PenaltyCalculator. It then turns the result into a penalty line, a reduction line and
 * a reduced-amount line, plus notes, the year's parameters, method text and sources. The kind keys
 * in Kinds, Update and Calculate must stay identical strings.
 */
using System.Globalization;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// VUK usulsüzlük cezaları: 352 birinci/ikinci derece, 353/1 ve 353/2 (tespit sırasına göre)
/// ve mükerrer 355. Yıllık maktu tutarlar katalogdaki yıl verisinden gelir.
/// </summary>
public sealed class PenaltyForm : FormCalculator
{
    public override string Key => "ceza";

    public override string Name => "Usulsüzlük cezaları";

    public override string Description => "VUK 352, 353 ve mükerrer 355 tutarları";

    public override string Subtitle => "Cezanın türünü ve mükellef grubunu seçin; yılın tutarı ve 30 gün içinde ödemede indirimli tutar gösterilir.";

    public override string Tab => "ceza";

    public override string Scope => "Tekerrür artırımı (VUK 339), aynı nevi usulsüzlüklerde ceza (VUK 336), re'sen takdirde iki kat uygulama, uzlaşma ve pişmanlık hükümleri bu hesaba dahil değildir. Vergi ziyaı cezası vergi tutarına bağlıdır, bu tabloda yer almaz.";

    protected override string FileStem => "Usulsüzlük cezası";

    /// <summary>Katalogda hiçbir yılın ceza tutarları yoksa form gösterilmez.</summary>
    public override bool IsAvailable(CalculationCatalog catalog)
        => catalog.Penalties.Count > 0;

    /// <summary>Başlangıçta ilk ceza türü (352 birinci derece) seçilidir; grup listesi ona göre doldurulur.</summary>
    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        ChoiceInputViewModel year = YearInput(catalog.Penalties.Select(p => p.Year), today.Year);
        // The selected year key is parsed back as an invariant integer, so the first group and
        // detection lists come from the same year row that is shown as selected.
        PenaltyYear row = catalog.PenaltyFor(int.Parse(year.Selected.Key, CultureInfo.InvariantCulture));

        return
        [
            year,
            new ChoiceInputViewModel("tur", "Ceza", Kinds),
            new ChoiceInputViewModel("grup", "Mükellef grubu", Groups(row, "352-1")),
            new ChoiceInputViewModel("tespit", "Takvim yılında kaçıncı tespit", Detections(row)),
            new AmountInputViewModel("tutar", "Belgeye yazılması gereken tutar", "₺")
            {
                Hint = "Belge başına hesaplanır.",
            },
            new AmountInputViewModel("adet", "Belge sayısı", "adet")
            {
                Hint = "Aynı tespitteki belgeler; boş bırakılırsa 1.",
            },
        ];
    }

    /// <summary>
    /// Only "m355" takes the information groups. Every other kind, including both 353 kinds, gets
    /// the irregularity groups, and Update hides the list for the 353 kinds.
    /// </summary>
    private static IReadOnlyList<FormChoice> Groups(PenaltyYear year, string kind)
        => kind == "m355"
            ? [.. year.Information.Select(g => new FormChoice(g.Key, g.Label))]
            : [.. year.Irregularity.Select(g => new FormChoice(g.Key, g.Label))];

    /// <summary>
    /// Gives one choice per entry in DetectionMinimums, keyed "1" to n. The last choice also covers
    /// later detections; with three minimums the labels read "1. tespit", "2. tespit", "3. ve
    /// sonraki tespitler". Both 353 kinds share this list, so its length comes only from
    /// DetectionMinimums.
    /// </summary>
    private static IReadOnlyList<FormChoice> Detections(PenaltyYear year)
        => [.. Enumerable.Range(1, year.DetectionMinimums.Count)
            .Select(n => new FormChoice(
                n.ToString(CultureInfo.InvariantCulture),
                n == year.DetectionMinimums.Count ? $"{n}. ve sonraki tespitler" : $"{n}. tespit"))];

    /// <summary>Seçilen ceza türüne gerekmeyen girişleri gizler; grup ve tespit listelerini yıla göre günceller.</summary>
    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        // The year row is fetched again on every call, because a year change must also change the
        // group and detection lists.
        PenaltyYear year = catalog.PenaltyFor(SelectedYear(inputs));
        string kind = inputs.Selected("tur");

        inputs.Choice("grup").Replace(Groups(year, kind));
        // The group list is only shown for the 352 kinds and m355, and the detection list only for
        // the 353 kinds. The document amount and the slip count are each shown for just one 353
        // kind.
        inputs.Choice("grup").IsVisible = kind is "352-1" or "352-2" or "m355";
        inputs.Choice("tespit").Replace(Detections(year));
        inputs.Choice("tespit").IsVisible = kind is "353-1" or "353-2";
        inputs.Amount("tutar").IsVisible = kind == "353-1";
        inputs.Amount("adet").IsVisible = kind == "353-2";
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        PenaltyYear year = catalog.PenaltyFor(SelectedYear(inputs));
        string kind = inputs.Selected("tur");
        // The detection key is parsed for every kind, even while its list is hidden. int.Parse
        // throws unless the list holds a numeric selection, yet only the 353 branches use the
        // value.
        int detection = int.Parse(inputs.Selected("tespit"), CultureInfo.InvariantCulture);
        List<string> notes = [];

        // The result stays null when a 353 input fails validation or the kind matches no case.
        // Then no result lines are produced, and only notes and reference data are returned.
        PenaltyResult? result = null;
        string heading = "";
        switch (kind)
        {
            case "352-1":
            case "352-2":
                // First throws when the selected group key is not in this year's list. This relies
                // on Update having refilled "grup" for the current year and kind.
                IrregularityGroup group = year.Irregularity.First(g => g.Key == inputs.Selected("grup"));
                heading = kind == "352-1" ? "Birinci derece usulsüzlük cezası" : "İkinci derece usulsüzlük cezası";
                result = PenaltyCalculator.WithReduction(
                    kind == "352-1" ? group.FirstDegree : group.SecondDegree, year);
                break;
            case "m355":
                heading = "Özel usulsüzlük cezası (mükerrer 355)";
                result = PenaltyCalculator.WithReduction(
                    year.Information.First(g => g.Key == inputs.Selected("grup")).Amount, year);
                break;
            case "353-1":
            {
                AmountInputViewModel amount = inputs.Amount("tutar");
                // An invalid entry adds a note and leaves the result null. An empty entry is
                // accepted and passed on as 0.
                if (!amount.IsValid)
                {
                    notes.Add(CalculationTexts.InvalidField(amount.Label));
                    break;
                }
                heading = "Özel usulsüzlük cezası (belge başına)";
                result = PenaltyCalculator.Document(amount.IsEmpty ? 0m : amount.Value, detection, year);
                // The detection number is 1-based, so detection 2 reads DetectionMinimums[1]. The
                // Detections keys never exceed the list length.
                notes.Add("Belgeye yazılması gereken tutarın %" + CalculationTexts.Percent(year.DocumentRate)
                    + "'u, en az " + Amounts.Money(year.DetectionMinimums[detection - 1]) + ". "
                    + "Bir takvim yılında belge nevi başına en çok " + Amounts.Money(year.DocumentYearlyCap) + ".");
                break;
            }
            case "353-2":
            {
                AmountInputViewModel count = inputs.Amount("adet");
                // Because && binds tighter than ||, a valid entry is rejected only when it is
                // non-empty and not a whole number from 1 to 100000. For example, 0, 2.5 and
                // 100001 fail, while an empty entry counts as one slip. That upper bound also
                // keeps the int cast in range.
                if (!count.IsValid || !count.IsEmpty && (count.Value < 1m || count.Value != decimal.Truncate(count.Value) || count.Value > 100000m))
                {
                    notes.Add(CalculationTexts.InvalidCount(count.Label));
                    break;
                }
                heading = "Özel usulsüzlük cezası";
                result = PenaltyCalculator.Slips(count.IsEmpty ? 1 : (int)count.Value, detection, year);
                // The cap note appears only when the calculator reports Capped, and it shows the
                // per-detection limit of the year.
                if (result.Capped)
                {
                    notes.Add("Bir tespit için üst sınır (" + Amounts.Money(year.SlipDetectionCap) + ") uygulandı.");
                }
                break;
            }
        }

        List<FormLine> lines = [];
        if (result is not null)
        {
            lines.Add(FormLine.Money(heading, result.Penalty, strong: true));
            // The reduction rate comes from the result itself, not from the year, so this line
            // shows whatever rate PenaltyCalculator applied.
            lines.Add(new FormLine("30 gün içinde ödeme bildirilirse indirim (VUK 376)",
                "%" + CalculationTexts.Percent(result.ReductionRate)));
            lines.Add(FormLine.Money("İndirimli ödenecek tutar", result.Reduced, strong: true));
        }

        // Parameters, method text and sources go out even when no result was computed, so the
        // reference panel still fills after an invalid input.
        return new FormResult(lines, notes, Parameters(year), Method(year), year.Sources);
    }

    /// <summary>
    /// Lists every penalty figure of the year, whatever kind is selected: the 352 degrees per
    /// group, the 353/1 rate, minimums and cap, the 353/2 amounts and caps, the m355 groups and the
    /// reduction limit.
    /// </summary>
    private static IReadOnlyList<ParameterLine> Parameters(PenaltyYear year)
    {
        List<ParameterLine> rows = [new ParameterLine("Yıl", year.Year.ToString(CultureInfo.InvariantCulture))];
        rows.AddRange(year.Irregularity.Select(g => new ParameterLine(
            "352 · " + g.Label, "I. derece " + Amounts.Money(g.FirstDegree) + " · II. derece " + Amounts.Money(g.SecondDegree))));
        rows.Add(new ParameterLine("353/1 · belge başına",
            "tutarın %" + CalculationTexts.Percent(year.DocumentRate) + "'u, en az: "
            + string.Join(" · ", year.DetectionMinimums.Select((a, i) => $"{i + 1}. {Amounts.Money(a)}"))));
        rows.Add(new ParameterLine("353/1 · yıllık üst sınır (belge nevi başına)", Amounts.Money(year.DocumentYearlyCap)));
        rows.Add(new ParameterLine("353/2 · belge başına",
            string.Join(" · ", year.SlipAmounts.Select((a, i) => $"{i + 1}. {Amounts.Money(a)}"))));
        rows.Add(new ParameterLine("353/2 · tespit başına / yıllık üst sınır",
            Amounts.Money(year.SlipDetectionCap) + " / " + Amounts.Money(year.SlipYearlyCap)));
        rows.AddRange(year.Information.Select(g => new ParameterLine("Mükerrer 355 · " + g.Label, Amounts.Money(g.Amount))));
        rows.Add(new ParameterLine("İndirim %75 uygulanan ceza sınırı (VUK ek md. 1)", Amounts.Money(year.ReductionLimit) + " ve altı"));
        return rows;
    }

    /// <summary>
    /// Only the reduction limit in these sentences is read from the year data. The other sentences
    /// are fixed text.
    /// </summary>
    private static IReadOnlyList<string> Method(PenaltyYear year) =>
    [
        "Tutarlar yılın VUK genel tebliğiyle belirlenen maktu tutarlardır (GİB tablosu).",
        "VUK 353/1: belge başına, belgeye yazılması gereken tutarın %10'u; takvim yılındaki tespit sırasına göre en az tutar uygulanır.",
        "VUK 353/2: tespit sırasının tutarı her belge için kesilir; bir tespitteki toplam, tespit başına üst sınırı geçemez.",
        "VUK 376: ceza, ihbarnamenin tebliğinden itibaren 30 gün içinde ödeneceği bildirilip süresinde ödenirse yarısı indirilir; "
            + Amounts.Money(year.ReductionLimit) + " ve altındaki usulsüzlük ve özel usulsüzlük cezalarında bu indirim %50 artırımlı (%75) uygulanır (VUK ek md. 1).",
    ];

    /// <summary>
    /// The keys here are the strings Update and Calculate compare against. A kind added here
    /// without a matching case in Calculate yields no result lines.
    /// </summary>
    private static readonly IReadOnlyList<FormChoice> Kinds =
    [
        new("352-1", "Birinci derece usulsüzlük (VUK 352)", "Örneğin beyannamenin süresinde verilmemesi, defterin tutulmaması."),
        new("352-2", "İkinci derece usulsüzlük (VUK 352)", "Örneğin kayıt nizamına uyulmaması, belgelerin süresinde tasdik ettirilmemesi."),
        new("353-1", "Fatura, SMM, müstahsil, gider pusulası (VUK 353/1)", "Verilmemesi, alınmaması, gerçek meblağdan farklı düzenlenmesi, e-belge yerine kâğıt."),
        new("353-2", "Perakende fiş, ÖKC fişi, irsaliye (VUK 353/2)", "Düzenlenmemesi, kullanılmaması, bulundurulmaması ya da e-belge yerine kâğıt."),
        new("m355", "Bilgi vermeme, e-belge ve diğer zorunluluklar (mükerrer 355)", "VUK 86, 148–150, mükerrer 242, 256, 257 ve GVK 98/A zorunlulukları."),
    ];
}
