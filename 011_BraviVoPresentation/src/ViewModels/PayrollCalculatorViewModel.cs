/*
 * Holds twelve monthly gross wage fields plus year, incentive and family choices, and recomputes a
 * payroll result locally through PayrollCalculator.Calculate whenever any of them changes. Each
 * setter or field edit ends in Recalculate, which fills the month rows, totals and warnings and
 * then raises change notices. A year change first rebuilds the incentive list, because the choices
 * and the current selection depend on that year's data. Export reuses the last result, and the
 * static Parameters list feeds both the page and the saved sheet.
 */
using System.Globalization;
using System.Windows.Input;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// The payroll calculator page. Everything is calculated locally from verified, dated rates; the page
/// estimates nothing for a missing year.
/// </summary>
public sealed class PayrollCalculatorViewModel : PageViewModel
{
    /// <summary>
    /// Index 0 is January; Rows wraps these fields by the same index, so Result.Months[i] lands on
    /// the matching row.
    /// </summary>
    private readonly AmountFieldViewModel[] _fields;
    private int _year;
    private IncentiveChoice _incentive;
    private bool _married;
    private bool _spouseWorks;
    private int _children;
    private bool _showMethod;

    public IReadOnlyList<IncentiveChoice> IncentiveChoices { get; private set; } = [];

    /// <summary>
    /// Zero to ten inclusive; the Children setter refuses any other value.
    /// </summary>
    public IReadOnlyList<int> ChildOptions { get; } = Enumerable.Range(0, 11).ToArray();

    public PayrollCells Totals { get; private set; } = PayrollCells.Blank;

    public IReadOnlyList<string> Warnings { get; private set; } = [];

    public PayrollCalculatorViewModel(ShellViewModel shell) : base(shell, "calculations")
    {
        // Newest year first, so when the current year is missing the default falls to the newest;
        // with no years at all _year stays 0 and HasYears is false.
        Years = Shell.Catalog.Calculations.Payroll.Select(p => p.Year).OrderByDescending(y => y).ToArray();
        _year = Years.Contains(Shell.CurrentYear) ? Shell.CurrentYear : Years.FirstOrDefault();
        // Must run before Recalculate, because Options reads _incentive.
        BuildIncentives();

        _fields = Enumerable.Range(1, 12)
            .Select(m => new AmountFieldViewModel(CalculationTexts.Months[m - 1] + " brüt ücreti")).ToArray();
        foreach (var field in _fields) field.Edited += OnEdited;
        Rows = _fields.Select((field, i) => new PayrollMonthRowViewModel(i + 1, field)).ToArray();

        BackCommand = new RelayCommand(() => Shell.Navigate("calculations"));
        ExportCommand = new RelayCommand(Export);
        ClearCommand = new RelayCommand(Clear);
        ToggleMethodCommand = new RelayCommand(() => ShowMethod = !ShowMethod);
        // Runs once so rows and totals are populated before the first edit.
        Recalculate();
    }

    public override string Title => "Ücret ve işveren maliyeti";

    public override string Subtitle => HasYears
        ? "Bir aya brüt ücreti yazın; aynı tutar sonraki aylara da geçer. Değişen ayı ayrıca yazın."
        : "Ücret hesabı için doğrulanmış oran eklenmedi; hesap yapılmaz.";

    public override string BreadcrumbParent => "Hesaplamalar";

    public override ICommand BreadcrumbCommand => BackCommand;

    public ICommand BackCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand ClearCommand { get; }

    /// <summary>
    /// Months filled by carry-over are not counted as typed, so a table filled from one entry
    /// counts only that entry.
    /// </summary>
    public override bool HasTypedAmounts => _fields.Any(amount => !amount.IsAuto && amount.Text.Trim().Length > 0);

    public ICommand ToggleMethodCommand { get; }

    public IReadOnlyList<int> Years { get; }

    public bool HasYears => Years.Count > 0;

    public PayrollYear? Year => Shell.Catalog.Calculations.PayrollFor(_year);

    public int SelectedYear
    {
        get => _year;
        set
        {
            // Unknown years are ignored, and an unchanged year skips the rebuild because
            // SetProperty then returns false.
            if (!Years.Contains(value) || !SetProperty(ref _year, value)) return;
            BuildIncentives();
            Recalculate();
        }
    }

    public IncentiveChoice SelectedIncentive
    {
        get => _incentive;
        set
        {
            // IncentiveChoice is a record, so Contains compares by Key and Label; a choice left
            // over from another year's list with a different label is refused.
            if (value is null || !IncentiveChoices.Contains(value) || !SetProperty(ref _incentive, value)) return;
            Recalculate();
        }
    }

    public string RegimeText => Year is { } y ? CalculationTexts.RegimeLabel(y.Regime) : "";

    public bool ShowAgiInputs => Year?.Regime == PayrollRegime.MinimumLivingAllowance;

    public bool ShowExemptionColumns => Year?.Regime == PayrollRegime.MinimumWageExemption;

    public bool Married
    {
        get => _married;
        set
        {
            if (!SetProperty(ref _married, value)) return;
            // SpouseWorks keeps its value while unmarried, but Options passes _married &&
            // _spouseWorks, so it only counts when married.
            OnPropertyChanged(nameof(CanChooseSpouse));
            Recalculate();
        }
    }

    public bool CanChooseSpouse => _married;

    public bool SpouseWorks
    {
        get => _spouseWorks;
        set { if (SetProperty(ref _spouseWorks, value)) Recalculate(); }
    }

    public int Children
    {
        get => _children;
        set { if (ChildOptions.Contains(value) && SetProperty(ref _children, value)) Recalculate(); }
    }

    public IReadOnlyList<PayrollMonthRowViewModel> Rows { get; }

    public PayrollResult? Result { get; private set; }

    public bool HasWarnings => Warnings.Count > 0;

    public string Scope =>
        "Tam ay (30 gün) çalışan için hesaplanır; ücret yazılmayan aylar çalışılmamış sayılır. Eksik gün, engellilik indirimi, bireysel emeklilik ve diğer kesintiler, önceki işverenden devreden matrah ve emekli (SGDP) çalışan bu hesaba dahil değildir.";

    public string NarrowNote =>
        "Dar pencerede özet sütunlar gösterilir. Bütün sütunlar için pencereyi genişletin ya da Excel'e aktarın.";

    public bool ShowMethod
    {
        get => _showMethod;
        set => SetProperty(ref _showMethod, value);
    }

    public IReadOnlyList<string> MethodLines => Year is { } y ? CalculationTexts.PayrollMethod(y) : [];

    public IReadOnlyList<ParameterLine> ParameterLines => Year is { } y ? Parameters(y, Options) : [];

    public IReadOnlyList<ParameterLine> SourceLines => Year is { } y
        ? Shell.Catalog.Calculations.SourcesFor(y.Sources)
            .Select(s => new ParameterLine(s.Title, $"{s.Citation} · son kontrol {s.CheckedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} · {s.Url}"))
            .ToArray()
        : [];

    /// <summary>
    /// Family data is sent only under the minimum living allowance regime; otherwise Family is null
    /// and Parameters adds no allowance lines.
    /// </summary>
    private PayrollOptions Options => new(_incentive?.Key,
        ShowAgiInputs ? new AgiFamily(_married, _married && _spouseWorks, _children) : null);

    private void BuildIncentives()
    {
        IReadOnlyList<IncentiveChoice> Build(PayrollYear year) =>
        [
            new IncentiveChoice(null, "Teşvik uygulanmasın"),
            .. year.Incentives.Select(i => new IncentiveChoice(i.Key, CalculationTexts.IncentiveChoice(i, year))),
        ];

        IncentiveChoices = Year is { } year ? Build(year) : [];

        var previous = _incentive;
        // Keeps the previous key if the new year offers it, else takes the first real incentive
        // (Skip(1) passes over the no-incentive entry), else the no-incentive entry; an empty list
        // leaves null. Example: previous key absent, new year offers A and B, so A is chosen.
        _incentive = (previous is null ? null : IncentiveChoices.FirstOrDefault(c => c.Key == previous.Key))
                     ?? IncentiveChoices.Skip(1).FirstOrDefault() ?? IncentiveChoices.FirstOrDefault();
        OnPropertyChanged(nameof(IncentiveChoices));
        OnPropertyChanged(nameof(SelectedIncentive));
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public override void Refresh() => OnPropertyChanged(string.Empty);

    private void OnEdited(AmountFieldViewModel field)
    {
        var index = Array.IndexOf(_fields, field);

        // Filling a following run of untouched months is what makes the table quick; once a month is
        // typed or changed that month wins, so comparing months stays possible.
        if (field.IsValid)
        {
            // The run stops at the first month that is not auto. Example: typing 50,000 in March
            // when June was typed earlier fills April and May only. An invalid entry carries
            // nothing forward but still reaches Recalculate and its warning.
            for (var next = index + 1; next < _fields.Length && _fields[next].IsAuto; next++)
                _fields[next].Fill(field.Value, true);
        }

        Recalculate();
    }

    private void Clear()
    {
        // Every month becomes zero, which the page treats as a month not worked.
        foreach (var field in _fields) field.Fill(0m, true);
        Recalculate();
    }

    private void Recalculate()
    {
        // Without rates for the year nothing is calculated; one all-properties notice refreshes
        // the cleared state.
        if (Year is not { } year)
        {
            Result = null;
            foreach (var row in Rows) row.Show(null);
            Totals = PayrollCells.Blank;
            Warnings = [];
            OnPropertyChanged(string.Empty);
            return;
        }

        // Invalid fields still pass their Value; the warnings below name those months.
        Result = PayrollCalculator.Calculate(year, _fields.Select(f => f.Value).ToArray(), Options);

        // Relies on Result.Months holding an entry for each of the twelve rows in month order.
        for (var i = 0; i < Rows.Count; i++) Rows[i].Show(Result.Months[i]);
        Totals = PayrollCells.From(Result.Total);

        var warnings = new List<string>();
        // Invalid month entries come first, followed by the calculator's own notes.
        warnings.AddRange(_fields.Select((field, i) => (field, i)).Where(x => !x.field.IsValid)
            .Select(x => CalculationTexts.InvalidAmount(CalculationTexts.Months[x.i])));
        warnings.AddRange(CalculationTexts.PayrollNoteLines(Result.Notes));
        Warnings = warnings;

        // Married, SpouseWorks and Children raise their own notices; rows update through Show, so
        // they are not listed.
        foreach (var name in new[]
                 {
                     nameof(SelectedYear), nameof(Year), nameof(Totals), nameof(Result), nameof(Warnings),
                     nameof(HasWarnings), nameof(SelectedIncentive), nameof(RegimeText), nameof(ShowAgiInputs),
                     nameof(ShowExemptionColumns), nameof(MethodLines), nameof(ParameterLines), nameof(SourceLines),
                 })
            OnPropertyChanged(name);
    }

    private void Export()
    {
        // Nothing is exported until a calculation exists.
        if (Result is not { } result) return;

        // Passing the same Parameters list keeps the sheet's rate table identical to what the page
        // shows.
        var book = CalculationExports.Payroll(result, Options,
            Shell.Catalog.Calculations.SourcesFor(result.Year.Sources),
            Parameters(result.Year, Options), Shell.Today);

        // The toast appears only when the save reports success.
        if (Shell.SaveSpreadsheet(CalculationTexts.PayrollFileName(result.Year.Year, Shell.Today), book))
            Shell.ShowToast("Excel dosyası kaydedildi.", ToastKind.Success);
    }

    /// <summary>The verified rates a calculation used, in reading order; shared with the dated sheet.</summary>
    public static IReadOnlyList<ParameterLine> Parameters(PayrollYear year, PayrollOptions options)
    {
        var rates = year.Rates;
        var lines = new List<ParameterLine> { new("Hesap türü", CalculationTexts.RegimeLabel(year.Regime)) };
        foreach (var period in year.Periods)
        {
            var months = CalculationTexts.MonthRange(period.FromMonth, period.ToMonth);
            lines.Add(new("Asgari ücret (brüt, 30 gün) · " + months, Amounts.Money(period.MinimumWage)));
            lines.Add(new("SGK prime esas kazanç alt / üst sınır · " + months,
                Amounts.Money(period.SgkFloor) + " / " + Amounts.Money(period.SgkCeiling)));
            var employerShare = "%" + CalculationTexts.Percent(period.EmployerSgk);
            // Reads period.Incentives by each incentive key of the year, so every period must
            // carry an entry for every key.
            if (year.Incentives.Count > 0)
                employerShare += " · teşvik: " + string.Join(", ",
                    year.Incentives.Select(i => i.Label + " " + CalculationTexts.Percent(period.Incentives[i.Key]) + " puan"));
            lines.Add(new("SGK işveren payı · " + months, employerShare));
        }

        lines.Add(new("SGK işçi payı · işsizlik işçi payı",
            "%" + CalculationTexts.Percent(rates.EmployeeSgk) + " · %" + CalculationTexts.Percent(rates.EmployeeUnemployment)));
        lines.Add(new("İşsizlik işveren payı", "%" + CalculationTexts.Percent(rates.EmployerUnemployment)));
        // Matches by key; a null or unknown key finds nothing and shows the no-incentive text.
        lines.Add(new("SGK işveren teşviki",
            year.Incentives.FirstOrDefault(i => i.Key == options.Incentive) is { } chosen
                ? CalculationTexts.IncentiveChoice(chosen, year)
                : "Teşvik uygulanmasın"));
        lines.Add(new("Damga vergisi (ücret)", "binde " + CalculationTexts.PerMille(rates.StampDuty)));

        // floor holds the previous bracket's top. Example: tops 100,000 and 200,000, then an open
        // bracket, give "0 – 100,000", "100,000 – 200,000" and "200,000 üzeri".
        var floor = 0m;
        foreach (var bracket in year.IncomeTax)
        {
            var range = bracket.UpTo is { } top
                ? CalculationTexts.Whole(floor) + " – " + CalculationTexts.Whole(top) + Amounts.MoneySuffix
                : CalculationTexts.Whole(floor) + Amounts.MoneySuffix + " üzeri";
            lines.Add(new("Gelir vergisi dilimi", range + ": %" + CalculationTexts.Percent(bracket.Rate)));
            floor = bracket.UpTo ?? floor;
        }

        // Both parts are needed: the year must define the allowance and the options must carry
        // family data, which Options supplies only under that regime.
        if (year.Agi is { } agi && options.Family is { } family)
        {
            var share = PayrollCalculator.AgiShare(agi, family);
            lines.Add(new("Asgari geçim indirimi oranı", $"%{CalculationTexts.Percent(share)} (ilk dilim %{CalculationTexts.Percent(agi.TaxRate)})"));
            if (agi.MinimumWageNetFloor)
                lines.Add(new("İlave asgari geçim indirimi",
                    "asgari ücretlinin neti " + Amounts.Money(PayrollCalculator.MinimumWageJanuaryNet(year)) + " altına düşmez"));
        }

        return lines;
    }
}

/// <summary>
/// One label and value pair in the rate table, shared by the page and the exported sheet.
/// </summary>
public sealed record ParameterLine(string Label, string Value);

/// <summary>
/// A null Key stands for no incentive; value equality lets SelectedIncentive check membership in
/// the list.
/// </summary>
public sealed record IncentiveChoice(string? Key, string Label);
