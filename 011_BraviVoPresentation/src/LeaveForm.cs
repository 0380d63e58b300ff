/*
 * Works out statutory annual paid leave from a start date, a calculation date, an age band and an
 * underground-work flag. CreateInputs builds inputs under the keys giris, tarih, yas and yeralti,
 * and Calculate reads them back by those same keys, so renaming one side breaks the form.
 * Calculate adds a note for each unreadable or out-of-order date and asks
 * LaborCalculators.AnnualLeave for the figures. It lists the catalog's leave rules whatever the
 * inputs. It reads catalog.Labor without a null check, so IsAvailable must have passed first.
 */
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// Yıllık ücretli izin hakkı: kıdeme göre 14/20/26 iş günü (4857 md. 53), yaşa ve yer altı işine göre yükseltme;
/// bir sonraki hakediş günü.
/// </summary>
public sealed class LeaveForm : DatedFormCalculator
{
    public override string Key => "izin";
    public override string Name => "Yıllık izin hakkı";
    public override string Description => "Kıdeme göre yıllık izin günü";
    public override string Subtitle => "İşe giriş tarihini yazın; kıdem ve yıllık ücretli izin hakkı hesaplanır (4857 md. 53).";
    public override string Tab => "personel";

    public override string? Scope => "Kanundaki en az sürelerdir; iş sözleşmesi veya toplu sözleşmeyle daha uzun izin verilebilir. Deneme süresi hizmete dahildir; aynı işverenin işyerlerindeki çalışmalar birleştirilir (md. 54). Bu hesap tek bir giriş tarihini esas alır.";

    protected override string FileStem => "Yıllık izin";

    /// <summary>
    /// This text states the day counts in words and does not read rules.Leave, while the parameter
    /// lines do. Changing the catalog values leaves this text as it is.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "Hizmet süresi işe giriş tarihinden hesap tarihine kadar sayılır; her hizmet yılı dolduğunda o yılın izni hak edilir.",
        "Bir yıldan beş yıla kadar (beş dahil) en az 14 gün, beş yıldan fazla on beş yıldan az en az 20 gün, on beş yıl ve fazlası en az 26 gün; 18 yaş ve altı ile 50 yaş ve üstü çalışanlar en az 20 gün; yer altı işlerinde süreler 4 gün artırılır (4857 md. 53)."
    ];

    public override bool IsAvailable(CalculationCatalog catalog) => catalog.Labor != null;

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today) =>
    [
        new DateInputViewModel("giris", "İşe giriş tarihi"),
        new DateInputViewModel("tarih", "Hesap tarihi", today)
        {
            Hint = "Bugün yazılıdır; başka bir tarih için değiştirin."
        },
        new ChoiceInputViewModel("yas", "Yaş",
        [
            new FormChoice("orta", "18 ile 50 arası"),
            new FormChoice("genc", "18 yaşında veya daha genç"),
            new FormChoice("buyuk", "50 yaşında veya daha büyük")
        ]),
        new ToggleInputViewModel("yeralti", "Yer altı işinde çalışıyor", false)
    ];

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var rules = catalog.Labor;
        var notes = new List<string>();
        var lines = new List<FormLine>();
        DateOnly? entered = DateOrNote(inputs.Get<DateInputViewModel>("giris"), notes);
        DateOnly? date = DateOrNote(inputs.Get<DateInputViewModel>("tarih"), notes);
        // Any choice other than orta sets the flag, so under-18 and over-50 workers share one
        // flag, matching the single age minimum shown in the parameters.
        bool youth = inputs.Selected("yas") != "orta";
        bool underground = inputs.IsOn("yeralti");
        // Both dates must be readable. Otherwise only the notes from DateOrNote are returned, with
        // no result lines, but the parameter lines are still built.
        if (entered is DateOnly start && date is DateOnly today)
        {
            // A start after the calculation date becomes a note. A start on the same day goes on
            // to the calculator.
            if (today < start)
            {
                notes.Add(CalculationTexts.DatesOutOfOrder("İşe giriş tarihi", "hesap tarihinden"));
            }
            else
            {
                var result = LaborCalculators.AnnualLeave(start, today, youth, underground, rules.Leave);
                lines.Add(new FormLine("Kıdem", CalculationTexts.Service(result.Service)));
                if (result.CompletedYears >= 1)
                {
                    lines.Add(new FormLine(
                        $"Yıllık ücretli izin ({result.CompletedYears}. hizmet yılı için)",
                        $"{result.Days} gün",
                        result.Days,
                        true));
                    // The current right arose on the anniversary reached after CompletedYears full
                    // years, for example start plus 3 years when three are complete. AddYears
                    // moves a 29 February start to 28 February in non-leap years.
                    lines.Add(new FormLine(
                        "Bu hakkın doğduğu tarih",
                        Dates.Format(start.AddYears(result.CompletedYears))));
                }
                else
                {
                    lines.Add(new FormLine("Yıllık ücretli izin", "Henüz yok: ilk hizmet yılı dolmadı", null, true));
                }
                lines.Add(new FormLine(
                    "Bir sonraki hak ediş",
                    $"{Dates.Format(result.NextEntitlement)} · {result.NextDays} gün"));
            }
        }

        var parameters = new List<ParameterLine>();
        parameters.AddRange(rules.Leave.Tiers.Select((t, i) => new ParameterLine(TierLabel(rules.Leave.Tiers, i), $"en az {t.Days} gün")));
        parameters.Add(new ParameterLine("18 yaş ve altı, 50 yaş ve üstü", $"en az {rules.Leave.AgeMinimum} gün"));
        parameters.Add(new ParameterLine("Yer altı işleri", $"{rules.Leave.UndergroundExtra} gün fazla"));
        return new FormResult(lines, notes, parameters, Method, rules.LeaveSources);
    }

    /// <summary>
    /// Each tier runs from its own FromYears to one below the next tier's FromYears, and the last
    /// tier has no upper end, which assumes the tiers are in ascending order. With FromYears 1, 6
    /// and 15 the labels cover 1–5, 6–14, and 15 and above.
    /// </summary>
    private static string TierLabel(IReadOnlyList<LeaveTier> tiers, int index)
    {
        if (index + 1 >= tiers.Count)
        {
            return $"Hizmet {tiers[index].FromYears} yıl ve fazlası";
        }
        return $"Hizmet {tiers[index].FromYears}–{tiers[index + 1].FromYears - 1} yıl";
    }
}
