using System.Globalization;
using BraviVo.Core;
using BraviVo.Core.Calculations;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Süre hesaplayıcı. Yalnız resmî tatil takvimi eklenmişse çalışır.</summary>
public sealed class DeadlineForm : FormCalculator
{
    /// <summary>
    /// The key of each choice is the value Update and Calculate switch on; renaming one here
    /// without those switches leaves the kind unhandled and no result shown.
    /// </summary>
    private static readonly IReadOnlyList<FormChoice> Kinds =
    [
        new("fatura", "Fatura düzenleme süresi (7 gün)",
            "Teslim veya hizmet tarihinden itibaren 7 gün (VUK 231/5); süresinde düzenlenmeyen fatura hiç düzenlenmemiş sayılır."),
        new("itiraz", "Faturaya itiraz süresi (8 gün)",
            "Faturanın alındığı tarihten itibaren 8 gün (TTK 21/2); itiraz edilmezse içeriği kabul edilmiş sayılır."),
        new("kdv", "KDV beyannamesi ve ödemesi", "Dönemi izleyen ayın 28'i (VUK Sirküleri/149)."),
        new("muhtasar", "Muhtasar ve prim hizmet, damga vergisi beyannamesi",
            "Dönemi izleyen ayın 26'sı (VUK Sirküleri/115)."),
        new("gecici", "Geçici vergi beyannamesi ve ödemesi",
            "Dönemi izleyen ikinci ayın 17'si (VUK Sirküleri/115); dördüncü dönem 2025'ten itibaren yeniden verilir (7566)."),
        new("edefter", "e-Defter berat yükleme",
            "Ayı izleyen dördüncü ayın 10'u (gelir vergisi) ya da 14'ü (diğerleri); yılın son ayı için yıllık beyan ayını izleyen ayın 10'u / 14'ü (e-Defter GT 1, 4.3.4)."),
        new("gelir", "Yıllık gelir vergisi beyannamesi",
            "Gelir yılını izleyen yılın Mart ayının sonu (VUK Sirküleri/115)."),
        new("kurumlar", "Kurumlar vergisi beyannamesi",
            "Hesap dönemini izleyen yılın Nisan ayının sonu (VUK Sirküleri/115; takvim yılı esas alınır)."),
    ];

    /// <summary>
    /// Ordered Sunday first to match DayOfWeek's numeric values, which are used directly as the
    /// index.
    /// </summary>
    private static readonly string[] Weekdays =
    [
        "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi",
    ];

    public override string Key => "sure";
    public override string Name => "Süre hesaplayıcı";
    public override string Description => "Fatura, itiraz ve beyanname son günleri";
    public override string Subtitle =>
        "İşlemi ve tarihi ya da dönemi seçin; son gün hafta sonu ve resmî tatilde ilk iş gününe kayar (VUK 18).";
    protected override string FileStem => "Süre hesabı";
    public override string Tab => "edonusum";
    public override string Scope =>
        "GİB'in ayrıca duyurduğu süre uzatmaları, mücbir sebep hâlleri ve özel hesap dönemleri " +
        "hesaba katılmaz. Arefe ve 28 Ekim yarım günleri süreyi uzatmaz. Son gün, ilgili günün mesai bitiminde sona erer.";

    private static readonly IReadOnlyList<string> Method =
    [
        "Süre, olayın ertesi gününden başlar ve son günün mesai bitiminde sona erer.",
        "Sürenin son günü hafta sonuna ya da resmî tatile rastlarsa süre, tatili izleyen ilk iş günü sona erer (VUK 18; TTK süreleri için TBK 93).",
        "Beyanname ve ödeme günleri GİB'in VUK Sirküleri/115 ve /149 ile belirlediği günlerdir; e-Defter berat süreleri e-Defter Genel Tebliği 4.3.4'tedir.",
    ];

    /// <summary>Resmî tatil takvimi eklenmişse çalışır.</summary>
    public override bool IsAvailable(CalculationCatalog catalog) => catalog.Calendar is not null;

    public override IReadOnlyList<FormInputViewModel> CreateInputs(
        CalculationCatalog catalog, DateOnly today)
    {
        // Dönem yılı geçen yıl, bu yıl ve gelecek yıl arasından seçilir.
        var years = new[] { today.Year - 1, today.Year, today.Year + 1 }
            .Select(y => y.ToString(CultureInfo.InvariantCulture)).ToArray();
        // Period selectors default to last month, since returns are normally filed for the period
        // just ended; in January this also moves the year back.
        var prior = today.AddMonths(-1);
        return
        [
            new ChoiceInputViewModel("islem", "İşlem", Kinds),
            new DateInputViewModel("tarih", "Başlangıç tarihi", today)
            {
                Hint = "Teslim, hizmet ya da faturanın alındığı gün.",
            },
            new ChoiceInputViewModel("yil", "Dönem yılı",
                years.Select(y => new FormChoice(y, y)).ToArray(), prior.Year.ToString(CultureInfo.InvariantCulture)),
            new ChoiceInputViewModel("ay", "Dönem ayı",
                CalculationTexts.Months.Select((m, i) => new FormChoice((i + 1).ToString(CultureInfo.InvariantCulture), m)).ToArray(),
                prior.Month.ToString(CultureInfo.InvariantCulture)),
            new ChoiceInputViewModel("ceyrek", "Geçici vergi dönemi",
            [
                new FormChoice("1", "1. dönem (Ocak–Mart)"),
                new FormChoice("2", "2. dönem (Nisan–Haziran)"),
                new FormChoice("3", "3. dönem (Temmuz–Eylül)"),
                new FormChoice("4", "4. dönem (Ekim–Aralık)"),
            ]),
            new ChoiceInputViewModel("mukellef", "Mükellef",
            [
                new FormChoice("gelir", "Gelir vergisi mükellefi"),
                new FormChoice("kurumlar", "Kurumlar vergisi mükellefi"),
            ]),
        ];
    }

    public override void Update(FormInputs inputs, CalculationCatalog catalog)
    {
        var kind = inputs.Selected("islem");
        // Invoice and objection deadlines count from a date; every other kind uses year and period
        // inputs, so only one of the two groups is visible at a time.
        var dated = kind is "fatura" or "itiraz";
        inputs.Get<DateInputViewModel>("tarih").IsVisible = dated;
        inputs.Choice("yil").IsVisible = !dated;
        inputs.Choice("ay").IsVisible = kind is "kdv" or "muhtasar" or "edefter";
        inputs.Choice("ceyrek").IsVisible = kind == "gecici";
        inputs.Choice("mukellef").IsVisible = kind == "edefter";
    }

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var calendar = catalog.Calendar!;
        var kind = inputs.Selected("islem");
        var problems = new List<string>();
        var lines = new List<FormLine>();

        // Year and month are parsed even for dated kinds, where they are unused; both choices
        // always hold a value, so parsing does not depend on visibility.
        var year = int.Parse(inputs.Selected("yil"), CultureInfo.InvariantCulture);
        var month = int.Parse(inputs.Selected("ay"), CultureInfo.InvariantCulture);
        DateOnly? legal = null;
        string? period = null;
        switch (kind)
        {
            case "fatura" or "itiraz":
                var date = inputs.Get<DateInputViewModel>("tarih");
                // An unreadable date reports a problem; an empty but valid date simply produces no
                // result lines.
                if (!date.IsValid) { problems.Add(CalculationTexts.InvalidDate(date.Label)); break; }
                if (date.Value is not { } start) break;
                legal = TaxCalendar.AfterDays(start, kind == "fatura" ? 7 : 8);
                period = Dated(start);
                break;
            case "kdv":
                legal = TaxCalendar.NextMonthDay(year, month, 28);
                period = $"{CalculationTexts.Months[month - 1]} {year}";
                break;
            case "muhtasar":
                legal = TaxCalendar.NextMonthDay(year, month, 26);
                period = $"{CalculationTexts.Months[month - 1]} {year}";
                break;
            case "gecici":
                var quarter = int.Parse(inputs.Selected("ceyrek"), CultureInfo.InvariantCulture);
                legal = TaxCalendar.Provisional(year, quarter);
                period = $"{year} yılı {quarter}. dönem";
                break;
            case "edefter":
                legal = TaxCalendar.Ledger(year, month, inputs.Selected("mukellef") == "gelir");
                period = $"{CalculationTexts.Months[month - 1]} {year}";
                break;
            case "gelir" or "kurumlar":
                legal = TaxCalendar.AnnualReturn(year, kind == "kurumlar");
                period = $"{year} yılı";
                break;
        }

        // Only kinds that set both values produce lines; an unmatched kind leaves legal null and
        // the result holds only the parameters.
        if (legal is { } legalDate && period is not null)
        {
            var result = TaxCalendar.Shift(legalDate, calendar);
            lines.Add(new FormLine(kind is "fatura" or "itiraz" ? "Başlangıç" : "Dönem", period));
            // The legal day is the main line only when nothing was shifted; otherwise the shifted
            // last day is marked primary instead.
            lines.Add(new FormLine("Kurala göre son gün", Dated(result.Legal), Strong: result.Skipped.Count == 0));
            if (result.Skipped.Count > 0)
            {
                lines.Add(new FormLine("Tatil ve hafta sonu nedeniyle son gün", Dated(result.Last), Strong: true));
                lines.Add(new FormLine("Kayan günler", string.Join(", ",
                    result.Skipped.Select(d => d.ToString("dd.MM", CultureInfo.InvariantCulture)
                        + " " + Reason(d, calendar)))));
            }
            // When the calendar lacks the deadline's year only weekends were skipped, so the user
            // is warned rather than shown a possibly early date as final.
            if (!result.Covered) problems.Add(CalculationTexts.HolidaysMissing(result.Legal.Year));
        }

        var parameters = new List<ParameterLine>
        {
            new("Resmî tatil listesi", string.Join(", ", calendar.Years) + " (Diyanet)"),
        };
        // Half days are listed so the user can see they were known but deliberately not treated as
        // holidays.
        parameters.AddRange(calendar.Holidays.Where(h => h.HalfDay)
            .Select(h => new ParameterLine(
                "Yarım gün: " + Dates.Format(h.Date), h.Name + " · süreyi uzatmaz")));
        return new FormResult(lines, problems, parameters.AsReadOnly(), Method, calendar.Sources);
    }

    private static string Dated(DateOnly day)
        => Dates.Format(day) + " " + Weekdays[(int)day.DayOfWeek];

    private static string Reason(DateOnly day, HolidayCalendar calendar)
    {
        var holiday = calendar.FullHolidayOn(day);
        // Days without a full holiday are reported by weekday name, which covers weekend days that
        // were skipped.
        return holiday is null ? Weekdays[(int)day.DayOfWeek] : holiday.Name;
    }
}
