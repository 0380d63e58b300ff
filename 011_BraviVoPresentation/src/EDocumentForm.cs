/*
 * Turns the answers on a form into a report of which e-documents are compulsory. CreateInputs
 * builds two revenue fields keyed by the two years before today, a bookkeeping choice and one
 * toggle per activity. Calculate reads those inputs back by the same keys, so the "hasilat"
 * prefix, the "defter" key and the Activities keys must stay in step between the two methods.
 * Calculate collects revenues by year and maps the choice to a Bookkeeping value. It then builds
 * an EDocumentProfile and passes it, with the catalog's rules, to EDocumentCheck.Evaluate, turning
 * each returned duty into a status line followed by its cause lines.
 */
using System.Linq;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// e-Dönüşüm zorunluluk kontrolü hesap makinesi.
/// </summary>
public sealed class EDocumentForm : FormCalculator
{
    /// <summary>
    /// Each Key is used twice: CreateInputs makes it the toggle's key, and Calculate passes the
    /// same literal to inputs.IsOn. A key changed here must be changed in that call too.
    /// </summary>
    private static readonly (string Key, string Name)[] Activities =
    [
        ("online", "Kendi sitesinden veya pazaryerinden internet satışı yapıyor"),
        ("gayrimenkul", "Gayrimenkul veya motorlu taşıt inşa, alım, satım, kiralama ya da aracılığı"),
        ("otv", "ÖTV (I) listesi için EPDK lisansı ya da ÖTV (III) listesi malları"),
        ("hal", "Hal (sebze-meyve) komisyoncusu veya tüccarı"),
        ("otel", "Bakanlık ya da belediye belgeli konaklama tesisi"),
        ("saglik", "SGK ile sözleşmeli sağlık hizmeti ya da ilaç, tıbbi malzeme temini"),
        ("sarj", "Şarj ağı ya da şarj istasyonu işletmecisi"),
        ("demir", "Demir-çelik (GTİP 72/73) imalatı, ithalatı veya ihracatı"),
        ("denetim", "Bağımsız denetime tabi şirket"),
        ("mustahsil", "Müstahsil makbuzu düzenliyor"),
    ];

    /// <summary>
    /// Passed unchanged into every FormResult as the method notes, whether or not validation
    /// failed.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "Hasılat sınırını bir yıl aşan mükellef, izleyen yılın Temmuz ayı başından itibaren e-Fatura'ya geçer; e-Fatura kullanıcısı e-Arşiv ve e-Defter'e de geçer.",
        "509'da sayılan faaliyetler (ÖTV/EPDK, hal, konaklama, SGK'lı sağlık, şarj) hasılata bakılmaksızın e-Fatura zorunluluğu doğurur.",
        "e-İrsaliye, e-SMM ve e-Müstahsil zorunlulukları 509'un IV.3, IV.4 ve IV.5 bölümlerine göredir.",
    ];

    public override string Key => "zorunluluk";

    public override string Name => "e-Dönüşüm zorunluluk kontrolü";

    public override string Description => "e-Fatura, e-Arşiv, e-Defter, e-İrsaliye";

    public override string Subtitle => "Son iki yılın hasılatını ve faaliyetleri seçin; hangi e-belgelerin zorunlu olduğu ve dayanağı gösterilir.";

    public override string Tab => "edonusum";

    public override string Scope =>
        "509 Sıra No.lu Tebliğ'deki genel kurallara göre ön değerlendirmedir. Bölünme, birleşme, nev'i değişikliği, " +
        "yeniden işe başlama, GİB'in yazılı bildirimle getirdiği zorunluluklar ve e-Bilet, e-Adisyon, e-Gider Pusulası " +
        "gibi belgeler hesaba katılmaz. Hasılat, brüt satış hasılatıdır (veya satışlar ile gayrisafi iş hasılatı).";

    protected override string FileStem => "e-Dönüşüm zorunluluğu";

    /// <summary>
    /// Calculate reads fields of catalog.EDocuments with no null check, so it depends on this gate
    /// keeping the form hidden when the catalog has no e-document rules.
    /// </summary>
    public override bool IsAvailable(CalculationCatalog catalog) => catalog.EDocuments is not null;

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today)
    {
        // The year is built into each key, so with today in 2025 the keys are "hasilat2023" and
        // "hasilat2024". Calculate recovers the year from the key, not from a date.
        var inputs = new List<FormInputViewModel>
        {
            new AmountInputViewModel($"hasilat{today.Year - 2}", $"{today.Year - 2} brüt satış hasılatı", "₺"),
            new AmountInputViewModel($"hasilat{today.Year - 1}", $"{today.Year - 1} brüt satış hasılatı", "₺"),
            new ChoiceInputViewModel(
                "defter",
                "Defter",
                [
                    new FormChoice("bilanco", "Bilanço esası"),
                    new FormChoice("isletme", "İşletme hesabı esası"),
                    new FormChoice("basit", "Basit usul"),
                    new FormChoice("serbest", "Serbest meslek kazanç defteri"),
                ]),
        };

        // The cast lets the toggles join the list of base view models. Every activity starts
        // switched off.
        inputs.AddRange(Activities.Select(a => (FormInputViewModel)new ToggleInputViewModel(a.Key, a.Name, false)));

        return inputs;
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var rules = catalog.EDocuments;
        var errors = new List<string>();
        var revenues = new Dictionary<int, decimal>();

        // Takes every amount input whose key starts with "hasilat", however many years there are.
        foreach (var input in inputs.All.OfType<AmountInputViewModel>().Where(i => i.Key.StartsWith("hasilat", StringComparison.Ordinal)))
        {
            // An invalid field adds an error and is left out of revenues. Any error later
            // suppresses all duty lines.
            if (!input.IsValid)
            {
                errors.Add(CalculationTexts.InvalidField(input.Label));
                continue;
            }

            // An empty field is skipped, so that year is absent from the dictionary rather than
            // stored as zero.
            if (!input.IsEmpty)
            {
                // Strips the prefix and parses the rest with the invariant culture: "hasilat2024"
                // becomes 2024. Assigning by index means a repeated year keeps the last value.
                revenues[int.Parse(input.Key["hasilat".Length..], System.Globalization.CultureInfo.InvariantCulture)] = input.Value;
            }
        }

        // Any selection other than the three listed values falls through to Freelance.
        var bookkeeping = inputs.Selected("defter") switch
        {
            "bilanco" => Bookkeeping.Balance,
            "isletme" => Bookkeeping.Business,
            "basit" => Bookkeeping.Simple,
            _ => Bookkeeping.Freelance,
        };

        // The flags are positional bools, so their order must match the EDocumentProfile
        // constructor. A swapped pair still compiles and silently moves one activity's answer onto
        // another.
        var profile = new EDocumentProfile(
            revenues,
            bookkeeping,
            inputs.IsOn("online"),
            inputs.IsOn("gayrimenkul"),
            inputs.IsOn("otv"),
            inputs.IsOn("hal"),
            inputs.IsOn("otel"),
            inputs.IsOn("saglik"),
            inputs.IsOn("sarj"),
            inputs.IsOn("demir"),
            inputs.IsOn("denetim"),
            inputs.IsOn("mustahsil"));

        var lines = new List<FormLine>();
        // Duties are evaluated only when every revenue field was valid. Otherwise the result
        // carries only the errors, parameters, method notes and sources.
        if (errors.Count == 0)
        {
            foreach (var duty in EDocumentCheck.Evaluate(profile, rules))
            {
                // Each duty gives one line with its status text, then one line per cause with an
                // empty value.
                lines.Add(new FormLine(duty.Document, Status(duty)));
                lines.AddRange(duty.Causes.Select(cause => new FormLine(Reason(cause, rules), "", null, false)));
                // The note is added only when all three hold: the document is e-Defter,
                // bookkeeping is business-account basis, and at least one cause is InvoiceDuty.
                if (duty.Document == "e-Defter" && bookkeeping == Bookkeeping.Business &&
                    duty.Causes.Any(c => c.Reason == DutyReason.InvoiceDuty))
                {
                    lines.Add(new FormLine("İşletme hesabı esasına göre defter tutanlar için tebliğ ayrı bir geçiş biçimi öngörmez; uygulamayı GİB'in güncel duyurularıyla teyit edin.", "", null, false));
                }
            }
        }

        // Built from the rules on every call, so the thresholds and dates appear even when input
        // errors stopped the evaluation.
        var parameters = new List<ParameterLine>
        {
            new("e-Fatura hasılat sınırı", $"{CalculationTexts.Whole(rules.InvoiceThreshold)}{Amounts.MoneySuffix} ({rules.FromYear} ve sonraki yıllar)"),
            new("İnternet satışı, gayrimenkul ve taşıt işlerinde", CalculationTexts.Whole(rules.OnlineThreshold) + Amounts.MoneySuffix),
            new("e-İrsaliye (e-Fatura kullanıcıları)", CalculationTexts.Whole(rules.DispatchThreshold) + Amounts.MoneySuffix),
            new(
                "e-Arşiv",
                $"{Dates.Format(rules.ArchiveAllFrom)} tarihinden itibaren bütün faturalar; basit usul ve işletme hesabında " +
                $"{Dates.Format(rules.SmallArchiveUntil)} tarihine kadar tutarı {CalculationTexts.Whole(rules.SmallArchiveLimit)}{Amounts.MoneySuffix} üzerindeki faturalar"),
            new("e-Defter (bilanço esası)", Dates.Format(rules.BalanceLedgerFrom) + " tarihinden itibaren"),
        };

        return new FormResult(lines, errors, parameters, Method, rules.Sources);
    }

    /// <summary>
    /// A Required duty shows its start date only when From has a value. Any status not listed here
    /// gets the "not required" text.
    /// </summary>
    private static string Status(EDocumentDuty duty) => duty.Status switch
    {
        DutyStatus.Required => duty.From is { } from ? $"Zorunlu · başlangıç {Dates.Format(from)}" : "Zorunlu",
        DutyStatus.Optional => "İsteğe bağlı",
        DutyStatus.NotApplicable => "Kapsam dışı",
        _ => "Zorunlu değil",
    };

    /// <summary>
    /// Revenue-based reasons insert cause.Year and the matching threshold from the rules;
    /// RealEstateRevenue shows OnlineThreshold, the same amount as OnlineRevenue. A reason with no
    /// case returns an empty string, which produces a blank cause line.
    /// </summary>
    private static string Reason(DutyCause cause, EDocumentRules rules) => cause.Reason switch
    {
        DutyReason.Revenue => $"{cause.Year} hasılatı {CalculationTexts.Whole(rules.InvoiceThreshold)}{Amounts.MoneySuffix} ve üzeri; izleyen yılın Temmuz ayı başından (509 IV.1.4-a/1).",
        DutyReason.OnlineRevenue => $"İnternetten satış ve {cause.Year} hasılatı {CalculationTexts.Whole(rules.OnlineThreshold)}{Amounts.MoneySuffix} ve üzeri (509 IV.1.4-a/4).",
        DutyReason.RealEstateRevenue => $"Gayrimenkul veya motorlu taşıt işleri ve {cause.Year} hasılatı {CalculationTexts.Whole(rules.OnlineThreshold)}{Amounts.MoneySuffix} ve üzeri (509 IV.1.4-a/7).",
        DutyReason.FuelOrExcise => "ÖTV (I) listesi için EPDK lisansı ya da ÖTV (III) listesi malları; lisans veya faaliyet ayını izleyen 4. ayın başından (509 IV.1.4-a/2-3).",
        DutyReason.Produce => "Hal komisyoncusu veya tüccarı (509 IV.1.4-a/5).",
        DutyReason.Hotel => "Belgeli konaklama tesisi (509 IV.1.4-a/8).",
        DutyReason.HealthSgk => "SGK ile sözleşmeli sağlık hizmeti ya da ilaç, tıbbi malzeme temini (509 IV.1.4-a/6).",
        DutyReason.Charging => "Şarj ağı ya da şarj istasyonu işletmecisi (509 IV.1.4-a/9).",
        DutyReason.BelowThreshold => "Hasılat sınırların altında ve 509'da sayılan faaliyet yok; isteğe bağlı geçilebilir.",
        DutyReason.InvoiceUser => "e-Fatura kullanıcıları, e-Fatura kullanıcısı olmayanlara faturayı e-Arşiv olarak düzenler (509 IV.2.4.1).",
        DutyReason.SmallBusinessArchive => $"Basit usul ve işletme hesabı: vergiler dahil tutarı {CalculationTexts.Whole(rules.SmallArchiveLimit)}{Amounts.MoneySuffix} üzerindeki faturalar {Dates.Format(rules.SmallArchiveUntil)} tarihine kadar, sonrasında bütün faturalar e-Arşiv (589).",
        DutyReason.AllInvoicesArchive => $"{Dates.Format(rules.ArchiveAllFrom)} tarihinden itibaren bütün faturalar tutara bakılmaksızın e-Arşiv (573).",
        DutyReason.BalanceSheet => $"Bilanço esasına göre defter tutanlar {Dates.Format(rules.BalanceLedgerFrom)} tarihinden itibaren (e-Defter GT 3.2.1/3).",
        DutyReason.Audited => "Bağımsız denetime tabi şirketler (e-Defter GT 3.2.1/2).",
        DutyReason.InvoiceDuty => "e-Fatura'ya geçiş zorunluluğu bulunanlar; e-Fatura'ya yıl içinde geçilmişse izleyen yılın başından (e-Defter GT 3.2.1/1, 3.2.6).",
        DutyReason.DispatchRevenue => $"e-Fatura kullanıcısı ve {cause.Year} hasılatı {CalculationTexts.Whole(rules.DispatchThreshold)}{Amounts.MoneySuffix} ve üzeri (509 IV.3.5-7).",
        DutyReason.DispatchActivity => "ÖTV/EPDK ya da hal faaliyeti (509 IV.3.5).",
        DutyReason.IronSteel => "Demir-çelik (GTİP 72/73) imalatı, ithalatı veya ihracatı; basit usul hariç (509 IV.3.5-5).",
        DutyReason.Freelance => "Vergiden muaf olmayan serbest meslek erbabı; yeni başlayanlar başladıkları ayı izleyen 3. ayın sonuna kadar (509 IV.4.4-5).",
        DutyReason.NotFreelance => "Serbest meslek erbabı değil.",
        DutyReason.ProducerReceipts => "e-Fatura mükellefi ya da hal tüccarı olup müstahsil makbuzu düzenleyenler (509 IV.5.4).",
        DutyReason.ProducerOptional => "e-Fatura mükellefi değil: e-Müstahsil isteğe bağlıdır (e-Fatura kullanıcısı olmak şartıyla, 509 IV.5.2).",
        DutyReason.NoReceipts => "Müstahsil makbuzu düzenlenmiyor.",
        _ => "",
    };
}
