using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;
using System.Globalization;

namespace BraviVo.Presentation;

public sealed class SeveranceForm : DatedFormCalculator
{
    private static readonly IReadOnlyList<string> Method =
    [
        "Hizmet süresi giriş gününden çıkış gününe (her ikisi dahil) yıl, ay ve gün olarak bulunur.",
        "Kıdem = kıdeme esas ücret × (yıl + ay ÷ 12 + gün ÷ 365). Kıdeme esas ücret, giydirilmiş brüt ücretin çıkış tarihindeki tavanı aşmayan kısmıdır. Kıdem tazminatı gelir vergisinden istisnadır (GVK 25/7); damga vergisi alınır; SGK primi alınmaz.",
        "İhbar = günlük ücret (aylık ÷ 30) × bildirim günü. Ücret gibi gelir vergisi (bu yılki kümülatif matrahla, çıkış yılının tarifesi) ve damga vergisi kesilir; SGK primi alınmaz.",
    ];

    public override string Key => "kidem";
    public override string Name => "Kıdem ve ihbar tazminatı";
    public override string Description => "Hizmet süresine göre brüt ve net";
    public override string Subtitle => "Giriş ve çıkış tarihlerini, giydirilmiş brüt ücreti yazın; kıdem tavanı çıkış tarihine göre uygulanır.";
    public override string Tab => "personel";
    public override string Scope =>
        "Kıdem tazminatına hak kazanılıp kazanılmadığı fesih şekline bağlıdır (1475 md. 14); bu hesap hak kazanıldığını varsayar. " +
        "İhbar tazminatı bildirim süresine uyulmadan yapılan fesihte ödenir. Aynı ay kullanılmayan asgari ücret istisnası ihbar tazminatının vergisinden düşülebilir; bu hesapta dikkate alınmadı.";

    protected override string FileStem => "Kıdem ve ihbar tazminatı";

    /// <summary>
    /// Calculate depends on this check: it reads catalog.Labor without a null check, and it indexes
    /// the first and last severance ceilings when none covers the exit date, which would throw on
    /// an empty list.
    /// </summary>
    public override bool IsAvailable(CalculationCatalog catalog) => catalog.Labor is { SeveranceCeilings.Count: > 0 } && catalog.Payroll.Count > 0;

    /// <summary>
    /// Calculate and Update look up these keys by string, so renaming a key here means renaming it
    /// there too. The notice toggle starts switched on.
    /// </summary>
    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today) =>
    [
        new DateInputViewModel("giris", "İşe giriş tarihi"),
        new DateInputViewModel("cikis", "İşten çıkış tarihi") { Hint = "Çalışılan son gün." },
        new AmountInputViewModel("ucret", "Giydirilmiş aylık brüt ücret") { Hint = "Brüt ücrete düzenli ödenen yol, yemek, ikramiye gibi paraların aylık payı eklenir." },
        new ToggleInputViewModel("ihbar", "İhbar tazminatı da hesaplansın", true),
        new AmountInputViewModel("matrah", "Bu yılki kümülatif vergi matrahı") { Hint = "İhbar tazminatının vergi dilimi için; son bordrodan alın. Boş bırakılırsa 0 sayılır." },
    ];

    /// <summary>
    /// The cumulative tax base only feeds the income tax on notice pay, so the field is hidden
    /// whenever the notice toggle is off.
    /// </summary>
    public override void Update(FormInputs inputs, CalculationCatalog catalog) => inputs.Amount("matrah").IsVisible = inputs.IsOn("ihbar");

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var rules = catalog.Labor;
        var problems = new List<string>();
        var lines = new List<FormLine>();
        var used = new List<ParameterLine>();

        // All fields are read before any check, and each reader gets the shared problems list, so
        // notes for several bad fields can be collected in one pass.
        var start = DateOrNote(inputs.Get<DateInputViewModel>("giris"), problems);
        var end = DateOrNote(inputs.Get<DateInputViewModel>("cikis"), problems);
        var wage = AmountOrNote(inputs.Amount("ucret"), problems);
        var withNotice = inputs.IsOn("ihbar");
        // The notice toggle being off gives 0. On with a valid field gives the field value. On
        // with an invalid field also gives 0, and the next statement adds a note, but the
        // calculation still runs.
        var taxableEarlier = withNotice && inputs.Amount("matrah") is { IsValid: true } matrahField ? matrahField.Value : 0m;
        if (withNotice && !inputs.Amount("matrah").IsValid)
        {
            problems.Add(CalculationTexts.InvalidField(inputs.Amount("matrah").Label));
        }

        // If any of the two dates or the wage is missing, no result lines are produced and only
        // the parameter lines further down are returned.
        if (start is { } from && end is { } to && wage is { } brutWage)
        {
            // Both the ceiling and the tax tariff are chosen by the exit date. For example, an
            // exit in 2024 uses the 2024 payroll year and the ceiling period containing that day.
            var ceiling = rules.CeilingOn(to);
            var year = catalog.PayrollFor(to.Year);

            // The checks run in a fixed order: reversed dates, then a missing ceiling, then a
            // missing tariff. Only the first failing one is reported.
            if (to < from)
            {
                problems.Add(CalculationTexts.DatesOutOfOrder("İşe giriş tarihi", "çıkış tarihinden"));
            }
            else if (ceiling is null)
            {
                // The reported coverage span runs from the first entry's From to the last entry's
                // To.
                problems.Add(CalculationTexts.NoCeiling(rules.SeveranceCeilings[0].From, rules.SeveranceCeilings[^1].To));
            }
            else if (year is null)
            {
                problems.Add(CalculationTexts.NoTariff(to.Year));
            }
            else
            {
                // One call returns both the severance and the notice figures. When the toggle is
                // off, taxableEarlier is 0 and the notice fields are simply not displayed.
                var result = LaborCalculators.Severance(from, to, brutWage, ceiling.Amount, taxableEarlier, year.IncomeTax, year.Rates.StampDuty);
                var stamp = "binde " + CalculationTexts.PerMille(year.Rates.StampDuty);

                lines.Add(new FormLine("Hizmet süresi", CalculationTexts.Service(result.Service)));
                // Severance lines appear only for eligible service. The notice part below does not
                // depend on Eligible, so it is still shown for service under a year.
                if (result.Eligible)
                {
                    lines.Add(FormLine.Money("Kıdeme esas ücret", result.Base));
                    lines.Add(FormLine.Money("Brüt kıdem tazminatı", result.Gross));
                    lines.Add(FormLine.Money($"Damga vergisi ({stamp})", result.StampDuty));
                    lines.Add(FormLine.Money("Net kıdem tazminatı", result.Net, strong: true));
                    // The cap is reported through the problems list rather than as a result line.
                    // That list carries informational notes as well as input errors.
                    if (result.Capped)
                    {
                        problems.Add(CalculationTexts.CeilingApplied(ceiling.Amount));
                    }
                }
                else
                {
                    lines.Add(new FormLine("Kıdem tazminatı", "Hak kazanılmadı: hizmet bir yıldan az"));
                }

                if (withNotice)
                {
                    lines.Add(new FormLine("Bildirim (ihbar) süresi", $"{result.NoticeWeeks} hafta ({result.NoticeWeeks * 7} gün)"));
                    lines.Add(FormLine.Money("Brüt ihbar tazminatı", result.NoticeGross));
                    lines.Add(FormLine.Money("Gelir vergisi", result.NoticeIncomeTax));
                    lines.Add(FormLine.Money($"Damga vergisi ({stamp})", result.NoticeStampDuty));
                    lines.Add(FormLine.Money("Net ihbar tazminatı", result.NoticeNet, strong: true));
                    // The combined net total is shown only when both parts are present. Without
                    // eligibility, result.Net is never displayed.
                    if (result.Eligible)
                    {
                        lines.Add(FormLine.Money("Toplam net", result.Net + result.NoticeNet, strong: true));
                    }
                }

                // These three parameter lines are added only on a successful calculation. They
                // record the exact ceiling period and tariff year that were applied.
                used.Add(new ParameterLine($"Kıdem tavanı ({Dates.Format(ceiling.From)}–{Dates.Format(ceiling.To)})", Amounts.Money(ceiling.Amount)));
                used.Add(new ParameterLine("Gelir vergisi tarifesi", $"{year.Year} ücret tarifesi (Ücret ve işveren maliyeti hesabındaki kaynaklar)"));
                used.Add(new ParameterLine("Damga vergisi", stamp));
            }
        }

        // The notice table is always added. This makes used.Count equal to 1 exactly when the
        // success branch above did not run.
        used.Add(new ParameterLine("Bildirim süreleri (4857 md. 17)", "6 aydan az 2 hafta · 6 ay–1,5 yıl 4 hafta · 1,5–3 yıl 6 hafta · 3 yıldan fazla 8 hafta"));
        if (used.Count == 1)
        {
            // When no calculation ran, the last four ceiling entries (or fewer, if the list is
            // shorter) are listed for reference instead.
            used.AddRange(rules.SeveranceCeilings.TakeLast(4).Select(ceiling => new ParameterLine($"Kıdem tavanı ({Dates.Format(ceiling.From)}–{Dates.Format(ceiling.To)})", Amounts.Money(ceiling.Amount))));
        }

        return new FormResult(lines, problems, used, Method, rules.SeveranceSources);
    }
}

public sealed class LateFeeForm : DatedFormCalculator
{
    /// <summary>
    /// The third sentence formats the minimum fee once, when the class is initialized.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "Gecikme zammı vade tarihinden sonraki günden ödeme gününe kadar işler. Tam aylar aylık oranla, kalan günler günlük oranla hesaplanır; 30 günlük ay kesri tam ay sayılır. Vadesi ay sonu olan borçta aylar ay sonlarında dolar.",
        "Oran değişince: bir tam ay, başladığı gün geçerli olan oranla; ay kesrindeki her gün, o gün geçerli olan günlük oranla hesaplanır (Tahsilat Genel Tebliği Seri A Sıra No 1).",
        $"Hesaplanan gecikme zammı en az {Amounts.Money(1)} olur (6183 md. 51).",
    ];

    public override string Key => "gecikme";
    public override string Name => "Gecikme zammı";
    public override string Description => "Vadesinde ödenmeyen vergi borcu";
    public override string Subtitle => "Borcu, vade ve ödeme tarihlerini yazın; gecikme zammı 6183 sayılı Kanunun 51. maddesine göre hesaplanır.";
    public override string Tab => "ceza";
    public override string Scope =>
        "Vergi aslı ve vergi ziyaı cezası içindir; usulsüzlük cezalarına gecikme zammı uygulanmaz. Tecil, iflas ve aciz hâlleri, gecikme faizi, pişmanlık zammı ve SGK prim borçları (5510 md. 89) bu hesaba dahil değildir.";

    protected override string FileStem => "Gecikme zammı";

    /// <summary>
    /// Calculate dereferences catalog.LateFee with the null-forgiving operator, relying on this
    /// check.
    /// </summary>
    public override bool IsAvailable(CalculationCatalog catalog) => catalog.LateFee is not null;

    /// <summary>
    /// The payment date is pre-filled with the today value passed in, so only the debt and due date
    /// must be entered.
    /// </summary>
    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today) =>
    [
        new AmountInputViewModel("tutar", "Vergi borcu (asıl)", "₺"),
        new DateInputViewModel("vade", "Vade tarihi") { Hint = "Kanuni ödeme süresinin son günü." },
        new DateInputViewModel("odeme", "Ödeme tarihi", today) { Hint = "Bugün yazılıdır; başka bir tarih için değiştirin." },
    ];

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var rules = catalog.LateFee!;
        var problems = new List<string>();
        var lines = new List<FormLine>();

        var debt = AmountOrNote(inputs.Amount("tutar"), problems);
        var due = DateOrNote(inputs.Get<DateInputViewModel>("vade"), problems);
        var paid = DateOrNote(inputs.Get<DateInputViewModel>("odeme"), problems);

        if (debt is { } amount && due is { } dueDate && paid is { } paidDate)
        {
            // A due date before the first day covered by the rate table is rejected before the
            // date order is checked. A payment on or before the due date yields no fee and no
            // lines.
            if (dueDate < rules.FirstDay)
            {
                problems.Add(CalculationTexts.LateFeeTooEarly(rules.FirstDay));
            }
            else if (paidDate <= dueDate)
            {
                problems.Add("Ödeme vade tarihinde veya daha önce; gecikme zammı yoktur.");
            }
            else
            {
                // The result holds the total, the elapsed months and days, and one piece per
                // stretch charged at a single rate.
                var result = LateFeeCalculator.Calculate(amount, dueDate, paidDate, rules);

                lines.Add(new FormLine("Gecikme süresi", $"{result.Months} ay {result.Days} gün"));
                foreach (var piece in result.Lines)
                {
                    // Pieces with whole months are labelled as months × monthly rate. Day-only
                    // pieces show the daily rate with six decimals and a comma separator, so
                    // 0.0012 is printed as "0,001200".
                    var label = piece.Months > 0
                        ? $"{Dates.Format(piece.From)}–{Dates.Format(piece.To)} · {piece.Months} ay × {Rate(piece.Rate)}"
                        : $"{Dates.Format(piece.From)}–{Dates.Format(piece.To)} · {piece.Days} gün × {piece.Rate.ToString("0.000000", CultureInfo.InvariantCulture).Replace('.', ',')}";
                    lines.Add(FormLine.Money(label, piece.Amount));
                }

                lines.Add(FormLine.Money("Gecikme zammı", result.Total, strong: true));
                // The principal goes through Amounts.Round before the fee is added, so the sum is
                // built from the rounded principal.
                lines.Add(FormLine.Money("Borç ve gecikme zammı toplamı", Amounts.Round(amount) + result.Total, strong: true));
                // The minimum rule is reported as a note alongside the lines, not as a separate
                // line.
                if (result.MinimumApplied)
                {
                    problems.Add(CalculationTexts.LateFeeMinimum);
                }
            }
        }

        var used = new List<ParameterLine>();
        // Unlike the severance form, the rate table is listed whether or not a calculation ran. It
        // takes the last six entries of rules.Rates and lists the final entry first.
        used.AddRange(rules.Rates.Reverse().Take(6).Select(rate => new ParameterLine($"{Dates.Format(rate.From)} tarihinden itibaren ({rate.Decision})", $"her ay için {Rate(rate.MonthlyRate)}")));
        used.Add(new ParameterLine("Günlük oran", "aylık oran ÷ 30, virgülden sonra altı hane (yedinci hanede sayı varsa altıncı hane bir artırılır)"));
        used.Add(new ParameterLine("Asgari tutar", $"{Amounts.Money(1)} (6183 md. 51)"));

        // Method and the rule sources travel with every result, including results that hold only
        // problems.
        return new FormResult(lines, problems, used, Method, rules.Sources);
    }
}
