using System.Globalization;
using BraviVo.Core;
using BraviVo.Core.Calculations;

namespace BraviVo.Presentation;

/// <summary>
/// Hesaplamalar sayfasında kullanıcıya görünen metinler.
/// </summary>
public static class CalculationTexts
{
    public const string PageTitle = "Hesaplamalar";

    public const string PageSubtitle =
        "Bilgi amaçlıdır. Oranlar resmî kaynaklardan alınır; her hesapta kaynak ve son kontrol tarihi gösterilir.";

    public const string PageNote =
        "Hesaplar bu bilgisayarda yapılır; girdiğiniz tutarlar kaydedilmez ve hiçbir yere gönderilmez. Beyan ve ödeme için resmî kaynakları esas alın.";

    public const string NoCalculators = "Doğrulanmış oranları eklenen hesap henüz yok.";

    // --- Sekmeler (iş alanları) ---

    public static readonly IReadOnlyList<(string Key, string Label)> Tabs =
    [
        ("edonusum", "e-Dönüşüm"),
        ("fatura", "Fatura ve vergi"),
        ("personel", "Personel"),
        ("ceza", "Ceza"),
    ];

    public const string AllTab = "all";
    public const string AllLabel = "Tümü";

    // --- Bordro ---

    public const string PayrollName = "Ücret ve işveren maliyeti";
    public const string PayrollDescription = "Brütten nete, ay ay yıllık döküm";

    public const string MethodLabel = "Nasıl hesaplandı?";

    /// <summary>
    /// Indexed by month number minus one throughout, so order must stay January to December.
    /// </summary>
    public static readonly string[] Months =
    [
        "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık",
    ];

    public const string PayrollSubtitle =
        "Bir aya brüt ücreti yazın; aynı tutar sonraki aylara da geçer. Değişen ayı ayrıca yazın.";

    public const string PayrollNoYears = "Ücret hesabı için doğrulanmış oran eklenmedi; hesap yapılmaz.";

    public const string PayrollScope =
        "Tam ay (30 gün) çalışan için hesaplanır; ücret yazılmayan aylar çalışılmamış sayılır. " +
        "Eksik gün, engellilik indirimi, bireysel emeklilik ve diğer kesintiler, önceki işverenden " +
        "devreden matrah ve emekli (SGDP) çalışan bu hesaba dahil değildir.";

    public const string BelowFloorNote =
        "Brüt ücret asgari ücretin altında olan aylarda SGK primi, prime esas kazancın alt sınırı üzerinden hesaplandı.";

    public const string AboveCeilingNote =
        "Brüt ücret SGK tavanını aşan aylarda SGK primi, prime esas kazancın üst sınırı üzerinden hesaplandı.";

    public const string NetFloorNote =
        "Asgari ücretlinin aylık neti, Ocak ayındaki bekâr asgari ücretli netinin altına düştüğü aylarda aradaki fark ilave asgari geçim indirimi olarak eklendi (GVK 32, 7103 sayılı Kanun).";

    /// <summary>
    /// Lines follow flag order (below floor, above ceiling, net floor), not the order flags were
    /// set; an empty flag set yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> PayrollNoteLines(PayrollNotes notes)
    {
        var lines = new List<string>();
        if (notes.HasFlag(PayrollNotes.BelowSgkFloor)) lines.Add(BelowFloorNote);
        if (notes.HasFlag(PayrollNotes.AboveSgkCeiling)) lines.Add(AboveCeilingNote);
        if (notes.HasFlag(PayrollNotes.NetFloorAllowance)) lines.Add(NetFloorNote);
        return lines;
    }

    public const string IncentiveCaption = "SGK işveren teşviki";
    public const string NoIncentive = "Teşvik uygulanmasın";

    public static string InvalidAmount(string month)
        => $"{month}: tutar okunamadı; yalnız rakam, nokta ve virgül yazın (örneğin 25.000,50).";

    public static string RegimeLabel(PayrollRegime regime)
        => regime == PayrollRegime.MinimumLivingAllowance
            ? "Asgari geçim indirimi (2021 ve öncesi)"
            : "Asgari ücret gelir ve damga vergisi istisnası (2022 ve sonrası)";

    public static string IncentiveChoice(IncentiveOption option, PayrollYear year)
    {
        var spans = new List<(int FromMonth, int ToMonth, decimal Points)>();
        foreach (var period in year.Periods)
        {
            // The indexer assumes every period carries an entry for this option's key; a period
            // without it throws rather than being skipped.
            var points = period.Incentives[option.Key];
            // Consecutive periods with the same incentive points are merged into one span, so a
            // year whose rate never changes shows a single percentage instead of one per period.
            if (spans.Count > 0 && spans[^1].Points == points)
                spans[^1] = (spans[^1].FromMonth, period.ToMonth, points);
            else
                spans.Add((period.FromMonth, period.ToMonth, points));
        }

        // With one span the month range is left out entirely; with several, each is prefixed by
        // its range, e.g. "Ocak–Haziran 5, Temmuz–Aralık 4".
        var percent = spans.Count == 1
            ? Percent(spans[0].Points)
            : string.Join(", ", spans.Select(s => $"{MonthRange(s.FromMonth, s.ToMonth)} {Percent(s.Points)}"));
        return $"{option.Label} · {percent} puan";
    }

    public const string ExportLabel = "Excel'e aktar";

    /// <summary>
    /// The year is formatted invariantly so the file name never gains culture-specific digit
    /// grouping.
    /// </summary>
    public static string PayrollFileName(int year, DateOnly today)
        => ExportFileName.Create("Ücret dökümü " + year.ToString(CultureInfo.InvariantCulture), "xlsx", day: today);

    public const string ClearLabel = "Temizle";
    public const string ExportSaved = "Excel dosyası kaydedildi.";

    /// <summary>
    /// The first three lines apply to every regime; the regime adds its own relief line, and the
    /// net and cost lines always come last so the totals read after all reliefs.
    /// </summary>
    public static IReadOnlyList<string> PayrollMethod(PayrollYear year)
    {
        var method = new List<string>
        {
            "SGK işçi ve işsizlik işçi payı, brüt ücretin SGK alt ve üst sınırı arasındaki kısmı üzerinden hesaplanır; her pay kuruşa yuvarlanır.",
            "Gelir vergisi matrahı: brüt − SGK işçi − işsizlik işçi. Vergi, yılbaşından bu aya kadar biriken matraha tarifenin uygulanmasıyla bulunur; ayın vergisi, bu aya kadarki vergiden geçen aya kadarki verginin çıkarılmasıdır.",
            "Damga vergisi brüt ücret üzerinden hesaplanır.",
        };
        if (year.Regime == PayrollRegime.MinimumLivingAllowance)
        {
            method.Add("Asgari geçim indirimi: asgari ücretin brüt tutarı × aile durumu oranı × ilk dilim oranı. Ayın gelir vergisini aşamaz (GVK 32).");
            // The additional relief line is shown only when the year's AGI data marks the net
            // floor; a null Agi skips it.
            if (year.Agi is { MinimumWageNetFloor: true })
                method.Add("İlave asgari geçim indirimi: asgari ücretle çalışanın aylık neti, Ocak ayındaki bekâr asgari ücretlinin netinin altına düşerse fark indirime eklenir. Asgari ücretten farklı ücret yazılan aydan sonra uygulanmaz (GVK 32, 303 Seri No.lu Tebliğ).");
        }
        else
        {
            method.Add("Asgari ücret istisnası: asgari ücretin kendi matrahı (brüt − SGK işçi − işsizlik işçi) ücret yazılan ilk aydan başlayarak biriktirilir; o ayın vergisi ve damga vergisi ücretin vergisinden düşülür, ücretin kendi vergisini aşamaz (GVK 23/18, DVK, 319 Seri No.lu Tebliğ).");
        }
        method.Add("Net ele geçen: brüt − SGK işçi − işsizlik işçi − gelir vergisi − damga vergisi + indirim veya istisnalar.");
        method.Add("Toplam maliyet: brüt + SGK işveren (teşvik seçiliyse teşvik düşülerek) + işsizlik işveren.");
        return method;
    }

    public const string ColumnMonth = "Ay";
    public const string ColumnGross = "Brüt";
    public const string ColumnEmployeeSgk = "SGK işçi";
    public const string ColumnEmployeeUnemployment = "İşsizlik işçi";
    public const string ColumnIncomeTax = "Aylık gelir vergisi";
    public const string ColumnStampDuty = "Damga vergisi";
    public const string ColumnCumulativeBase = "Kümülatif vergi matrahı";
    public const string ColumnNet = "Net";
    public const string ColumnAgi = "Asgari geçim indirimi";
    public const string ColumnIncomeTaxExemption = "Asgari ücret gelir vergisi istisnası";
    public const string ColumnStampDutyExemption = "Asgari ücret damga vergisi istisnası";
    public const string ColumnTotalNet = "Toplam net ele geçen";
    public const string ColumnEmployerSgk = "SGK işveren";
    public const string ColumnEmployerUnemployment = "İşsizlik işveren";
    public const string ColumnTotalCost = "Toplam maliyet";
    public const string ColumnDeductions = "Kesintiler";
    public const string ColumnEmployerShares = "İşveren payları";
    public const string TotalRow = "Toplam";

    public const string NarrowNote =
        "Dar pencerede özet sütunlar gösterilir. Bütün sütunlar için pencereyi genişletin ya da Excel'e aktarın.";

    public const string LeaveTitle = "Tutarlar silinsin mi?";

    public const string LeaveMessage =
        "Hesaplamalar kaydedilmez; bu sayfadan çıkınca yazdığınız tutarlar silinir.";

    public const string LeaveConfirm = "Sil ve çık";

    public const string YearLabel = "Yıl";

    // --- Ücret bildirim ve ödeme süreleri ---

    public const string DateFormatHint = "gg.aa.yyyy";

    // --- Genel: giriş ve sonuç metinleri ---

    public const string FormEmpty = "Tutarı yazın; sonuç burada görünür.";
    public const string ResultHeading = "Sonuç";
    public const string InputsHeading = "Girilen değerler";

    // --- Genel: hatalar ---

    public static string InvalidField(string label)
        => $"{label}: tutar okunamadı; yalnız rakam, nokta ve virgül yazın (örneğin 25.000,50).";

    public const string NoVat = "KDV yok (istisna)";
    public const string NoWithholding = "Tevkifat yok";

    public static string BelowWithholdingLimit(decimal limit, int year)
        => $"KDV dahil tutar {year} fatura sınırını ({Amounts.Money(limit)}) aşmadığı için kısmi tevkifat uygulanmaz (KDV GUT I/C-2.1.3.1).";

    public static string RoundingNote(decimal actual)
        => $"Kuruş yuvarlaması nedeniyle sonuç {Amounts.Money(actual)} çıktı; yazılan tutardan birkaç kuruş farklı olabilir.";

    public static string Number(decimal value)
        => value.ToString("0.###", Amounts.Turkish);

    /// <summary>
    /// Whole numbers use "N0" with Turkish grouping (25000 shows as 25.000); any fractional value
    /// falls back to the shared amount format so kuruş are not dropped.
    /// </summary>
    public static string Whole(decimal value)
        => value == decimal.Truncate(value)
            ? value.ToString("N0", Amounts.Turkish)
            : Amounts.Format(value);

    /// <summary>
    /// Takes a fraction, not a percentage: 0.155 prints as "15,5" and 0.05 as "5", since "0.###"
    /// drops trailing zeros and keeps at most three decimals.
    /// </summary>
    public static string Percent(decimal fraction)
        => (fraction * 100).ToString("0.###", Amounts.Turkish);

    /// <summary>
    /// Same rule as Percent but scaled by 1000, so 0.00759 prints as "7,59".
    /// </summary>
    public static string PerMille(decimal fraction)
        => (fraction * 1000).ToString("0.###", Amounts.Turkish);

    // --- Kira bedeli artış oranı ---

    public const string MonthsNeeded = "Kira süresini ay olarak yazın (örneğin 12).";
    public const string CommissionRateNeeded = "Komisyon oranını yüzde olarak yazın (örneğin 2,49).";

    // --- Ticari alacak faizi ---

    public static string InvalidCount(string label)
        => $"{label}: 1 ile 100.000 arasında bir tam sayı yazın.";

    /// <summary>
    /// A property rather than a constant because the amount is formatted at run time.
    /// </summary>
    public static string LateFeeMinimum =>
        "Hesaplanan gecikme zammı asgari tutarın altında kaldığı için asgari tutar (" + Amounts.Money(1m) + ") uygulandı (6183 md. 51).";

    public static string HolidaysMissing(int year)
        => $"{year} yılının resmî tatilleri eklenmedi; yalnız hafta sonu dikkate alındı.";

    public const string BusinessLedgerCheck =
        "İşletme hesabı esasına göre defter tutanlar için tebliğ ayrı bir geçiş biçimi öngörmez; uygulamayı GİB'in güncel duyurularıyla teyit edin.";

    // --- Kıdem ve ihbar ---

    public static string InvalidDate(string label)
        => $"{label}: tarih okunamadı; gün.ay.yıl biçiminde yazın (örneğin 29.09.2026).";

    public static string DatesOutOfOrder(string first, string second)
        => $"{first} {second} sonra olamaz.";

    public static string Service(ServicePeriod period)
        => $"{period.Years} yıl {period.Months} ay {period.Days} gün";

    /// <summary>
    /// Months are 1-based (1 = Ocak); a value outside 1–12 throws from the array index. Equal
    /// bounds print a single month name.
    /// </summary>
    public static string MonthRange(int from, int to)
        => from == to ? Months[from - 1] : Months[from - 1] + "–" + Months[to - 1];

    public static string NoCeiling(DateOnly from, DateOnly to)
        => $"Bu çıkış tarihi için kıdem tavanı eklenmedi; {Dates.Format(from)}–{Dates.Format(to)} arasındaki çıkışlar hesaplanır.";

    public static string NoTariff(int year)
        => $"{year} yılının gelir vergisi tarifesi eklenmedi; ihbar tazminatının vergisi hesaplanamaz.";

    public static string CeilingApplied(decimal ceiling)
        => "Giydirilmiş ücret kıdem tavanını (" + Amounts.Money(ceiling) + ") aştığından kıdem tazminatı tavan üzerinden hesaplandı.";

    // --- Gecikme zammı ---

    public static string LateFeeTooEarly(DateOnly first)
        => $"{Dates.Format(first)} tarihinden önceki vadeler için hesap yapılmaz.";

    public const string NotLate = "Ödeme vade tarihinde veya daha önce; gecikme zammı yoktur.";
}
