namespace BraviVo.Core.Calculations;

/// <summary>
/// The whole calculation catalog as one value.
/// </summary>
public sealed record CalculationCatalog(
    /// <summary>Bundle sequence this catalog came from.</summary>
    long Sequence,
    /// <summary>Every dated source document, in bundle order.</summary>
    IReadOnlyList<CalculationSource> Sources,
    /// <summary>Payroll figures per year the catalog covers.</summary>
    IReadOnlyList<PayrollYear> Payroll)
{
    /// <summary>Corporate + personal income tax brackets per year.</summary>
    public IReadOnlyList<TaxYear> TaxYears { get; init; } = [];

    /// <summary>The <c>labor</c> table.</summary>
    public LaborRules? Labor { get; init; }

    /// <summary>The <c>late_fee</c> table.</summary>
    public LateFeeRules? LateFee { get; init; }

    /// <summary>Year-parameterised penalties.</summary>
    public IReadOnlyList<PenaltyYear> Penalties { get; init; } = [];

    /// <summary>Holidays and working weeks per year.</summary>
    public HolidayCalendar? Calendar { get; init; }

    /// <summary>E-document rules.</summary>
    public EDocumentRules? EDocuments { get; init; }

    /// <summary>A catalog with nothing in it — the fallback when no bundle is available.</summary>
    public static CalculationCatalog Empty { get; } = new(0, [], []);

    /// <summary>The penalty configuration for a year, or <c>null</c> if the catalog has none that year.</summary>
    public PenaltyYear? PenaltyFor(int year)
        => Penalties.FirstOrDefault(p => p.Year == year);

    /// <summary>The year's payroll figures, or <c>null</c> if the catalog has none.</summary>
    public PayrollYear? PayrollFor(int year) => Payroll.FirstOrDefault(p => p.Year == year);

    /// <summary>
    /// The sources cited by a calculation. Every id must name a source in the
    /// catalog.
    /// </summary>
    public IReadOnlyList<CalculationSource> SourcesFor(IEnumerable<string> ids)
        => ids.Select(id => Sources.First(s => s.Id == id)).ToArray();

    /// <summary>The tax brackets for a year, or <c>null</c> if the catalog has none.</summary>
    public TaxYear? TaxYearFor(int year)
        => TaxYears.FirstOrDefault(t => t.Year == year);
}
