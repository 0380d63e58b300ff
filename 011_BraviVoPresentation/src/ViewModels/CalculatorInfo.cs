/*
 * Catalog of calculators: one payroll entry followed by one entry per form in Forms. Each entry
 * carries an availability check against the shell's calculation catalog and a factory that creates
 * its page view model.
 */
namespace BraviVo.Presentation.ViewModels;

public sealed record CalculatorInfo(string Key, string Name, string Description, string Tab,
	Func<ShellViewModel, bool> IsAvailable, Func<ShellViewModel, PageViewModel> Create);

/// <summary>Hesaplayıcı kataloğu.</summary>
public static class Calculators {
	public static readonly IReadOnlyList<FormCalculator> Forms = [new VatForm(), new FreelanceForm(),
		new ProducerForm(), new RentForm(), new StampDutyForm(), new PosForm(), new SeveranceForm(), new LeaveForm(),
		new LateFeeForm(), new PenaltyForm(), new DeadlineForm(), new EDocumentForm()];

	/// <summary>
	/// Payroll comes first and the forms keep their order in Forms; payroll counts as available
	/// only when at least one payroll entry exists.
	/// </summary>
	public static readonly IReadOnlyList<CalculatorInfo> All = [
		new("ucret", "Ücret ve işveren maliyeti", "Brütten nete, ay ay yıllık döküm",
			"personel", shell => shell.Catalog.Calculations.Payroll.Count > 0,
			shell => new PayrollCalculatorViewModel(shell)),
		..Forms.Select(form => new CalculatorInfo(form.Key, form.Name, form.Description, form.Tab,
			shell => form.IsAvailable(shell.Catalog.Calculations),
			shell => new FormCalculatorViewModel(shell, form)))];

	/// <summary>
	/// Returns the first entry with a matching key, or null when no entry matches.
	/// </summary>
	public static CalculatorInfo Find(string key) => All.FirstOrDefault(c => c.Key == key);
}
